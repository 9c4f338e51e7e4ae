using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using BubbleApiLib;
using SudarHost;
using Xunit;

namespace Tests
{
    // The start, the label printing and the unhandled-error box, on the test display (run-tests gives one), with
    // the recorder, Bubble and printer stand-ins (stubs/start).
    [Collection("Recorder stand-in")]
    public class MainFormTests
    {
        static readonly string Spool = Environment.GetEnvironmentVariable("ZEBRA_SPOOL");

        static MainFormTests()
        {
            // As Program.Main does before any form is made. Each Init subscribes again, so it runs once a run.
            UnhandledExceptionHandler.UnhandledExceptionHandler.Init("SudarHost");
        }

        /// <summary>
        /// Runs action on this thread while a WinForms timer answers each box it opens with No (which also ends
        /// a print retry loop); gives the boxes' captions.
        /// </summary>
        static List<string> Boxes(Action action)
        {
            List<string> captions = new List<string>();
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    {
                        captions.Add(box.Text);
                        box.DialogResult = DialogResult.No;
                    }
                };
                timer.Start();
                action();
            }
            return captions;
        }

        /// <summary>The print jobs that reach the spool from action, oldest first: the stubs' loop moves each one there.</summary>
        static List<string> Jobs(Action action)
        {
            HashSet<string> before = new HashSet<string>(Directory.GetFiles(Spool));
            Assert.Empty(Boxes(action));
            Thread.Sleep(600);
            List<string> jobs = Directory.GetFiles(Spool).Where(f => !before.Contains(f)).OrderBy(f => f).ToList();
            Assert.All(jobs, f => Assert.EndsWith("-" + Environment.GetEnvironmentVariable("ZEBRA_PRINTER_NAME"), f));
            return jobs.Select(File.ReadAllText).ToList();
        }

        /// <summary>The one serial a label's QR codes carry after the given type code.</summary>
        static string Serial(string job, string type)
        {
            return Regex.Matches(job, "QA," + type + @"(\d+)").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().Single();
        }

        [Fact]
        public void StartListsTheRecorderAndConnectShowsItsSerial()
        {
            Sudar probe = new Sudar();
            probe.Open(SudarUsbIO.GetDeviceList()[0]);
            string serial = probe.SerialNumber;
            probe.Close();

            using (MainForm form = new MainForm())
            {
                form.Show();
                Label status = form.Controls.OfType<Label>().Single(l => l.BorderStyle == BorderStyle.Fixed3D);
                for (DateTime until = DateTime.Now.AddSeconds(10); status.Text != "1 recorder(s) found" && DateTime.Now < until; Thread.Sleep(20))
                    Application.DoEvents();
                Assert.Equal("1 recorder(s) found", status.Text);

                Assert.Empty(Boxes(form.Controls.OfType<Button>().Single(b => b.Text == "Connect").PerformClick));
                Assert.Equal("Connected", status.Text);
                Assert.Contains(form.Controls.OfType<Label>(), l => l.Text.Contains(" serial " + serial + " "));
                form.Close();
            }
        }

        [Fact]
        public void LabelsCarrySerialsTheBubbleApiIssuedJustNowAndABadSerialPrintsNothing()
        {
            ProdTestTests.LogIn();
            DateTime start = DateTime.Now.AddSeconds(-1);

            List<string> hp = Jobs(() => Util.CreateNewHpLabels(2)).Select(j => Serial(j, "HP")).ToList();
            Assert.Equal(2, hp.Distinct().Count());
            foreach (string serial in hp)
                Assert.InRange((DateTime)bubbleApi.Instance.SearchThing("Hydrophone", bubbleApi.SearchType.equals, "Serial", serial).Single()["Manufactured"], start, DateTime.Now);

            string chp = Serial(Jobs(() => Util.CreateNewCabledHpLabel("HP2", 1, false)).Single(), "CHP");
            Assert.Equal("HP2", bubbleApi.Instance.SearchThing("Device", bubbleApi.SearchType.equals, "Serial", chp).Single()["Model"].ToString());

            Assert.Empty(Jobs(() => Assert.Equal("Bad serial number format",
                Assert.Throws<Exception>(() => ZebraPrint.PrintProductLabel("ST600", "123456")).Message)));
        }

        [Fact]
        public void AnExceptionOnTheUiThreadShowsTheUnhandledErrorBox()
        {
            Assert.Equal(new[] { "Warning - Unhandled Error" }, Boxes(() => Application.OnThreadException(new InvalidOperationException("broken"))));
        }
    }
}
