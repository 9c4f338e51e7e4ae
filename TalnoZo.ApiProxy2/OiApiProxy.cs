/*
 * Wraps a REST records service behind one shared object. The nested classes mirror the JSON shapes
 * the service sends and receives. Each public method builds an HttpWebRequest, serializes a model
 * with Json.NET and deserializes the reply. Write methods call Login first, which reads
 * credentials and the service base address from a local text file and trades them for a bearer
 * token kept in id_token; lookups such as FindDevice use whatever base address is current and
 * attach no token. PostCalibration, PostTestResult and AssignHpToDevice look a device up by serial
 * number, create it when absent and confirm it with a second lookup before writing dependent
 * records.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using System.Windows.Forms;

namespace TalnoZo.ApiProxy2
{
    /// <summary>
    /// Class that acts as a proxy for easy querying of the TalnoZo API
    /// </summary>
    public class OiApiProxy
    {
        /// <summary>
        /// Model of the TalnoZo database models table
        /// </summary>
        public class Model
        {
            /// <summary>
            /// PostDevice copies this key into Device.ModelId after GetModelId matches Code against
            /// the caller's model code.
            /// </summary>
            public virtual int ModelId { get; set; }
            public virtual string Code { get; set; }
            public virtual string FullDesc { get; set; }
            public virtual ICollection<Device> Devices { get; set; }
        }

        /// <summary>
        /// Model for the TalnoZo database calibrations table
        /// </summary>
        public class Calibration
        {
            /// <summary>
            /// Assigned by the service. PostCalibration leaves it at 0 when sending and returns the
            /// value read back from the deserialized reply.
            /// </summary>
            public virtual int CalibrationId { get; set; }
            /// <summary>
            /// Set from the numeric id that FindDevice resolved, never from the serial string
            /// itself.
            /// </summary>
            public virtual int DeviceId { get; set; }
            public virtual double LowFreq { get; set; }
            public virtual double HighFreq { get; set; }
            public virtual double Tone { get; set; }
            public virtual double RefLevel { get; set; }
            public virtual DateTime DateCreated { get; set; }
            public virtual string RefDevice { get; set; }
            /// <summary>
            /// Nullable so the JSON can carry null, but PostCalibration always sets it, to 0 when
            /// the caller leaves the default.
            /// </summary>
            public int? CalType { get; set; }
            public virtual string Operator { get; set; }
            public virtual string RefSerial { get; set; }

            /// <summary>
            /// Stays null unless PostCalibration receives a non-zero hydrophone id, so 0 is never
            /// sent as an id.
            /// </summary>
            public int? HpId { get; set; }
            /// <summary>
            /// Unlike HpId this is always assigned, so a zero model number goes out as 0 rather
            /// than null.
            /// </summary>
            public int? HpModel { get; set; }
            /// <summary>
            /// No method here sets it, so it is always sent as null.
            /// </summary>
            public int? HpCalibrationId { get; set; }
        }

        /// <summary>
        /// Model for the TalnoZo database Devices table
        /// </summary>
        public class Device
        {
            public virtual int DeviceId { get; set; }
            public virtual string SerialNo { get; set; }
            public virtual int ModelId { get; set; }
            public virtual DateTime DateCreated { get; set; }
            public virtual DateTime? DateUpdated { get; set; }
            public virtual string HardwareSerial { get; set; }

            /// <summary>
            /// Serial number of the hydrophone assigned to the device, null when none is assigned.
            /// AssignHpToDevice writes it, and GetDeviceHydrophoneSerial reports null as 0.
            /// </summary>
            public int? HpSerial { get; set; }
            /// <summary>
            /// Filled only if the service includes it in a reply. Nothing in this class reads it.
            /// </summary>
            public virtual ICollection<Calibration> Calibrations { get; set; }
            public virtual Model Model { get; set; }
        }

        /// <summary>
        /// Model for the TalnoZo database ProdTestResults table
        /// </summary>
        public class ProdTestResult
        {
            public virtual int TestResultId { get; set; }
            public virtual int TestVersion { get; set; }
            public virtual DateTime DateCreated { get; set; }
            public virtual string TestJig { get; set; }
            public virtual string TestName { get; set; }
            public virtual string SoftwareVer { get; set; }
            /// <summary>
            /// Passed through unchanged from the caller of PostTestResult; the class attaches no
            /// meaning to its values.
            /// </summary>
            public virtual int TestResultCode { get; set; }
            public virtual int DeviceId { get; set; }
            public virtual Device Device { get; set; }
            /// <summary>
            /// Left empty when posting. Sub results go out separately through PostTestSubResult,
            /// each one carrying TestResultId.
            /// </summary>
            public virtual ICollection<ProdTestSubResult> ProdTestSubResults { get; set; }
        }

        /// <summary>
        /// Model for the TalnoZo database ProdTestSubResults table
        /// </summary>
        public class ProdTestSubResult
        {
            public virtual int SubTestResultId { get; set; }
            public virtual int TestResultId { get; set; }
            public virtual int TestVersion { get; set; }
            public virtual string SubTestName { get; set; }
            /// <summary>
            /// Nullable on the wire, but PostTestSubResult always fills these from the non-nullable
            /// doubles of TestSubResult.
            /// </summary>
            public virtual double? LowLimit { get; set; }
            public virtual double? HighLimit { get; set; }
            public virtual double? TestValue { get; set; }
            /// <summary>
            /// Copied from TestSubResult.testResult, which the five-argument constructor sets to 0
            /// for in range and 1 otherwise.
            /// </summary>
            public virtual int TestResult { get; set; }
            public virtual ProdTestResult ProdTestResult { get; set; }
        }

        /// <summary>
        /// Model for the TalnoZo database Serial table
        /// </summary>
        public class Serial
        {
            /// <summary>
            /// Chosen by the service. PostSerial sends it as 0 and returns the number read back
            /// from the reply.
            /// </summary>
            public virtual int SerialNo { get; set; }
            /// <summary>
            /// Unlike Device.ModelId, this holds the model code string itself and not a looked-up
            /// id.
            /// </summary>
            public virtual string Model { get; set; }
            public virtual DateTime DateCreated { get; set; }
        }

        /// <summary>
        /// Model for the TalnoZo database Hydrophone table
        /// </summary>
        public class Hydrophone
        {
            /// <summary>
            /// Serves as both key and serial number: PostHydrophone returns it, and
            /// SetHydrophoneModel and GetHydrophoneModel put it in the request path.
            /// </summary>
            public virtual int HpSerialNo { get; set; }
            /// <summary>
            /// Nullable. GetHydrophoneModel reports null as -1, and PostHydrophone sends 0 when the
            /// caller gives no model.
            /// </summary>
            public virtual int? Model { get; set; }
            public virtual DateTime DateCreated { get; set; }
        }

        /// <summary>
        /// Model for the TalnoZo database HpCalibrations table
        /// </summary>
        public class HpCalibration
        {
            public virtual int CalibrationId { get; set; }
            /// <summary>
            /// Links the calibration to a hydrophone by serial number; GetHpCalibrations filters on
            /// the same value in its path.
            /// </summary>
            public virtual int HpSerialNo { get; set; }
            public virtual double LowFreq { get; set; }
            public virtual double HighFreq { get; set; }
            public virtual double Tone { get; set; }
            public virtual double RefLevel { get; set; }
            public virtual DateTime DateCreated { get; set; }
            public virtual string RefDevice { get; set; }
            public int? CalType { get; set; }
            public virtual string Operator { get; set; }
            public virtual string RefSerial { get; set; }
        }

        /// <summary>
        /// Class to hold results for subtests to be added with a test result to TalnoZo Database
        /// </summary>
        public class TestSubResult
        {
            /// <summary>
            /// Public fields, not properties. PostTestSubResult copies each field into a
            /// ProdTestSubResult before sending, so this type is never serialized itself.
            /// </summary>
            public string name;
            public int version;
            public double lowLimit;
            public double highLimit;
            public double testValue;
            public int testResult;

            /// <summary>
            /// Takes the pass/fail code as given, for tests whose verdict is not a plain limit
            /// check.
            /// </summary>
            public TestSubResult(string name, int version, double lowLimit, double highLimit, double testValue, int testResult)
            {
                this.name = name;
                this.version = version;
                this.lowLimit = lowLimit;
                this.highLimit = highLimit;
                this.testValue = testValue;
                this.testResult = testResult;
            }

            /// <summary>
            /// Works out the pass/fail code from the limits instead of taking it from the caller.
            /// </summary>
            public TestSubResult(string name, int version, double lowLimit, double highLimit, double testValue)
            {
                this.name = name;
                this.version = version;
                this.lowLimit = lowLimit;
                this.highLimit = highLimit;
                this.testValue = testValue;
                // The window is open at the low end and closed at the high end. With limits 1.0
                // and 2.0, a value of 2.0 gives 0 (pass) and 1.0 gives 1 (fail). A NaN value makes
                // both comparisons false and so gives 1.
                this.testResult = (this.testValue > lowLimit) && (this.testValue <= highLimit) ? 0 : 1;
            }
        }
        
        /// <summary>
        /// Applied to every request's Timeout, so each call waits at most 20 seconds for the
        /// service before HttpWebRequest throws.
        /// </summary>
        private const Int32 requestTimeout = 20000; // ms
        /// <summary>
        /// These relative paths are appended to the base address in url. The trailing "?" added at
        /// call sites only appends an empty query string.
        /// </summary>
        private const string ModelUrl = "/api/Models";
        private const string DeviceUrl = "/api/Devices";
        private const string CalibrationUrl = "/api/Calibrations";
        private const string ProdtestResultUrl = "/api/ProdTestResult";
        private const string ProdtestSubResultUrl = "/api/ProdTestSubResult";
        private const string SerialUrl = "/api/Serial";
        private const string HydrophoneUrl = "/api/Hydrophone";
        private const string HpCalibrationUrl = "/api/HpCalibrations";

        /// <summary>
        /// Created lazily by Instance and then reused. The token, base address and credentials read
        /// from the config file are therefore shared by all callers.
        /// </summary>
        private static OiApiProxy instance;

        /// <summary>
        /// Singleton design pattern provides a single instance of the class     
        /// </summary>
        public static OiApiProxy Instance
        {
            get
            {
                // The first access creates the object; every later access returns the same one.
                if (instance == null)
                {
                    instance = new OiApiProxy();
                }
                return instance;
            }
        }

        /**********************************************************************************
        * Configuration
        **********************************************************************************/
        private string id_token = "";
        /// <summary>
        /// A relative path, so both GetToken and IsConfigured resolve it against the process's
        /// current working directory.
        /// </summary>
        static string configFileName = "oiDb.txt";
        private string clientId = "";
        private string userName = "";
        /// <summary>
        /// Base address for every service request. GetToken overwrites it with the third line of
        /// the config file, or resets it to this default when the file is absent.
        /// </summary>
        private string url = "http://records-api.example"; // default
        private string passWord = "";

        /// <summary>
        /// Private so that Instance is the only way to get an object.
        /// </summary>
        private OiApiProxy()
        {}

        /// <summary>
        /// get a token for accessing OiDb
        /// </summary>
        /// <returns>token string</returns>
        private string GetToken()
        {
            // Without the config file no token is requested. The base address returns to its
            // default and an empty token comes back, so loggedIn stays false and the next write
            // call tries Login again; requests then carry "Bearer " with nothing after it.
            if (!File.Exists(configFileName))
            {
                url = "http://records-api.example";
                return "";
            }
                
            // The token request goes to a fixed login endpoint that does not depend on the base
            // address in url.
            var request = (HttpWebRequest)WebRequest.Create("https://login.example/oauth/ro");
            // A null Proxy makes HttpWebRequest connect directly and ignore any system proxy;
            // every request in this class does the same.
            request.Proxy = null;
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Timeout = requestTimeout;

            // The file must hold user name, password, base address and client id on its first four
            // lines, in that order. A missing line leaves the matching field null.
            using (var reader = new StreamReader(configFileName))
            {
                userName = reader.ReadLine();
                passWord = reader.ReadLine();
                url = reader.ReadLine();
                clientId = reader.ReadLine();
            }
            

            // Fields of a resource-owner password grant, posted as one JSON object. The scope asks
            // for an identity token carrying name, email and role claims.
            var postDictionary = new Dictionary<string,string>();
            postDictionary.Add("client_id", clientId);
            postDictionary.Add("connection", "Username-Password-Authentication");
            postDictionary.Add("username", userName);
            postDictionary.Add("password", passWord);
            postDictionary.Add("grant_type", "password");
            postDictionary.Add("scope", "openid name given_name email role");
            string jsonPostData = JsonConvert.SerializeObject(postDictionary);

            // ContentLength must match the encoded byte count, not the string length.
            byte[] byteArray = Encoding.UTF8.GetBytes(jsonPostData);
            request.ContentLength = byteArray.Length;

            // Write the byte array that contains the json data to the request stream
            var dataStream = request.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            // Closing the request stream finishes the body before GetResponse sends it. Every POST
            // and PUT below repeats this write-then-close order.
            dataStream.Close(); 

            // get the response, returns data in JSON format
            using var response = (HttpWebResponse)request.GetResponse();
            // GetResponse throws WebException on an error status, so reaching this line means the
            // login service accepted the request.
            var responseReader = new StreamReader(response.GetResponseStream());
            string j_response = responseReader.ReadToEnd();

            // Deserialize JSON response to a dictionary
            var dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(j_response);
            // Only the id_token entry is used. A reply without it throws instead of quietly
            // leaving the proxy without a token.
            if (dict.ContainsKey("id_token"))
                return dict["id_token"];
            else
                throw new Exception("Bad autho id token return");
        }

        /// <summary>
        /// True once any non-empty token is stored. Nothing in this class clears id_token, so a
        /// token is fetched at most once per instance and never refreshed.
        /// </summary>
        private bool loggedIn
        {
            get { return id_token != ""; }
        }

        /// <summary>
        /// Replaces the stored token with whatever GetToken returns, including the empty string
        /// when the config file is absent.
        /// </summary>
        private void Login()
        {
            id_token = this.GetToken();
        }

        /// <summary>
        /// Checks only that the file exists, not that its four lines are present or usable.
        /// </summary>
        public static bool IsConfigured
        {
            get {  return File.Exists(configFileName); }
        }

        /// <summary>
        /// Lookup the id number that corresponds to the model provided.
        /// </summary>
        /// <param name="code">Model code</param>
        /// <returns>requested id number</returns>
        private int GetModelId(string code)
        {
            // Downloads the full model list and searches it locally instead of asking the service
            // for one code. It uses the token already held; PostDevice calls Login before calling
            // this.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + ModelUrl + "?");
            request.Proxy = null;
            request.ContentType = "application/json; charset=utf-8";
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + id_token);
            request.Method = "GET";
            request.Timeout = requestTimeout;
            // Replaces the content type set above, since the last assignment wins. This GET sends
            // no body.
            request.ContentType = "text/json";
            using var streamReader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream());

            List<Model> models = JsonConvert.DeserializeObject<List<Model>>(streamReader.ReadToEnd());
            // An empty list is treated as an error. A non-empty list that lacks the code returns
            // -1 instead.
            if (models.Count == 0)
            {
                throw new Exception("Failed to get model codes from OiDb");
            }

            // Exact, case-sensitive comparison; the first model whose code matches is returned.
            foreach (Model model in models)
            {
                if (model.Code == code)
                {
                    return model.ModelId;
                }
            }
            return -1; //return error and let caller handle
        }
        /// <summary>
        /// Find the ID of the device in the database with the specified serial number.
        /// </summary>
        /// <param name="serialNo">query device serial number</param>
        /// <returns>requested id number</returns>
        public int FindDevice(string serialNo)
        {
            // The serial number goes into the path exactly as given, with no URL escaping. This
            // lookup does not call Login and attaches no Authorization header.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + DeviceUrl + "/search/" + serialNo);
            request.Proxy = null;
            request.Method = "GET";
            request.Timeout = requestTimeout;
            request.ContentType = "text/json";

            using var streamReader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream());
            List<Device> devices = JsonConvert.DeserializeObject<List<Device>>(streamReader.ReadToEnd());
            // A JSON null reply is handled the same way as an empty list.
            if (devices != null)
            {
                foreach (Device device in devices)
                {
                    // The search may return more than the exact serial, so only an exact SerialNo
                    // match counts. If several match, the first one wins.
                    if (device.SerialNo == serialNo)
                    {
                        return device.DeviceId;
                    }
                }
            }
            // -1 is the not-found marker. PostCalibration, PostTestResult and AssignHpToDevice use
            // it to decide whether to create the device.
            return -1; //return error and let caller handle
        }

        /// <summary>
        /// Get calibrations that have been posted for a specific device
        /// </summary>
        /// <param name="deviceId">the id of the device of interest</param>
        /// <returns></returns>
        public List<Calibration> GetDeviceCalibrations(int deviceId)
        {
            // Sent without Login or a token. The list comes back in whatever order the service
            // returns it.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + CalibrationUrl + "/device/" + deviceId);
            request.Proxy = null;
            request.Method = "GET";
            request.Timeout = requestTimeout;
            request.ContentType = "text/json";

            using var streamReader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream());
            return JsonConvert.DeserializeObject<List<Calibration>>(streamReader.ReadToEnd());
        }

        /// <summary>
        /// Post a new serial number to OiDb
        /// </summary>
        /// <returns>number assigned by the API</returns>
        public int PostSerial(string modelCode)
        {
            // Every write method starts this way, so the first write of the process reads the
            // config file and fetches the token.
            if (!loggedIn)
                Login();

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + SerialUrl + "?");
            request.Proxy = null;
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + id_token);
            request.Timeout = requestTimeout;

            Serial serial = new Serial();
            // Uses local time from DateTime.Now. SerialNo stays 0 so that the service picks the
            // number.
            serial.DateCreated = DateTime.Now;
            serial.Model = modelCode;

            string json = JsonConvert.SerializeObject(serial);
            byte[] byteArray = Encoding.UTF8.GetBytes(json);
            request.ContentLength = byteArray.Length;

            var dataStream = request.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            dataStream.Close();

            using var response = (HttpWebResponse)request.GetResponse();
            var streamReader = new StreamReader(response.GetResponseStream());
            string responseStr = streamReader.ReadToEnd();

            // The new number is read from the echoed object; a reply without SerialNo would give
            // 0.
            Serial assignedSerial = JsonConvert.DeserializeObject<Serial>(responseStr);
            return assignedSerial.SerialNo;
        }

        /// <summary>
        /// Posts a new device to the oiDb with the specified serial number if it does not already exist
        /// </summary>
        /// <param name="serialNo">the serialnumber of the device</param>
        /// <returns></returns>
        private int PostDevice(string serialNo, string modelCode, string hardwareSerial)
        {
            if (!loggedIn)
                Login();

            // The model code must resolve to a known id before anything is posted; -1 becomes an
            // exception here.
            int modelId = GetModelId(modelCode);
            if (modelId == -1)
                throw new Exception("Unknown Model Code");

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + DeviceUrl + "?");
            request.Proxy = null;
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + id_token);
            request.Timeout = requestTimeout;

            // Parameters
            Device device = new Device();
            // Only these four fields carry values. DeviceId stays 0 and HpSerial stays null for
            // the service to fill or leave empty.
            device.SerialNo = serialNo;
            device.DateCreated = DateTime.Now;
            device.ModelId = modelId;
            device.HardwareSerial = hardwareSerial;

            string json = JsonConvert.SerializeObject(device);

            byte[] byteArray = Encoding.UTF8.GetBytes(json);
            request.ContentLength = byteArray.Length;

            var dataStream = request.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            dataStream.Close();

            using var response = (HttpWebResponse)request.GetResponse();
            var streamReader = new StreamReader(response.GetResponseStream());
            string responseStr = streamReader.ReadToEnd();

            // Callers in this class ignore this return value and look the device up again with
            // FindDevice.
            Device assignedDevice = JsonConvert.DeserializeObject<Device>(responseStr);
            return assignedDevice.DeviceId;
        }

        /// <summary>
        /// Posts a calibration result to the OiDB with the specified serial number
        /// </summary>
        /// <param name="serialNo">The serialnumber of the calibrated device</param>
        /// <param name="low">Low calibration frequency</param>
        /// <param name="high">High calibration frequency</param>
        /// <param name="reference">Reference level</param>
        /// <param name="tone">Tone frequency</param>
        /// <returns></returns>
        public int PostCalibration(string serialNo, string hardwareSerial, string modelCode, double low, double high, double reference, double tone, int hpid, int hpmodel, string refDevice, string refSerial, int calType = 0)
        {
            if (!loggedIn)
                Login();

            // Lookup, create, recheck. For example, an unknown serial gives -1, PostDevice creates
            // the record, and the second FindDevice returns its new id. A second -1 means the post
            // did not produce a record that the search can find.
            int deviceId = FindDevice(serialNo);
            if (deviceId == -1)
            {
                PostDevice(serialNo, modelCode, hardwareSerial);
                deviceId = FindDevice(serialNo);
                if (deviceId == -1)
                    throw new Exception("Failed to post new device to OiDb");
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + CalibrationUrl + "?");
            request.Proxy = null;
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + id_token);
            request.Timeout = requestTimeout;

            Calibration calibration = new Calibration();
            calibration.DeviceId = deviceId;
            calibration.LowFreq = low;
            calibration.HighFreq = high;
            calibration.RefLevel = reference;
            calibration.Tone = tone;
            calibration.DateCreated = DateTime.Now;

            // CalType and HpModel are always sent, as 0 when defaulted, while HpId below stays
            // null for 0.
            calibration.CalType =  calType;
            calibration.HpModel = hpmodel;
            calibration.RefDevice = refDevice;
            calibration.RefSerial = refSerial;

            // Zero means no hydrophone, so HpId stays null in the JSON rather than being sent as
            // 0.
            if (hpid != 0)
                calibration.HpId = hpid; // hydrophone id

            string json = JsonConvert.SerializeObject(calibration);

            byte[] byteArray = Encoding.UTF8.GetBytes(json);
            request.ContentLength = byteArray.Length;

            var dataStream = request.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            dataStream.Close();

            using var response = (HttpWebResponse)request.GetResponse();
            var streamReader = new StreamReader(response.GetResponseStream());
            string responseStr = streamReader.ReadToEnd();

            // The reply replaces the local object, and only its service-assigned CalibrationId is
            // returned.
            calibration = JsonConvert.DeserializeObject<Calibration>(responseStr);

            return calibration.CalibrationId;
        }

        /// <summary>
        /// Checks to see if a device exists in the OiDb
        /// </summary>
        /// <param name="serialNo">serial number to check for</param>
        /// <returns>true if the device exists</returns>
        public bool DeviceExists(string serialNo)
        {
            // Follows FindDevice's rules: only an exact serial match counts, and any network or
            // HTTP error throws instead of returning false.
            return (FindDevice(serialNo) != -1);
        }

        /// <summary>
        /// Posts a production test result to the OiDB with the specified serial number
        /// </summary>
        /// <param name="serialNo">The serialnumber of the tested device</param>
        /// <returns></returns>
        public int PostTestResult(string serialNo, string hardwareSerial, string modelCode, string softwareVersion, string jigName, string testName, int testVersion, int testResultCode, List<TestSubResult> subResults)
        {
            if (!loggedIn)
                Login();

            // Same lookup, create and recheck sequence as in PostCalibration.
            int deviceId = FindDevice(serialNo);
            if (deviceId == -1)
            {
                PostDevice(serialNo, modelCode, hardwareSerial);
                deviceId = FindDevice(serialNo);
                if (deviceId == -1)
                    throw new Exception("Failed to post new device to OiDb");
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + ProdtestResultUrl + "?");
            request.Proxy = null;
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + id_token);
            request.Timeout = requestTimeout;

            // TestResultId and the sub result collection stay empty. The parent record has to
            // exist first because each sub result needs its id.
            ProdTestResult prodtestresult = new ProdTestResult();
            prodtestresult.DeviceId = deviceId;
            prodtestresult.TestJig = jigName;
            prodtestresult.TestName = testName;
            prodtestresult.TestResultCode = testResultCode;
            prodtestresult.DateCreated = DateTime.Now;
            prodtestresult.SoftwareVer = softwareVersion;
            prodtestresult.TestVersion = testVersion;

            string json = JsonConvert.SerializeObject(prodtestresult);

            byte[] byteArray = Encoding.UTF8.GetBytes(json);
            request.ContentLength = byteArray.Length;

            var dataStream = request.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            dataStream.Close();

            using var response = (HttpWebResponse)request.GetResponse();
            var streamReader = new StreamReader(response.GetResponseStream());
            string responseStr = streamReader.ReadToEnd();

            // The reply replaces the local object. The TestResultId read from it links every sub
            // result posted below.
            prodtestresult = JsonConvert.DeserializeObject<ProdTestResult>(responseStr);

            // Sub results are posted one at a time after the parent. If one post throws, the
            // parent and the earlier sub results stay stored. An empty list posts only the parent.
            foreach( TestSubResult subResult in subResults )
            {
                PostTestSubResult(prodtestresult.TestResultId, subResult);
            }
            return prodtestresult.TestResultId;
        }

        /// <summary>
        /// Posts a production test subresult to the OiDB to be associated with the test result argument
        /// </summary>
        /// <param name="subresult">The subresult to be posted</param>
        /// <returns></returns>
        public int PostTestSubResult(int testResultId, TestSubResult subresult)
        {
            // Calls Login itself so it also works when called directly with an id returned by
            // PostTestResult.
            if (!loggedIn)
                Login();

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + ProdtestSubResultUrl + "?");
            request.Proxy = null;
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + id_token);
            request.Timeout = requestTimeout;

            ProdTestSubResult prodtestsubresult = new ProdTestSubResult();
            prodtestsubresult.TestResultId = testResultId;
            prodtestsubresult.SubTestName = subresult.name;
            prodtestsubresult.TestVersion = subresult.version;
            prodtestsubresult.LowLimit = subresult.lowLimit;
            prodtestsubresult.HighLimit = subresult.highLimit;
            prodtestsubresult.TestValue = subresult.testValue;
            // Limits and value are always sent as numbers, never null, because TestSubResult holds
            // plain doubles.
            prodtestsubresult.TestResult = subresult.testResult;

            string json = JsonConvert.SerializeObject(prodtestsubresult);

            byte[] byteArray = Encoding.UTF8.GetBytes(json);
            request.ContentLength = byteArray.Length;

            var dataStream = request.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            dataStream.Close();

            using var response = (HttpWebResponse)request.GetResponse();
            var streamReader = new StreamReader(response.GetResponseStream());
            string responseStr = streamReader.ReadToEnd();

            // Only the SubTestResultId assigned by the service is taken from the reply.
            prodtestsubresult = JsonConvert.DeserializeObject<ProdTestSubResult>(responseStr);
            return prodtestsubresult.SubTestResultId;


        }

        /// <summary>
        /// Post new hydrophone to OiDb
        /// </summary>
        /// <returns>SerialNo assigned by the API</returns>
        public int PostHydrophone(int modelCode=0)
        {
            if (!loggedIn)
                Login();

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + HydrophoneUrl + "?");
            request.Proxy = null;
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + id_token);
            request.Timeout = requestTimeout;

            Hydrophone hp = new Hydrophone();
            hp.DateCreated = DateTime.Now;
            // The default of 0 is stored as 0, not null. A hydrophone posted without a model
            // therefore gets model 0, and GetHydrophoneModel later returns 0 rather than -1.
            hp.Model = modelCode;

            string json = JsonConvert.SerializeObject(hp);
            byte[] byteArray = Encoding.UTF8.GetBytes(json);
            request.ContentLength = byteArray.Length;

            var dataStream = request.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            dataStream.Close();

            using var response = (HttpWebResponse)request.GetResponse();
            var streamReader = new StreamReader(response.GetResponseStream());
            string responseStr = streamReader.ReadToEnd();

            Hydrophone assignedHp = JsonConvert.DeserializeObject<Hydrophone>(responseStr);
            // The serial number assigned by the service is also the hydrophone's key in later
            // paths.
            return assignedHp.HpSerialNo;
        }

        /// <summary>
        /// Update hydrohone with model code
        /// </summary>
        /// <param name="hpSerialNo"></param>
        /// <param name="model"></param>
        public int SetHydrophoneModel(string hpSerialNo, int model)
        {
            if (!loggedIn)
                Login();

            // The caller's string goes into the path unescaped. This GET attaches no Authorization
            // header, even though Login was called above.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + HydrophoneUrl + "/" + hpSerialNo);
            request.Proxy = null;
            request.Method = "GET";
            request.Timeout = requestTimeout;
            request.ContentType = "text/json";
            using var streamReader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream());

            // A JSON null reply means no such hydrophone. An error status would already have
            // thrown in GetResponse.
            Hydrophone hp = JsonConvert.DeserializeObject<Hydrophone>(streamReader.ReadToEnd());
            if( hp == null )
            {
                throw new Exception("Hydrophone not found");
            }

            // Only Model changes. The rest of the fetched object goes back unchanged in the PUT
            // body.
            hp.Model = model;

            // The PUT path uses the serial number from the fetched object, not the caller's
            // string.
            HttpWebRequest putRequest = (HttpWebRequest)WebRequest.Create(url + HydrophoneUrl + "/" + hp.HpSerialNo );
            putRequest.Proxy = null;
            putRequest.Method = "PUT";
            putRequest.Timeout = requestTimeout;
            putRequest.ContentType = "text/json";
            
            string json = JsonConvert.SerializeObject(hp);
            byte[] byteArray = Encoding.UTF8.GetBytes(json);
            putRequest.ContentLength = byteArray.Length;

            var dataStream = putRequest.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            dataStream.Close();
            using var putResponse = (HttpWebResponse)putRequest.GetResponse();
            // GetResponse already throws on error statuses, so this check rejects other success
            // codes, such as 200; only 204 counts.
            if( putResponse.StatusCode != HttpStatusCode.NoContent)
            {
                throw new Exception("Failed to assign hydrophone");
            }

            // Returns the serial number as the service reported it, not the caller's string.
            return hp.HpSerialNo;
        }

        /// <summary>
        /// Get the model code from a hyrophone SerialNo
        /// </summary>
        /// <param name="hpSerialNo"></param>
        /// <returns></returns>
        public int GetHydrophoneModel(string hpSerialNo)
        {
            if (!loggedIn)
                Login();

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + HydrophoneUrl + "/" + hpSerialNo);
            request.Proxy = null;
            request.Method = "GET";
            request.Timeout = requestTimeout;
            request.ContentType = "text/json";
            using var streamReader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream());

            Hydrophone hp = JsonConvert.DeserializeObject<Hydrophone>(streamReader.ReadToEnd());
            // -1 covers both a missing hydrophone and one with no model; AssignHpToDevice treats
            // either like any value other than 1.
            if (hp == null)
                return -1;

            if (hp.Model == null)
                return -1;
            return (int)hp.Model;
        }

        /// <summary>
        /// Posts a new calibration to OiDB
        /// </summary>
        /// <returns></returns>
        public int PostHpCalibration(int hpSerialNo, double high, double low, double tone, double refLevel, string RefDevice, string RefSerial)
        {
            if (!loggedIn)
                Login();

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + HpCalibrationUrl + "?");
            request.Proxy = null;
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + id_token);
            request.Timeout = requestTimeout;

            // CalibrationId stays 0 here and is assigned by the service.
            HpCalibration calibration = new HpCalibration();
            // The parameters come high first and then low, the reverse of PostCalibration's order.
            calibration.HpSerialNo = hpSerialNo;
            calibration.HighFreq = high;
            calibration.LowFreq = low;
            calibration.Tone = tone;
            calibration.RefLevel = refLevel;
            calibration.DateCreated = DateTime.Now;
            calibration.RefDevice = RefDevice;
            calibration.RefSerial = RefSerial;

            string json = JsonConvert.SerializeObject(calibration);

            byte[] byteArray = Encoding.UTF8.GetBytes(json);
            request.ContentLength = byteArray.Length;

            var dataStream = request.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            dataStream.Close();

            using var response = (HttpWebResponse)request.GetResponse();
            var streamReader = new StreamReader(response.GetResponseStream());
            string responseStr = streamReader.ReadToEnd();

            // The reply replaces the local object, and only its service-assigned CalibrationId is
            // returned.
            calibration = JsonConvert.DeserializeObject<HpCalibration>(responseStr);

            return calibration.CalibrationId;
        }

        /// <summary>
        /// Get calibrations that have been posted for a specific hydrphone
        /// </summary>
        /// <param name="hpSerialNo">the serial number of the hydrophone of interest</param>
        /// <returns></returns>
        public List<HpCalibration> GetHpCalibrations(int hpSerialNo)
        {
            if (!loggedIn)
                Login();

            // Results come in whatever order the service returns them;
            // GetDeviceHighGainCalibration relies on the last entry.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + HpCalibrationUrl + "/hydrophone/" + hpSerialNo);
            request.Proxy = null;
            request.Method = "GET";
            request.Timeout = requestTimeout;
            request.ContentType = "text/json";

            using var streamReader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream());
            return JsonConvert.DeserializeObject<List<HpCalibration>>(streamReader.ReadToEnd());
        }

        /// <summary>
        /// Assign hydrophone to a device, if the device does not already exists it is created.
        /// </summary>
        /// <param name="serialNo"></param>
        /// <param name="modelCode"></param>
        /// <param name="hardwareSerial"></param>
        /// <param name="hpSerialNo"></param>
        public void AssignHpToDevice(string serialNo, string modelCode, string hardwareSerial, int hpSerialNo)
        {
            // Checks run in this order: the HF model rule, then calibration presence, then device
            // lookup or creation. So a device can be created here even if the assignment is later
            // cancelled at the re-assign prompt.
            if (!loggedIn)
                Login();

            // A case-sensitive substring test: any model code containing "HF" anywhere triggers
            // the hydrophone model check.
            if (modelCode.Contains("HF"))
            {
                // Only a hydrophone model of exactly 1 passes. A value of -1 (unknown hydrophone
                // or no model), 0 or any other value shows the message box and then throws.
                if (GetHydrophoneModel(hpSerialNo.ToString()) != 1)
                {
                    MessageBox.Show("Assignment of a STD hydrophone to HF recorder not allowed", "Error", MessageBoxButtons.OK);
                    throw new Exception("Assignment of a STD hydrophone to HF recorder not allowed");
                }
            }

            // The hydrophone must have at least one calibration on record under this serial number
            // before it can be assigned.
            if (GetHpCalibrations(hpSerialNo).Count == 0)
            {
                MessageBox.Show("Hydrophone has not been calibrated. Assignment of an uncalibrated hydrophone is not allowed", "Error", MessageBoxButtons.OK);
                throw new Exception("Assignment of an uncalibrated hydrophone is not allowed");
            }

            int deviceId = FindDevice(serialNo); // searches for device and returns a device id if it exists

            if (deviceId == -1) // this means device does not exist
            {
                // add the device to oiDB
                PostDevice(serialNo, modelCode, hardwareSerial);
                deviceId = FindDevice(serialNo);  // check result 

                if (deviceId == -1)
                    throw new Exception("Failed to post new device to OiDb");
            }

            // device exists so get it from OiDb, and assign the hp serial number to it 
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + DeviceUrl + "/" + deviceId);
            request.Proxy = null;
            request.Method = "GET";
            request.Timeout = requestTimeout;
            request.ContentType = "text/json";
            using var streamReader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream());
            // A GET by numeric id, which returns a single object rather than the search path's
            // list.
            Device device = JsonConvert.DeserializeObject<Device>(streamReader.ReadToEnd());

            // A null reply skips the assignment and the method returns without error.
            if (device != null)
            {
                if (device.HpSerial != null) // maybe already assigned
                {
                    if (device.HpSerial == hpSerialNo) // it's assigned already
                        return; // no need to continue checking and just return

                    // OK goes on to overwrite the previous assignment. Cancel throws and leaves
                    // the device record unchanged, though a device created above remains.
                    var result = MessageBox.Show("HP aleady assigned. Do you want to re-assign?", "Warning", MessageBoxButtons.OKCancel);
                    if (result == DialogResult.Cancel)
                    {
                        throw new Exception("Hydrophone assignement cancelled");
                    }
                }

                // assign the hp serial number to the attribute of the device object
                device.HpSerial = hpSerialNo;

                // put the new contents into oidb to assign the hp
                HttpWebRequest putRequest = (HttpWebRequest)WebRequest.Create(url + DeviceUrl + "/" + device.DeviceId );
                putRequest.Proxy = null;
                putRequest.Method = "PUT";
                putRequest.Timeout = requestTimeout;
                putRequest.ContentType = "text/json";
                // The whole fetched device goes back with only HpSerial changed, including any
                // related data the service returned with it.
                string json = JsonConvert.SerializeObject(device);
                byte[] byteArray = Encoding.UTF8.GetBytes(json);
                putRequest.ContentLength = byteArray.Length;

                var dataStream = putRequest.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Close();
                using var putResponse = (HttpWebResponse)putRequest.GetResponse();
                // As in SetHydrophoneModel, only 204 counts as success.
                if (putResponse.StatusCode != HttpStatusCode.NoContent)
                {
                    throw new Exception("Failed to assign hydrophone");
                }
            }
        }

        /// <summary>
        /// Get the details of a device from the serial number, if found.
        /// </summary>
        /// <param name="deviceSerial"></param>
        /// <returns></returns>
        public string GetDeviceDetails(string deviceSerial)
        {
            if (!loggedIn)
                Login();

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + DeviceUrl + "/search/" + deviceSerial);
            request.Proxy = null;
            request.Method = "GET";
            request.Timeout = requestTimeout;
            request.ContentType = "text/json";
            using var streamReader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream());
            // Unlike FindDevice, this does not filter for an exact serial match; the number of
            // search hits alone decides the outcome.
            List<Device> devices = JsonConvert.DeserializeObject<List<Device>>(streamReader.ReadToEnd());
            if (devices != null)
            {
                if (devices.Count == 0)
                {
                    return "No device found";
                }
                // Several hits return a message instead of picking one of them.
                if (devices.Count > 1)
                {
                    return "Multiple devices found";
                }
                // The model is given by its id. A null HpSerial prints as empty.
                return "serial:" + devices[0].SerialNo + ", Born:" + devices[0].DateCreated + ", Model:" + devices[0].ModelId 
                        + ", HpId:" + devices[0].HpSerial + ", HardwareId:" + devices[0].HardwareSerial;
            }

            // Reached only when the reply is JSON null; an empty list returns the earlier message.
            return "Device not found";
        }

        /// <summary>
        /// Get the serial number of the hydrophone assigned to a device, 0 if none is assigned.
        /// </summary>
        /// <param name="deviceSerial"></param>
        /// <returns></returns>
        public int GetDeviceHydrophoneSerial(string deviceSerial)
        {
            if (!loggedIn)
                Login();

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + DeviceUrl + "/search/" + deviceSerial);
            request.Proxy = null;
            request.Method = "GET";
            request.Timeout = requestTimeout;
            request.ContentType = "text/json";
            using var streamReader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream());
            List<Device> devices = JsonConvert.DeserializeObject<List<Device>>(streamReader.ReadToEnd());
            if (devices != null)
            {
                if (devices.Count == 0)
                {
                    throw new Exception("No device found");
                }
                if (devices.Count > 1)
                {
                    throw new Exception("Multiple devices found");
                }

                // A device with no hydrophone returns 0 instead of throwing.
                if( devices[0].HpSerial != null )
                    return (int)devices[0].HpSerial;
                else
                    return 0;
            }

            // Reached only on a JSON null reply; empty and multiple results throw their own
            // messages above.
            throw new Exception("Device not found");
        }

        /// <summary>
        /// Looks up device from the OiDb and returns the most recent high gain sensitivity value
        /// </summary>
        /// <param name="deviceSerial">serial number of the deivce as string</param>
        /// <returns>double of the high gain calibration level</returns>
        public double GetDeviceHighGainCalibration(string deviceSerial)
        {
            // grab the device serial number
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + DeviceUrl + "/search/" + deviceSerial);
            // Like FindDevice, this method neither calls Login nor attaches a token to either of
            // its two requests.
            request.Proxy = null;
            request.Method = "GET";
            request.Timeout = requestTimeout;
            request.ContentType = "text/json";
            using var streamReader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream());
            List<Device> devices = JsonConvert.DeserializeObject<List<Device>>(streamReader.ReadToEnd());

            // Null, empty and multiple search results each throw with their own message, the same
            // pattern as GetDeviceHydrophoneSerial.
            if ( devices == null )
            {
                throw new Exception("Device not found");
            }
            if ( devices.Count == 0 )
            {
                throw new Exception("No device found");
            }
            if ( devices.Count > 1 )
            {
                throw new Exception("Multiple devices found");
            }
            // The value belongs to the hydrophone assigned to the device, so a device without one
            // cannot report it.
            if ( devices[0].HpSerial == null )
                throw new Exception("No Hp assigned");

            int hpserial = (int)devices[0].HpSerial;
            // Same request as GetHpCalibrations, but without that method's Login call.
            HttpWebRequest calRequest = (HttpWebRequest)WebRequest.Create(url + HpCalibrationUrl + "/hydrophone/" + hpserial);
            calRequest.Proxy = null;
            calRequest.Method = "GET";
            calRequest.Timeout = requestTimeout;
            calRequest.ContentType = "text/json";

            using var calReader = new StreamReader(((HttpWebResponse)calRequest.GetResponse()).GetResponseStream());
            List<HpCalibration> hpcalibrations = JsonConvert.DeserializeObject<List<HpCalibration>>(calReader.ReadToEnd());

            // A null or empty calibration list also throws, reusing the device lookup messages.
            if (hpcalibrations == null)
            {
                throw new Exception("Device not found");
            }
            if (hpcalibrations.Count == 0)
            {
                throw new Exception("No device found");
            }

            // Takes the last entry in the service's order and reads its HighFreq. For entries with
            // HighFreq 10.0 and then 12.0, the result is 12.0. It is the most recent only if the
            // service lists calibrations in creation order.
            return hpcalibrations[hpcalibrations.Count - 1].HighFreq;
        }
    }
}
