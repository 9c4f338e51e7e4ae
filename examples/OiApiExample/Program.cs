/*
 * A command-line driver for OiApiProxy. Main shows the usage when no call is named. Otherwise Call
 * maps the first argument to one proxy call, and Sub builds sub-results from colon-separated text.
 * Main prints what comes back and turns any exception into an error line with exit code 1.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using TalnoZo.ApiProxy2;

namespace OiApiExample
{
    /// <summary>
    /// Makes one call of OiApiProxy on the values given on the command line and prints what comes back.
    /// Run it from a folder holding oiDb.txt (user, password, url, client id, a line each) to sign in
    /// and use that url, or from one without it for the default url and no sign-in.
    /// </summary>
    class Program
    {
        const string usage = @"usage: OiApiExample <call> [values]
  configured                find <serial>               exists <serial>         cals <deviceId>
  serial <modelCode>        details <serial>            devhp <serial>          devcal <serial>
  cal <serial> <hardwareSerial> <modelCode> <low> <high> <ref> <tone> <hpId> <hpModel> <refDevice> <refSerial> [calType]
  test <serial> <hardwareSerial> <modelCode> <softwareVer> <jig> <name> <version> <resultCode> [name:version:low:high:value[:result] ...]
  sub <testResultId> <name:version:low:high:value[:result]>
  hp [model]                hpmodel <hpSerial> <model>  gethpmodel <hpSerial>
  hpcal <hpSerial> <high> <low> <tone> <refLevel> <refDevice> <refSerial>     hpcals <hpSerial>
  assign <serial> <modelCode> <hardwareSerial> <hpSerial>";

        /// <summary>
        /// Runs the main thread in a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine(usage);
                return 2;
            }
            try
            {
                Console.WriteLine(Call(OiApiProxy.Instance, args));
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Parses name:version:low:high:value with an optional sixth result part. Gain:2:1:2:1.5
        /// uses the constructor without a result, and Gain:2:1:2:1.5:0 passes result 0. Missing
        /// parts throw IndexOutOfRangeException, and non-numbers throw FormatException.
        /// </summary>
        static OiApiProxy.TestSubResult Sub(string s)
        {
            var p = s.Split(':');
            return p.Length > 5
                ? new OiApiProxy.TestSubResult(p[0], int.Parse(p[1]), double.Parse(p[2]), double.Parse(p[3]), double.Parse(p[4]), int.Parse(p[5]))
                : new OiApiProxy.TestSubResult(p[0], int.Parse(p[1]), double.Parse(p[2]), double.Parse(p[3]), double.Parse(p[4]));
        }

        static object Call(OiApiProxy api, string[] a)
        {
            switch (a[0])
            {
                // IsConfigured is read from the type, not from the instance.
                case "configured": return OiApiProxy.IsConfigured;
                case "find": return api.FindDevice(a[1]);
                case "exists": return api.DeviceExists(a[1]);
                // Calibration lists are serialized to JSON so that the rows themselves are
                // printed.
                case "cals": return JsonConvert.SerializeObject(api.GetDeviceCalibrations(int.Parse(a[1])));
                case "serial": return api.PostSerial(a[1]);
                case "details": return api.GetDeviceDetails(a[1]);
                case "devhp": return api.GetDeviceHydrophoneSerial(a[1]);
                case "devcal": return api.GetDeviceHighGainCalibration(a[1]);
                case "cal":
                    // hpId and hpModel are parsed as integers. calType is optional and 0 when left
                    // out.
                    return api.PostCalibration(a[1], a[2], a[3], double.Parse(a[4]), double.Parse(a[5]), double.Parse(a[6]), double.Parse(a[7]),
                                               int.Parse(a[8]), int.Parse(a[9]), a[10], a[11], a.Length > 12 ? int.Parse(a[12]) : 0);
                case "test":
                    // version and resultCode are integers, and every value after resultCode
                    // becomes one sub-result through Sub.
                    return api.PostTestResult(a[1], a[2], a[3], a[4], a[5], a[6], int.Parse(a[7]), int.Parse(a[8]), a.Skip(9).Select(Sub).ToList());
                case "sub": return api.PostTestSubResult(int.Parse(a[1]), Sub(a[2]));
                // Without a model value, 0 is passed.
                case "hp": return api.PostHydrophone(a.Length > 1 ? int.Parse(a[1]) : 0);
                case "hpmodel": return api.SetHydrophoneModel(a[1], int.Parse(a[2]));
                case "gethpmodel": return api.GetHydrophoneModel(a[1]);
                case "hpcal":
                    return api.PostHpCalibration(int.Parse(a[1]), double.Parse(a[2]), double.Parse(a[3]), double.Parse(a[4]), double.Parse(a[5]), a[6], a[7]);
                case "hpcals": return JsonConvert.SerializeObject(api.GetHpCalibrations(int.Parse(a[1])));
                // The hydrophone serial comes last and is parsed as an integer, while the other
                // three values stay strings.
                case "assign": api.AssignHpToDevice(a[1], a[2], a[3], int.Parse(a[4])); return "assigned";
            }
            // An unknown call name returns the usage text, which is printed with exit code 0.
            return usage;
        }
    }
}
