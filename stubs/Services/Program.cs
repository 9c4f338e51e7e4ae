// Stand-in for the three web services the libraries call, which can't be reached here:
// the Bubble data API (https://data.recorder-maker.example/api/1.1/, used by BubbleApiLib),
// the records API (http://records-api.example, used by TalnoZo.ApiProxy2) and the sign-in
// service (https://login.example/oauth/ro). It keeps in memory what it is sent and answers from it.
// Accounts, model codes and the first serial come from data.json. Usage:
//   Services <data.json> <cert.pem> <key.pem>   (listens on 127.0.0.1:80 and 127.0.0.1:443)
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

var data = JsonNode.Parse(File.ReadAllText(args[0]))!.AsObject();
var cert = X509Certificate2.CreateFromPemFile(args[1], args[2]);
var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, 80);
    k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(cert));
});
var app = builder.Build();

var gate = new object();
var tokens = new HashSet<string>();                         // handed out by Bubble Login and by the sign-in
var bubble = new Dictionary<string, List<JsonObject>>();    // Bubble tables by name
var rec = new Dictionary<string, List<JsonObject>>();       // records API tables by route
int firstSerial = (int)data["firstSerial"]!;
var lastSerial = new Dictionary<string, int>();            // last serial handed out per table
DateTime lastCreated = DateTime.MinValue;

List<JsonObject> Table(Dictionary<string, List<JsonObject>> db, string name) =>
    db.TryGetValue(name, out var t) ? t : db[name] = new List<JsonObject>();
string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
async Task<JsonObject> Body(HttpRequest r) => JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync())!.AsObject();
string Bearer(HttpRequest r) => r.Headers.Authorization.ToString() is var a && a.StartsWith("Bearer ") ? a[7..].Trim() : "";
string Text(JsonNode n) => n == null ? null : n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString();
int Compare(string a, string b)
{
    if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
        double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) return x.CompareTo(y);
    if (DateTime.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var d) &&
        DateTime.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var e)) return d.CompareTo(e);
    return string.CompareOrdinal(a, b);
}
// Next serial of a table: one past the last handed out and past every serial stored in it, five digits at most.
int NextSerial(string name, IEnumerable<string> stored)
{
    int n = Math.Max(lastSerial.GetValueOrDefault(name, firstSerial),
                     stored.Select(s => int.TryParse(s, out var v) ? v : 0).DefaultIfEmpty(0).Max()) + 1;
    if (n > 99999) throw new InvalidOperationException("no five-digit serial left for " + name);
    return lastSerial[name] = n;
}
var plain = new JsonSerializerOptions();   // field names exactly as written
IResult Json(object o, int status = 200) => Results.Json(o, plain, statusCode: status);

