/*
 * Exercises bubbleApi against the running services. Each test makes its own devices, hydrophones
 * or tables, so rows left by other tests don't match. The constructor logs in through LoginFrom,
 * which writes a bubble.dat to a new temp folder, makes that the current folder and swaps the
 * library's private singleton for one Instance call. Dispose moves the current folder back.
 */
using BubbleApiLib;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Xunit;

// Needs the stand-ins running (stubs/start): the Bubble data API at data.recorder-maker.example.
[Collection("stand-ins")]
public class BubbleApiTests : IDisposable
{
    /// <summary>
    /// Kept so Dispose can undo the current-folder change that LoginFrom makes for the whole
    /// process.
    /// </summary>
    readonly string oldDir = Environment.CurrentDirectory;
    readonly bubbleApi api;

    public BubbleApiTests()
    {
        api = LoginFrom("jig-password");
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = oldDir;
    }

    // bubbleApi.Instance logs in from bubble.dat in the current folder; the singleton the process had is kept.
    static bubbleApi LoginFrom(string password)
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bubble-" + Guid.NewGuid())).FullName;
        File.WriteAllText(Path.Combine(dir, "bubble.dat"), "jig@recorder-maker.example\n" + password + "\n");
        Environment.CurrentDirectory = dir;
        // Clearing the field makes Instance build a new object that reads bubble.dat from the
        // current folder. The return value is taken before finally puts the saved singleton back.
        var field = typeof(bubbleApi).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
        var saved = field.GetValue(null);
        field.SetValue(null, null);
        try { return bubbleApi.Instance; }
        finally { field.SetValue(null, saved); }
    }

    [Fact]
    public void Login_WrongPasswordLeavesLoggedOutAndWritesRefused()
    {
        Assert.True(api.LoggedIn);
        var loggedOut = LoginFrom("wrong");
        Assert.False(loggedOut.LoggedIn);
        // Without a login, the POST is refused with 401, and the library raises it as a
        // WebException.
        var e = Assert.Throws<WebException>(() => loggedOut.PostThing("Device", "{\"Serial\":\"1\"}"));
        Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)e.Response).StatusCode);
    }

    [Fact]
    public void NewDeviceAndHydrophone_AssignedAndCalibrated_CalibrationFoundOnDevice()
    {
        string device = api.CreateNewDevice("ST600STD", "HW-" + Guid.NewGuid());
        // Each call to a serial workflow hands out one past the highest serial handed out or
        // stored for the table, so device 10005 is followed by 10006.
        Assert.Equal(int.Parse(device) + 1, api.CreateNewDeviceSerial());
        string hp = api.CreateNewHydrophone("0");
        Assert.Equal(int.Parse(hp) + 1, api.GetWorkflowObject<JObject>("GetHydrophoneSerial")["Serial"].Value<int>());
        api.AssignHpToDevice(hp, device);
        api.PostHpCalibration(hp, -165.5, -177.25, 120.5, 94, "GRAS 42AA", "306133");

        // -165.5 is the high value given to PostHpCalibration, read back through the hydrophone
        // assigned to the device.
        Assert.Equal(-165.5, api.GetHpCalHigh(device));
        Assert.Equal(-165.5, api.GetDeviceHighGainCalibration(device));
        var row = api.SearchThing("Hydrophone", bubbleApi.SearchType.equals, "Serial", hp).Single();
        Assert.Equal(device, row["Device Serial"].ToString());
    }

    [Fact]
    public void LatestAssignmentAndLatestCalibrationPicked()
    {
        string device = api.CreateNewDevice("ST600STD", "");
        string first = api.CreateNewHydrophone("0"), second = api.CreateNewHydrophone("0");
        api.PostHpCalibration(first, -150, -160, 1, 94, "R", "1");
        api.PostHpCalibration(second, -170, -180, 1, 94, "R", "1");
        api.PostHpCalibration(second, -171, -181, 1, 94, "R", "1");
        // assigned in the order opposite to the one the search lists them in
        api.AssignHpToDevice(second, device);
        api.AssignHpToDevice(first, device);
        // The latest assignment wins. first was assigned last, so its -150 is read. Reassigning
        // second then makes its newer calibration, -171, the answer.
        Assert.Equal(-150, api.GetHpCalHigh(device));
        Assert.Equal(-150, api.GetDeviceHighGainCalibration(device));

        api.AssignHpToDevice(second, device);
        Assert.Equal(-171, api.GetHpCalHigh(device));
        Assert.Equal(-171, api.GetDeviceHighGainCalibration(device));
    }

    [Fact]
    public void AssignHpToDevice_Refusals()
    {
        string hf = api.CreateNewDevice("ST600HF", "");
        // CreateHydrophone adds a second row with the serial CreateNewHydrophone just made, so std
        // is duplicated for the refusal below.
        string std = api.CreateHydrophone(api.CreateNewHydrophone("0") + "", "0");
        Assert.Equal("Operation failed, device not found", Assert.Throws<Exception>(() => api.AssignHpToDevice(std, "no-such-device")).Message);
        Assert.Equal("Operation failed, hydrophone not found", Assert.Throws<Exception>(() => api.AssignHpToDevice("no-such-hp", hf)).Message);
        Assert.Equal("Operation failed, multiple hydrophones with this serial number", Assert.Throws<Exception>(() => api.AssignHpToDevice(std, hf)).Message);

        string hp = api.CreateNewHydrophone("0");
        // A model 0 hydrophone is refused for the ST600HF device. After SetHydrophoneModel sets it
        // to 1, the same assignment goes through.
        Assert.Equal("Assignment of a STD hydrophone to HF recorder is not allowed", Assert.Throws<Exception>(() => api.AssignHpToDevice(hp, hf)).Message);
        // The two calibration reads word each failure differently, and the messages are compared
        // character for character.
        Assert.Equal("Operation failed, no hydrophone assigned", Assert.Throws<Exception>(() => api.GetHpCalHigh(hf)).Message);
        Assert.Equal("Operation failed,hydrophone not found", Assert.Throws<Exception>(() => api.GetDeviceHighGainCalibration(hf)).Message);

        api.SetHydrophoneModel(hp, "1");
        api.AssignHpToDevice(hp, hf);
        Assert.Equal("Operation failed, hydrophone uncalibrated", Assert.Throws<Exception>(() => api.GetHpCalHigh(hf)).Message);
        Assert.Equal("Calibration not found", Assert.Throws<Exception>(() => api.GetDeviceHighGainCalibration(hf)).Message);
    }

    [Fact]
    public void ObjectCalls_SearchWordingOfEachType()
    {
        // The services keep rows in memory across tests and runs, so a new table name per run
        // keeps earlier rows out of the searches.
        string table = "Probe" + Guid.NewGuid().ToString("N");
        string id = null;
        foreach (var serial in new[] { "10", "20", "30" })
            id = api.PostThing(table, new JObject(new JProperty("Serial", serial), new JProperty("Note", "n" + serial)).ToString());
        // id holds the row posted last, Serial 30, so GetLastThing and GetThing below both reach
        // the patched row.
        api.PatchThing(table, id, "{\"Note\":\"last\"}");

        Func<bubbleApi.SearchType, string, string> search = (type, value) =>
            string.Join(",", api.SearchThing(table, type, "Serial", value).Select(t => t["Serial"]));
        Assert.Equal("20", search(bubbleApi.SearchType.equals, "20"));
        // contains matches text, so 0 matches all three. greater and less compare numbers, so 15
        // splits 10 from 20 and 30. The expected lists follow posting order.
        Assert.Equal("10,20,30", search(bubbleApi.SearchType.contains, "0"));
        Assert.Equal("20,30", search(bubbleApi.SearchType.greater, "15"));
        Assert.Equal("10", search(bubbleApi.SearchType.less, "15"));
        Assert.Empty(api.SearchThing(table, bubbleApi.SearchType.equals, "Serial", "40"));
        Assert.Equal("last", api.GetLastThing(table)["Note"].ToString());
        Assert.Equal("30", api.GetThing(table, id)["Serial"].ToString());
    }

    [Fact]
    public void PostNewTestResult_StoresResultAndSubResults()
    {
        // Gain's value 5 lies above its 1 to 2 limits, yet the expected row below shows it stored
        // as passed, following the true given to it.
        var subs = new[] { new bubbleApi.TestSubResult("Battery", 3.5, 4.2, 3.9), new bubbleApi.TestSubResult("Gain", 1, 2, 5, true) }.ToList();
        string id = api.PostNewTestResult("1234", "jig1", "sequence.txt", true, subs);

        var result = api.GetThing("TestResult", id);
        Assert.Equal("1234 sequence.txt yes jig1", string.Join(" ", result["DeviceSerial"], result["Name"], result["Passed"], result["TestJig"]));
        var stored = api.SearchThing("SubTestResult", bubbleApi.SearchType.equals, "TestResultId", id);
        Assert.Equal(new[] { "Battery 3.5 4.2 3.9 yes", "Gain 1 2 5 yes" },
            stored.Select(s => string.Join(" ", s["Name"], s["LowLimit"], s["HighLimit"], s["Result"], s["TestPassed"])).OrderBy(s => s));
    }
}
