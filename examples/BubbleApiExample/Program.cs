/*
 * A command-line driver for bubbleApi. Main shows the usage when no call is named. Otherwise Call
 * maps the first argument to one library call and parses the remaining arguments into its
 * parameters. Main prints what comes back and turns any exception into an error line.
 */
using BubbleApiLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BubbleApiExample
{
    /// <summary>
    /// Makes one call of bubbleApi on the values given on the command line and prints what comes back.
    /// Run it from a folder holding bubble.dat (user name on the first line, password on the second).
    /// </summary>
    class Program
    {
        const string usage = @"usage: BubbleApiExample <call> [values]
  loggedin                           wf <request>        wftyped <request>
  get <table> <id>                   search <table> <equals|contains|greater|less> <field> <value>
  last <table>                       patch <table> <id> <json>        post <table> <json>
  assign <hpSerial> <deviceSerial>   calhigh <deviceSerial>           devicecal <deviceSerial>
  postcal <hpSerial> <high> <low> <tone> <refLevel> <refDevice> <refSerial> [type]
  hpmodel <hpSerial> <model>         hp <serial> <model>              newhp <model>
  newserial                          newdevice <model> <hardwareSerial>
  testresult <serial> <jig> <name> <yes|no> [name:low:high:value[:yes|no] ...]";

        /// <summary>
        /// Exit codes are 2 for no arguments and 1 when the call throws. Every other case gives 0,
        /// including an unknown call that prints the usage.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine(usage);
                return 2;
            }
            try
            {
                Console.WriteLine(Call(bubbleApi.Instance, args));
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Too few values make a[n] throw IndexOutOfRangeException, and a bad number makes Parse
        /// throw FormatException. Main reports both as errors.
        /// </summary>
        static object Call(bubbleApi api, string[] a)
        {
            switch (a[0])
            {
                case "loggedin": return api.LoggedIn;
                case "wf": return api.GetWorkflowObject(a[1]);
                case "wftyped": return api.GetWorkflowObject<object>(a[1]);
                case "get": return api.GetThing(a[1], a[2]);
                // Enum.Parse needs a SearchType member name spelled exactly, for example equals,
                // and throws ArgumentException otherwise.
                case "search": return api.SearchThing(a[1], (bubbleApi.SearchType)Enum.Parse(typeof(bubbleApi.SearchType), a[2]), a[3], a[4]);
                case "last": return api.GetLastThing(a[1]);
                case "patch": api.PatchThing(a[1], a[2], a[3]); return "patched";
                case "post": return api.PostThing(a[1], a[2]);
                case "assign": api.AssignHpToDevice(a[1], a[2]); return "assigned";
                case "calhigh": return api.GetHpCalHigh(a[1]);
                case "devicecal": return api.GetDeviceHighGainCalibration(a[1]);
                case "postcal":
                    // The optional ninth argument is the type, and 0 is passed when it is left
                    // out. The numbers are parsed with the current culture's decimal separator.
                    return api.PostHpCalibration(a[1], double.Parse(a[2]), double.Parse(a[3]), double.Parse(a[4]), double.Parse(a[5]),
                                                 a[6], a[7], a.Length > 8 ? int.Parse(a[8]) : 0);
                case "hpmodel": api.SetHydrophoneModel(a[1], a[2]); return "model set";
                case "hp": return api.CreateHydrophone(a[1], a[2]);
                case "newhp": return api.CreateNewHydrophone(a[1]);
                case "newserial": return api.CreateNewDeviceSerial();
                case "newdevice": return api.CreateNewDevice(a[1], a[2]);
                case "testresult":
                    // Each value after the fifth argument is one sub-result split on colons.
                    // Gain:1:2:5:yes has five parts and passes true, while Battery:3.5:4.2:3.9 has
                    // four and uses the constructor without a flag. Any fifth part other than yes
                    // gives false.
                    var subs = a.Skip(5).Select(s => s.Split(':')).Select(p => p.Length > 4
                        ? new bubbleApi.TestSubResult(p[0], double.Parse(p[1]), double.Parse(p[2]), double.Parse(p[3]), p[4] == "yes")
                        : new bubbleApi.TestSubResult(p[0], double.Parse(p[1]), double.Parse(p[2]), double.Parse(p[3]))).ToList();
                    return api.PostNewTestResult(a[1], a[2], a[3], a[4] == "yes", subs);
            }
            // An unknown call name returns the usage text, which Main prints with exit code 0.
            return usage;
        }
    }
}
