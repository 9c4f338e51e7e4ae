/*
 * Wraps a remote data service reached over HTTP: the workflow endpoints run named server actions
 * (including login), and the object endpoints read, search, create and patch records by table
 * name. Every call builds its own HttpWebRequest and parses the JSON reply with Newtonsoft.Json.
 * The only shared state is the bearer token, which Login stores and which the generic workflow
 * call, PatchThing and PostThing send. The higher-level methods for hydrophones, devices,
 * calibrations and test results are built on SearchThing, PatchThing and PostThing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace BubbleApiLib
{
    /// <summary>
    /// Use Instance for the shared, logged-in object; the public constructor leaves the token empty
    /// until Login is called.
    /// </summary>
    public class bubbleApi
    {
        /// <summary>
        /// Applied to every request's Timeout, which HttpWebRequest reads as milliseconds, so each
        /// call waits up to 10 seconds.
        /// </summary>
        const int bubbleTimeOut = 10000;
        const string url = @"https://data.recorder-maker.example/api/1.1/";
        /// <summary>
        /// Envelope read by the generic workflow call; status must be "success" before response is
        /// returned.
        /// </summary>
        private class HttpReply<T>
        {
            public string status { get; set; }
            public T response { get; set; }
        }
        /// <summary>
        /// Shape of the Login workflow's response; only token is used.
        /// </summary>
        private class LoginResponse
        {
            public string token { get; set; }
            public string user_id { get; set; }
            public int expires { get; set; }
        }
        /// <summary>
        /// Empty until Login succeeds; LoggedIn tests against this empty value.
        /// </summary>
        private string token = "";

        /// <summary>
        /// Created lazily by Instance and then reused for the life of the process.
        /// </summary>
        static bubbleApi instance;
        public static bubbleApi Instance
        {
            get
            {
                // Login runs once, on first access, after the object exists.
                if (instance == null)
                {
                    instance = new bubbleApi();
                    // Any exception from Login is caught here, so Instance still returns the
                    // object, but LoggedIn stays false and later authorised calls go out with an
                    // empty token.
                    try
                    {
                        instance.Login();

                    }
                    catch (Exception e)
                    {
                    }

                }
                return instance;
            }
        }
        /// <summary>
        /// Perform an action on the Bubble data system
        /// </summary>
        /// <param name="requestString">
        /// The string to send to Bubble, examples:
        /// "UpdateTests?testId=1728279765672x109692229142453250";
        /// "populateTestResults?serialNo=999&countIn=10";
        /// </param>
        public JToken GetWorkflowObject(string requestString)
        {
            // Requests are sent to the base URL plus "wf/" plus the caller's string, used as given
            // with no escaping.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + "wf/" + requestString);
            request.Proxy = null;
            request.Method = "GET";
            request.ContentType = "application/json; charset=utf-8";
            request.Timeout = bubbleTimeOut;
            
            using HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            
            var stream = response.GetResponseStream();
            var sr = new StreamReader(stream);
            string responseString = sr.ReadToEnd(); // this is the response data
            // The whole reply is parsed, and only its "response" member is returned, with no check
            // of the status field.
            JObject jObject = JObject.Parse(responseString);
            return jObject["response"];
        }

        /// <summary>
        /// Same request as the untyped overload, but it sends the bearer token and deserialises the
        /// envelope into HttpReply&lt;T&gt;.
        /// </summary>
        public T GetWorkflowObject<T>(string requestString)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + "wf/" + requestString);
            request.Proxy = null;
            request.Method = "GET";
            request.ContentType = "application/json; charset=utf-8";
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + this.token);
            request.Timeout = bubbleTimeOut;

                using HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                HttpReply<T> responseObject = JsonConvert.DeserializeObject<HttpReply<T>>(new StreamReader(response.GetResponseStream()).ReadToEnd());
                // A reply that arrives but has any status other than "success" becomes an
                // exception carrying that status text.
                if (responseObject.status != "success")
                {
                    throw new Exception(
                        string.Format("request failed, server returned {0}",
                                          responseObject.status));
                }
                else
                {
                    return responseObject.response;
                }
        }

        /// <summary>
        /// True once Login has stored a non-empty token.
        /// </summary>
        public bool LoggedIn {  get { return token != ""; } }

        /// <summary>
        /// Reads credentials from configFileName, calls the Login workflow and keeps the returned
        /// token for later requests.
        /// </summary>
        public void Login()
        {
            
            string username; string password;

            // The file is opened by relative name, so it is looked up in the current working
            // directory; line one is the username and line two the password.
            using (StreamReader sr = new StreamReader(configFileName))
            {
                 username = sr.ReadLine();
                 password = sr.ReadLine();
            }
            //purpose: logging into the bubble database
            string workflowString = String.Format("Login?Username={0}&Password={1}", Uri.EscapeDataString(username), Uri.EscapeDataString(password));
            // This goes through the generic workflow call, so a non-"success" status throws and
            // token keeps its old value.
            var loginResponse = GetWorkflowObject<LoginResponse>(workflowString);
            token = loginResponse.token;
        }

        /// <summary>
        /// Fetches one record by table name and id and returns the "response" member of the reply.
        /// </summary>
        public JToken GetThing(string table, string id)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + "obj/" + table + "/" + id);
            request.Proxy = null;
            request.Method = "GET";
            request.ContentType = "application/json; charset=utf-8";
            request.Timeout = bubbleTimeOut;
          
            using HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            var stream = response.GetResponseStream();
            var sr = new StreamReader(stream);
            string responseString = sr.ReadToEnd(); // this is the response data
            JObject jObject = JObject.Parse(responseString);
            return jObject["response"];
        }

        /// <summary>
        /// Read by Login; relative to the process working directory.
        /// </summary>
        private static string configFileName = "bubble.dat";

        public enum SearchType { equals, contains, greater, less}
        /// <summary>
        /// Maps each SearchType to the constraint_type text placed in the search query; every enum
        /// value has an entry.
        /// </summary>
        static Dictionary<SearchType,string> searchStrings = new Dictionary<SearchType, string>() { { SearchType.equals, "equals" }, { SearchType.contains, "contains"}, {SearchType.greater, "greater than" }, {SearchType.less, "less than" } };
        /// <summary>
        /// Returns the "results" array of records in table whose paramName field matches param
        /// under the chosen constraint.
        /// </summary>
        public JToken SearchThing(string table, SearchType searchType, string paramName, string param)
        {
            // A template whose placeholder words are replaced below; the values are inserted as
            // given, with no JSON or URL escaping.
            string request_string = "constraints=[{\"key\":\"paramName\",\"constraint_type\":\"searchString\",\"value\":\"param\"}]";
            // "paramName" must be replaced before "param", because "param" is its prefix. For
            // example, ("Device", equals, "Serial", "123") gives
            // constraints=[{"key":"Serial","constraint_type":"equals","value":"123"}].
            request_string = request_string.Replace("paramName", paramName);
            request_string = request_string.Replace("param", param);
            request_string = request_string.Replace("searchString", searchStrings[searchType]);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + "obj/" + table + "/?" + request_string);
            request.Proxy = null;
            request.Method = "GET";
            request.ContentType = "application/json; charset=utf-8";
            request.Timeout = bubbleTimeOut;
           
            using HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            var stream = response.GetResponseStream();
            var sr = new StreamReader(stream);
            string responseString = sr.ReadToEnd(); // this is the response data
            JObject jObject = JObject.Parse(responseString);
            return jObject["response"]["results"];
        }

        /// <summary>
        /// Returns the newest record in table, chosen by the server's sort on "Created Date"
        /// descending with a limit of 1.
        /// </summary>
        public JToken GetLastThing(string table)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + "obj/" + table + "/?sort_field=Created Date&descending=true&limit=1");
            request.Proxy = null;
            request.Method = "GET";
            request.ContentType = "application/json; charset=utf-8";
            request.Timeout = bubbleTimeOut;
            
            using HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            var stream = response.GetResponseStream();
            var sr = new StreamReader(stream);
            string responseString = sr.ReadToEnd(); // this is the response data
            JObject jObject = JObject.Parse(responseString);
            return jObject["response"]["results"][0];
        }

        /// <summary>
        /// Sends patch as a JSON body to update one record by table and id.
        /// </summary>
        public void PatchThing(string table, string id, string patch)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + "obj/" + table + "/" + id);
            request.Proxy = null;
            request.Method = "PATCH";
            request.ContentType = "application/json; charset=utf-8";
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + token);
            request.Timeout = bubbleTimeOut;
          
            // ContentLength is set from the encoded bytes, not from the string length.
            byte[] data = Encoding.UTF8.GetBytes(patch);
            request.ContentLength = data.Length;

            // The body must be written and the stream closed before GetResponse sends the request.
            Stream str = request.GetRequestStream();
            str.Write(data, 0, data.Length);
            str.Close();

            using HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            // Only 204 No Content counts as success; any other status that reaches this line still
            // throws.
            if (response.StatusCode != HttpStatusCode.NoContent)
                throw new Exception("Failed to patch bubble object");
        }

        /// <summary>
        /// Creates a record from the JSON text in thing and returns the new record's id.
        /// </summary>
        public string PostThing(string table, string thing)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + "obj/" + table);
            request.Proxy = null;
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + token);
            request.Timeout = bubbleTimeOut;
        
            Byte[] data = Encoding.UTF8.GetBytes(thing);
            request.ContentLength = data.Length;

            Stream str = request.GetRequestStream();
            str.Write(data, 0, data.Length);
            str.Close();
            using HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            // The reply is read as a flat string dictionary, and its "id" entry is returned.
            Dictionary<string, string> response_result = JsonConvert.DeserializeObject<Dictionary<string, string>>(new StreamReader(response.GetResponseStream()).ReadToEnd());
            return response_result["id"];
        }
        /// <summary>
        /// Links a hydrophone to a device. Each serial must match exactly one record; otherwise it
        /// throws before anything is written.
        /// </summary>
        public void AssignHpToDevice(string hpSerialNo, string deviceSerialNo)
        {
            JToken device = SearchThing("Device", SearchType.equals, "Serial", deviceSerialNo);
            if (device.Count() < 1)
                throw new Exception("Operation failed, device not found");
            if (device.Count() > 1)
                throw new Exception("Operation failed, multiple devices with this serial number");
            JToken hp = SearchThing("Hydrophone", SearchType.equals, "Serial", hpSerialNo);
            if (hp.Count() < 1)
                throw new Exception("Operation failed, hydrophone not found");
            if (hp.Count() > 1)
                throw new Exception("Operation failed, multiple hydrophones with this serial number");
            // A device whose Model contains "HF" may not take a hydrophone whose Model is exactly
            // "0".
            if (device[0]["Model"].ToString().Contains("HF") && hp[0]["Model"].ToString() == "0")
                throw new Exception("Assignment of a STD hydrophone to HF recorder is not allowed");
            JToken hpId = hp[0]["_id"];
            // Assigned is stamped with local time; GetHpCalHigh and GetDeviceHighGainCalibration
            // use it to pick the latest assignment.
            var patch = new JObject(
                                       new JProperty("Device Serial", deviceSerialNo),
                                       new JProperty("Assigned", DateTime.Now)
                                   );
            PatchThing("Hydrophone", hpId.ToString(), patch.ToString());
        }

        /// <summary>
        /// Returns the High Gain of the latest calibration of the hydrophone most recently assigned
        /// to the device.
        /// </summary>
        public double GetHpCalHigh(string deviceSerialNo)
        {
            JToken hp = SearchThing("Hydrophone", SearchType.equals, "Device Serial", deviceSerialNo);
            // select the latest hydrophone assignment
            DateTime lastAssignedDate = DateTime.MinValue;
            String hpSerialNo = "";
            for (int i = 0; i < hp.Count(); i++)
            {
                DateTime thisAssignedDate = Convert.ToDateTime(hp[i]["Assigned"]);
                // Strict comparison: among hydrophones with the same Assigned time, the first in
                // the results wins. If no record is found, hpSerialNo stays empty and the method
                // throws below.
                if (thisAssignedDate > lastAssignedDate)
                {
                    lastAssignedDate = thisAssignedDate;
                    hpSerialNo = hp[i]["Serial"].ToString();
                }
            }
            if (hpSerialNo == "")
                throw new Exception("Operation failed, no hydrophone assigned");
            // select the latest calibration of the hydrophone
            JToken hpCal = SearchThing("Calibration", SearchType.equals, "Hydrophone Serial", hpSerialNo);
            lastAssignedDate = DateTime.MinValue;
            double highCal = 0;
            for (int i = 0; i < hpCal.Count(); i++)
            {
                DateTime thisAssignedDate = Convert.ToDateTime(hpCal[i]["Calibrated"]);
                // For example, calibrations dated day 1 with gain 5 and day 3 with gain 7 yield 7.
                if (thisAssignedDate > lastAssignedDate)
                {
                    lastAssignedDate = thisAssignedDate;
                    highCal = Convert.ToDouble(hpCal[i]["High Gain"]);
                }
            }
            // A missing calibration and a stored gain of exactly 0 both leave highCal at 0, and
            // both throw.
            if (highCal == 0)
                throw new Exception("Operation failed, hydrophone uncalibrated");

            return highCal;
        }

       /// <summary>
       /// Also returns the device's latest high-gain calibration, but orders calibrations by the
       /// server's "Created Date" instead of "Calibrated".
       /// </summary>
       public double GetDeviceHighGainCalibration(string deviceSerial)
        {   
            JToken hps = SearchThing("Hydrophone", SearchType.equals, "Device Serial", deviceSerial);

            if (hps.Count() < 1) throw new Exception("Operation failed,hydrophone not found");

            // OrderBy is stable, so Last() picks the latest "Assigned" time, and among equal dates
            // the one returned last by the search.
            JToken latestHydrophone = hps.OrderBy(hp => hp["Assigned"]).Last();


            // Only the last hydrophone after ordering is used; its calibrations are searched by
            // serial.
            var calibrationParameters = SearchThing("Calibration", SearchType.equals, "Hydrophone Serial",latestHydrophone["Serial"].ToString());
            if (calibrationParameters.Count() < 1) throw new Exception("Calibration not found");
            
            JToken latestCalibration = calibrationParameters.OrderBy(cal => cal["Created Date"]).Last();

            // Parsed from the field's text using the current culture's number format.
            return double.Parse(latestCalibration["High Gain"].ToString());
        }
        /// <summary>
        /// Posts a calibration record and returns the new id. The coupler model and reference
        /// frequency are fixed values, and Calibrated is the current local time.
        /// </summary>
        public string PostHpCalibration(string hpSerialNo, double high, double low, double tone, double refLevel, string RefDevice, string RefSerial, int CalType = 0)
        {
            var thing = new JObject(
                                        new JProperty("Coupler Model","OIC1"),
                                        new JProperty("High Gain", high),
                                        new JProperty("Hydrophone Serial", hpSerialNo),
                                        new JProperty("Low Gain", low),
                                        new JProperty("Reference Frequency", "250 Hz"),
                                        new JProperty("Reference Level", refLevel),
                                        new JProperty("Reference Model", RefDevice),
                                        new JProperty("Reference Serial", RefSerial),
                                        new JProperty("Tone", tone),
                                        new JProperty("Type", CalType),
                                        new JProperty("Calibrated", DateTime.Now)
                                   );
            return PostThing("Calibration", thing.ToString());
        }
        /// <summary>
        /// Sets the Model field of the one hydrophone with this serial; zero or several matches
        /// throw before the patch is sent.
        /// </summary>
        public void SetHydrophoneModel(string hpSerialNo, string model)
        {
            JToken hp = SearchThing("Hydrophone", SearchType.equals, "Serial", hpSerialNo);
            if (hp.Count() < 1)
                throw new Exception("Operation failed, hydrophone not found");
            if (hp.Count() > 1)
                throw new Exception("Operation failed, multiple hydrophones with this serial number");
            JToken hpId = hp[0]["_id"];
            var patch = new JObject(
                                       new JProperty("Model", model)
                                   );
            PatchThing("Hydrophone", hpId.ToString(), patch.ToString());
        }
        /// <summary>
        /// Asks the server's GetHydrophoneSerial workflow for the next serial and parses its Serial
        /// field as an int.
        /// </summary>
        private int CreateNewHydrophoneSerial()
        {
            JToken resp = GetWorkflowObject("GetHydrophoneSerial");
            return int.Parse(resp["Serial"].ToString());
        }
        /// <summary>
        /// Creates a hydrophone with a serial chosen by the caller and returns that serial, not the
        /// record id that PostThing gives back.
        /// </summary>
        public string CreateHydrophone(string serial, string model)
        {
            var newHp = new JObject(new JProperty("Serial", serial),
                                       new JProperty("Model", model),
                                       new JProperty("Manufactured", DateTime.Now)
                                   );
            PostThing("Hydrophone", newHp.ToString());

            return serial;
        }
        /// <summary>
        /// Like CreateHydrophone, but the serial comes from the server workflow before the record
        /// is posted.
        /// </summary>
        public string CreateNewHydrophone(string model)
        {
            int currentSerial = CreateNewHydrophoneSerial();
            var newHp = new JObject(new JProperty("Serial", currentSerial.ToString()),
                                       new JProperty("Model", model),
                                       new JProperty("Manufactured", DateTime.Now)
                                   );
            PostThing("Hydrophone", newHp.ToString());

            return currentSerial.ToString();
        }
        /// <summary>
        /// Asks the server's GetDeviceSerial workflow for the next device serial and parses its
        /// Serial field as an int.
        /// </summary>
        public int CreateNewDeviceSerial()
        {
            JToken resp = GetWorkflowObject("GetDeviceSerial");
            return int.Parse(resp["Serial"].ToString());
        }
        /// <summary>
        /// Gets a new device serial, posts a Device record holding it and the hardware serial, and
        /// returns the serial as a string.
        /// </summary>
        public string CreateNewDevice(string model, string hardwareSerial)
        {
            int currentSerial = CreateNewDeviceSerial();
            var newDevice = new JObject(new JProperty("Serial", currentSerial.ToString()),
                                       new JProperty("Model", model),
                                       new JProperty("Hardware Serial", hardwareSerial),
                                       new JProperty("Manufactured", DateTime.Now)
                                   );

            PostThing("Device", newDevice.ToString());

            return currentSerial.ToString();
        }
        /// <summary>
        /// Posts one sub-result linked to its parent through TestResultId; the bool is stored as
        /// "yes" or "no".
        /// </summary>
        public string PostNewSubTestResult(string testResultId, TestSubResult subTestResult)
        {
            var testresult = new JObject(
                                       new JProperty("HighLimit", subTestResult.highLimit),
                                       new JProperty("LowLimit", subTestResult.lowLimit),
                                       new JProperty("Name", subTestResult.name),
                                       new JProperty("Result", subTestResult.testValue),
                                       new JProperty("TestPassed", subTestResult.testResult?"yes":"no"),
                                       new JProperty("TestResultId", testResultId)
                                   );

            return PostThing("SubTestResult", testresult.ToString());
        }


        /// <summary>
        /// The parent record is posted first because each sub-result needs its id. If a later post
        /// throws, the records already written stay on the server.
        /// </summary>
        public string PostNewTestResult(string serialNo, string jigName, string testName, bool passed, List<TestSubResult> subResults)
        {
           
            var testresult = new JObject(
                                       new JProperty("DeviceSerial", serialNo),
                                       new JProperty("Name", testName),
                                       new JProperty("Passed", passed ? "yes" : "no"),
                                       new JProperty("TestJig", jigName)
                                   );

            string testResultId = PostThing("TestResult", testresult.ToString());
           

            foreach (TestSubResult subTestResult in subResults)
            {
                PostNewSubTestResult(testResultId, subTestResult);
            }

            return testResultId;
        }
        /// <summary>
        /// A single measured value with its limits and its pass or fail state, as
        /// PostNewSubTestResult sends it.
        /// </summary>
        public class TestSubResult
        {
            public string name;
            public double lowLimit;
            public double highLimit;
            public double testValue;
            public bool testResult;

            /// <summary>
            /// Takes the pass or fail result as given, without checking it against the limits.
            /// </summary>
            public TestSubResult(string name, double lowLimit, double highLimit, double testValue, bool testResult)
            {
                this.name = name;
                this.lowLimit = lowLimit;
                this.highLimit = highLimit;
                this.testValue = testValue;
                this.testResult = testResult;
            }

            public TestSubResult(string name, double lowLimit, double highLimit, double testValue)
            {
                this.name = name;
                this.lowLimit = lowLimit;
                this.highLimit = highLimit;
                this.testValue = testValue;
                // The range excludes lowLimit and includes highLimit: with limits 1 and 2, a value
                // of 1 fails and a value of 2 passes.
                this.testResult = (testValue > lowLimit) && (testValue <= highLimit);
            }
        }


    }

}
