using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BubbleApiLib;
using Newtonsoft.Json.Linq;
using SudarHost;
using Xunit;

// bubbleApi.Instance is one per process: BubbleApiTests swap it for a logged-out one for a moment, and
// these tests post through it, so test classes take turns rather than run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Production test sequences on the recorder stand-in, posting to the Bubble stand-in (stubs/start).
    [Collection("Recorder stand-in")]
    public class ProdTestTests : IDisposable
    {
        readonly List<string> files = new List<string>();
        readonly Sudar sudar;
        readonly List<string> messages = new List<string>();

        public ProdTestTests()
        {
            LogIn();
            // A recorder with an erased card of the nominal size.
            Environment.SetEnvironmentVariable("SUDAR_FLASH_IMAGE", null);
            Environment.SetEnvironmentVariable("SUDAR_CARD_PAGES", null);
            sudar = new Sudar();
            sudar.Open(SudarUsbIO.GetDeviceList()[0]);
        }

        internal static void LogIn()
        {
            // bubbleApi logs in from bubble.dat in the current folder: the stand-in's account.
            if (!bubbleApi.Instance.LoggedIn)
            {
                string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "prodtest-bubble")).FullName;
                File.WriteAllText(Path.Combine(dir, "bubble.dat"), "jig@recorder-maker.example\njig-password\n");
                string oldDir = Environment.CurrentDirectory;
                Environment.CurrentDirectory = dir;
                try { bubbleApi.Instance.Login(); }
                finally { Environment.CurrentDirectory = oldDir; }
            }
        }

        public void Dispose()
        {
            files.ForEach(File.Delete);
        }

        List<bubbleApi.TestSubResult> Run(string name, params string[] lines)
        {
            string file = Path.Combine(Path.GetTempPath(), name + ".txt");
            File.WriteAllLines(file, lines);
            files.Add(file);
            return new ProdTestSequence(file).Run(sudar, messages.Add, (s, p) => false);
        }

        static JToken[] Posted(string table, string field, string value)
        {
            return bubbleApi.Instance.SearchThing(table, bubbleApi.SearchType.equals, field, value).ToArray();
        }

        [Fact]
        public void SequencePostsOneTestResultWithTheStepsFigures()
        {
            string name = "Quick" + Guid.NewGuid().ToString("N");
            var results = Run(name,
                "SerialNoTest,Serial,0," + sudar.SerialNumber + ",",   // the high limit is inclusive
                "TemperatureSensorTest,Temperature,10,40,",
                "BatteryVoltageTest,Battery,4,4.3,",
                "CalLevelTest,Cal level high gain,-14,-8,1",
                "DcOffsetTest,DC offset,-0.05,0.05,0");

            Assert.Equal(new[] { "Serial", "Temperature", "Battery", "Cal level high gain", "DC offset" }, results.Select(r => r.name));
            Assert.Equal(double.Parse(sudar.SerialNumber), results[0].testValue);
            Assert.InRange(results[1].testValue, 21.2, 21.8);   // the stand-in's 21.5 degrees
            Assert.InRange(results[2].testValue, 3.6, 3.7);     // the stand-in's 3.65 V, below the limits
            Assert.InRange(results[3].testValue, -11.5, -10.5); // 0.1 FS sine (-23 dB) 12 dB up
            Assert.Equal(new[] { true, true, false, true, true }, results.Select(r => r.testResult));
            Assert.Contains("Battery: " + results[2].testValue + " [4 .. 4.3] FAILED", messages);

            JToken[] posted = Posted("TestResult", "Name", name);
            Assert.Single(posted);
            Assert.Equal(sudar.SerialNumber, (string)posted[0]["DeviceSerial"]);
            Assert.Equal(Environment.MachineName, (string)posted[0]["TestJig"]);
            Assert.Equal("no", (string)posted[0]["Passed"]);
            JToken[] subs = Posted("SubTestResult", "TestResultId", (string)posted[0]["_id"]);
            Assert.Equal(results.Select(r => r.name + r.testValue + r.lowLimit + r.highLimit + (r.testResult ? "yes" : "no")),
                subs.Select(s => (string)s["Name"] + (double)s["Result"] + (double)s["LowLimit"] + (double)s["HighLimit"] + (string)s["TestPassed"]));
        }

        [Fact]
        public void AThrowingStepStopsTheRunAndNothingIsPosted()
        {
            foreach (string bad in new[] { "SetChannelTest,Channel,0,1,left", "NoSuchTest,Channel,0,1," })
            {
                string name = "Stop" + Guid.NewGuid().ToString("N");
                Exception e = Assert.Throws<Exception>(() => Run(name, "SerialNoTest,Serial,0,99999,", bad, "AccelTest,Accel,0,1,"));
                Assert.StartsWith("Channel (" + bad.Split(',')[0] + ") failed: ", e.Message);
                Assert.Single(messages.Where(m => m.StartsWith("Serial:")));
                Assert.DoesNotContain(messages, m => m.StartsWith("Accel"));
                Assert.Empty(Posted("TestResult", "Name", name));
                messages.Clear();
            }
        }

        [Fact]
        public void BandPassSearchStopsAtTheFirstToneThreeDbDown()
        {
            double freq = Run("BandPass" + Guid.NewGuid().ToString("N"), "BandPassTest,Band pass,0,1000000,0")[0].testValue;
            // The step leaves the cal signal on. Its 4096-sample levels scatter by about 0.1 dB (a
            // part period of the 1 kHz tone); these are taken over whole periods of it.
            Func<uint, double> drop = f =>
            {
                Assert.True(sudar.AudioSetCalFrequency(1000) && sudar.AudioSample(576 * 71));
                double reference = sigProc.rms(sudar.AudioBuf);
                Assert.True(sudar.AudioSetCalFrequency(f) && sudar.AudioSample(576 * 71));
                return 20 * Math.Log10(reference / sigProc.rms(sudar.AudioBuf));
            };
            Assert.Equal(1000, freq % 4000);
            Assert.InRange(drop((uint)freq), 2.85, 20);
            Assert.InRange(drop((uint)freq - 4000), 0, 3.15);
            Assert.InRange(freq, 100000, 125000);   // the stand-in's first-order low-pass corner
        }

        [Fact]
        public void LevelDcOffsetAndPeakFiguresFromKnownSamples()
        {
            const double fs = 144000;    // 576 kHz over the calibration steps' divider of 4
            Func<double, double, float[]> tone = (a, dc) =>
                Enumerable.Range(0, 576 * 71).Select(i => (float)(dc + a * Math.Sin(2 * Math.PI * 250 * i / fs))).ToArray();
            var probe = new Probe();
            Assert.Equal(-3.01, probe.DbRms(tone(1, 0)), 2);
            Assert.Equal(-23.01, probe.DbRms(tone(0.1, 0)), 2);
            Assert.Equal(0.25, probe.DcOffset(tone(0.1, 0.25)), 3);

            // The peak near 250 Hz, found as CalST600HP finds it: a gain 12 dB up reads 12 dB up.
            Func<float[], double[]> peak = buf =>
            {
                float[] fft = sigProc.fft(4096, buf, false);
                double x, y;
                sigProc.findPeak(sigProc.interpolate(fft, fft.Length / 2, 10), (float)(250.0 / (fs / 2)), out x, out y);
                return new[] { x * fs / 2, y };
            };
            double[] low = peak(tone(0.05, 0)), high = peak(tone(0.05 * 3.981, 0));
            Assert.InRange(low[0], 245, 255);
            // Hamming-windowed, power-normalised spectrum: a sine of amplitude A peaks at 20 log10(A) - 4.4 dB.
            Assert.InRange(low[1], 20 * Math.Log10(0.05) - 5, 20 * Math.Log10(0.05) - 3.5);
            Assert.InRange(high[1] - low[1], 11.8, 12.2);

            // Noise reads the same through either window: each is normalised by its own power.
            Random rnd = new Random(1);
            float[] noise = Enumerable.Range(0, 4096 * 20).Select(i => (float)(rnd.NextDouble() - 0.5)).ToArray();
            Func<bool, double> level = blackman => sigProc.fft(4096, noise, blackman).Skip(1).Take(2047).Average();
            Assert.InRange(level(true) - level(false), -0.2, 0.2);
        }

        class Probe : ProdTest
        {
            public override bubbleApi.TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
            {
                throw new NotImplementedException();
            }

            public double DbRms(float[] buf) { return CalcDbRms(buf); }
            public double DcOffset(float[] buf) { return CalcDcOffset(buf); }
        }
    }
}