// ---------------- Bubble data API ----------------
var b = app.MapGroup("/api/1.1");
b.MapGet("/wf/{name}", (string name, HttpRequest r) =>
{
    lock (gate)
    {
        var acc = data["bubble"]!;
        switch (name)
        {
            case "Login":
                if (r.Query["Username"] != Text(acc["username"]) || r.Query["Password"] != Text(acc["password"]))
                    return Json(new { status = "NOT_VALID", message = "Wrong username or password" }, 400);
                var token = NewToken();
                tokens.Add(token);
                return Json(new { status = "success", response = new { token, user_id = Text(acc["username"]), expires = 31536000 } });
            case "GetDeviceSerial":
            case "GetHydrophoneSerial":
                var table = name == "GetDeviceSerial" ? "Device" : "Hydrophone";
                try { return Json(new { status = "success", response = new { Serial = NextSerial(table, Table(bubble, table).Select(o => Text(o["Serial"]))) } }); }
                catch (InvalidOperationException e) { return Json(new { status = "NOT_VALID", message = e.Message }, 400); }
            default:
                return Json(new { status = "NOT_FOUND", message = "No workflow " + name }, 404);
        }
    }
});
b.MapGet("/obj/{table}/{id}", (string table, string id) =>
{
    lock (gate)
    {
        var o = Table(bubble, table).FirstOrDefault(x => Text(x["_id"]) == id);
        return o == null ? Json(new { status = "NOT_FOUND", message = "Missing object" }, 404) : Json(new { response = o });
    }
});
b.MapGet("/obj/{table}", (string table, HttpRequest r) =>
{
    lock (gate)
    {
        IEnumerable<JsonObject> rows = Table(bubble, table);
        if (r.Query.ContainsKey("constraints"))
            foreach (var c in JsonNode.Parse(r.Query["constraints"].ToString())!.AsArray())
            {
                string key = Text(c!["key"]), type = Text(c["constraint_type"]), value = Text(c["value"]);
                Func<string, bool> test = type switch
                {
                    "equals" => h => Compare(h, value) == 0,
                    "contains" => h => h.Contains(value, StringComparison.OrdinalIgnoreCase),
                    "greater than" => h => Compare(h, value) > 0,
                    "less than" => h => Compare(h, value) < 0,
                    _ => null
                };
                if (test == null) return Json(new { status = "NOT_VALID", message = "Unknown constraint_type " + type }, 400);
                rows = rows.Where(o => Text(o[key]) is string h && test(h)).ToList();
            }
        if (r.Query.ContainsKey("sort_field"))
        {
            string f = r.Query["sort_field"];
            var cmp = Comparer<JsonObject>.Create((x, y) => Compare(Text(x[f]) ?? "", Text(y[f]) ?? ""));
            rows = r.Query["descending"] == "true" ? rows.OrderDescending(cmp) : rows.Order(cmp);
        }
        var all = rows.ToList();
        // Any limit is taken as given here, while Bubble's Data API caps a page at 100 rows.
        var page = all.Take(int.TryParse(r.Query["limit"], out var lim) ? lim : 100).ToList();
        // The cursor query value is ignored, and every answer starts at the first row with cursor
        // 0, unlike Bubble's Data API, which skips cursor rows. remaining counts the rows past
        // this one page.
        return Json(new { response = new { cursor = 0, results = page, count = page.Count, remaining = all.Count - page.Count } });
    }
});
b.MapPatch("/obj/{table}/{id}", async (string table, string id, HttpRequest r) =>
{
    var patch = await Body(r);
    lock (gate)
    {
        if (!tokens.Contains(Bearer(r))) return Json(new { status = "UNAUTHORIZED", message = "Login required" }, 401);
        var o = Table(bubble, table).FirstOrDefault(x => Text(x["_id"]) == id);
        if (o == null) return Json(new { status = "NOT_FOUND", message = "Missing object" }, 404);
        foreach (var (k, v) in patch.ToList()) { patch.Remove(k); o[k] = v; }
        o["Modified Date"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        return Results.NoContent();
    }
});
b.MapPost("/obj/{table}", async (string table, HttpRequest r) =>
{
    var o = await Body(r);
    lock (gate)
    {
        if (!tokens.Contains(Bearer(r))) return Json(new { status = "UNAUTHORIZED", message = "Login required" }, 401);
        // Created Date goes up strictly, so "latest" is always one row.
        var now = DateTime.UtcNow;
        lastCreated = now > lastCreated.AddMilliseconds(1) ? now : lastCreated.AddMilliseconds(1);
        var id = $"{new DateTimeOffset(lastCreated).ToUnixTimeMilliseconds()}x{Random.Shared.NextInt64(100000000000000000, 999999999999999999)}";
        o["_id"] = id;
        o["Created Date"] = lastCreated.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        o["Modified Date"] = lastCreated.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        Table(bubble, table).Add(o);
        return Json(new { status = "success", id }, 201);
    }
});

// ---------------- sign-in service ----------------
app.MapPost("/oauth/ro", async (HttpRequest r) =>
{
    var req = await Body(r);
    var acc = data["signin"]!;
    if (Text(req["username"]) != Text(acc["username"]) || Text(req["password"]) != Text(acc["password"]))
        return Json(new { error = "invalid_user_password", error_description = "Wrong email or password." }, 401);
    var token = NewToken();
    lock (gate) tokens.Add(token);
    return Json(new { id_token = token, access_token = NewToken(), token_type = "bearer" });
});

// ---------------- records API ----------------
// A token, when one is sent, must be one the sign-in handed out; without oiDb.txt the library sends none.
bool BadToken(HttpRequest r) => Bearer(r) != "" && !tokens.Contains(Bearer(r));
IResult Unauthorized() => Json(new { message = "Authorization has been denied for this request." }, 401);
// Posts a row with the next id in idField and answers it.
void MapPost(string route, string idField, Func<JsonObject, int> nextId = null) =>
    app.MapPost(route, async (HttpRequest r) =>
    {
        var o = await Body(r);
        lock (gate)
        {
            if (BadToken(r)) return Unauthorized();
            var t = Table(rec, route);
            try { o[idField] = nextId != null ? nextId(o) : t.Count + 1; }
            catch (InvalidOperationException e) { return Json(new { message = e.Message }, 400); }
            t.Add(o);
            return Json(o, 201);
        }
    });
IResult Rows(string route, string field, string value)
{
    lock (gate) return Json(Table(rec, route).Where(o => Text(o[field]) == value).ToList());
}
// One row by key; an unknown key answers an empty body (204: Mono keeps an unclosed empty 200 busy).
IResult Row(string route, string field, string value)
{
    lock (gate)
    {
        var o = Table(rec, route).FirstOrDefault(x => Text(x[field]) == value);
        return o == null ? Results.NoContent() : Json(o);
    }
}
// Replaces a row by key, keeping its key.
void MapPut(string route, string field) =>
    app.MapPut(route + "/{key}", async (string key, HttpRequest r) =>
    {
        var o = await Body(r);
        lock (gate)
        {
            var t = Table(rec, route);
            int i = t.FindIndex(x => Text(x[field]) == key);
            if (i < 0) return Results.NotFound();
            o[field] = t[i][field]!.DeepClone();
            t[i] = o;
            return Results.NoContent();
        }
    });

app.MapGet("/api/Models", () => Json(data["models"]));
MapPost("/api/Devices", "DeviceId");
app.MapGet("/api/Devices/search/{serial}", (string serial) => Rows("/api/Devices", "SerialNo", serial));
app.MapGet("/api/Devices/{id}", (string id) => Row("/api/Devices", "DeviceId", id));
MapPut("/api/Devices", "DeviceId");
MapPost("/api/Calibrations", "CalibrationId");
app.MapGet("/api/Calibrations/device/{id}", (string id) => Rows("/api/Calibrations", "DeviceId", id));
MapPost("/api/ProdTestResult", "TestResultId");
MapPost("/api/ProdTestSubResult", "SubTestResultId");
MapPost("/api/Serial", "SerialNo", o => NextSerial("/api/Serial", Table(rec, "/api/Serial").Select(x => Text(x["SerialNo"]))));
MapPost("/api/Hydrophone", "HpSerialNo", o => NextSerial("/api/Hydrophone", Table(rec, "/api/Hydrophone").Select(x => Text(x["HpSerialNo"]))));
app.MapGet("/api/Hydrophone/{serial}", (string serial) => Row("/api/Hydrophone", "HpSerialNo", serial));
MapPut("/api/Hydrophone", "HpSerialNo");
MapPost("/api/HpCalibrations", "CalibrationId");
app.MapGet("/api/HpCalibrations/hydrophone/{serial}", (string serial) => Rows("/api/HpCalibrations", "HpSerialNo", serial));

app.Run();
