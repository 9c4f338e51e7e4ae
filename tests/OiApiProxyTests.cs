/*
 * Exercises OiApiProxy against a running records API and sign-in service. Each test gets a fresh
 * random serial, so devices created in earlier runs never match. Each test also switches the
 * current directory to an empty temporary one, because the proxy looks for oiDb.txt there; Dispose
 * restores the old directory. Most tests use the shared singleton without a config. WithConfig
 * writes oiDb.txt and builds a separate proxy through the non-public constructor to test signed-in
 * calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using TalnoZo.ApiProxy2;
using Xunit;

// Needs the stand-ins running (stubs/start): the records API and the sign-in service.
[Collection("stand-ins")]
public class OiApiProxyTests : IDisposable
{
    readonly string oldDir = Environment.CurrentDirectory;
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "oidb-" + Guid.NewGuid())).FullName;
    readonly OiApiProxy api = OiApiProxy.Instance;   // used without oiDb.txt: default url, no sign-in
    /// <summary>
    /// "T" plus eight hex digits gives a serial that no earlier run has used, so lookups start from
    /// "not found".
    /// </summary>
    readonly string serial = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);

    public OiApiProxyTests()
    {
        Environment.CurrentDirectory = dir;
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = oldDir;
    }

    // A proxy of its own that reads oiDb.txt, leaving the shared instance as it is.
    OiApiProxy WithConfig(string password, string url)
    {
        // The lines hold a fixed account, the given password, the given base url and "client", in
        // that order.
        File.WriteAllText(Path.Combine(dir, "oiDb.txt"), "jig@recorder-maker.example\n" + password + "\n" + url + "\nclient\n");
        // The true argument lets Activator call the non-public constructor, so this proxy reads
        // the file just written.
        return (OiApiProxy)Activator.CreateInstance(typeof(OiApiProxy), true);
    }

    [Fact]
    public void PostCalibration_CreatesDeviceFirst_CalibrationFoundOnDevice()
    {
        // The fresh directory has no oiDb.txt, so the proxy reports that it is not configured.
        Assert.False(OiApiProxy.IsConfigured);
        // FindDevice returns -1 for an unknown serial.
        Assert.Equal(-1, api.FindDevice(serial));
        Assert.False(api.DeviceExists(serial));
        // Posting a calibration for an unknown serial creates the device first, so FindDevice
        // succeeds afterwards.
        int calId = api.PostCalibration(serial, "HW1", "ST600STD", -177.5, -165.25, 94, 120, 0, 0, "GRAS 42AA", "306133");

        int deviceId = api.FindDevice(serial);
        Assert.True(api.DeviceExists(serial));
        var cal = api.GetDeviceCalibrations(deviceId).Single();
        // Of the two levels passed, the first comes back as LowFreq (-177.5) and the second as
        // HighFreq (-165.25). HpId stays null because no hydrophone is assigned.
        Assert.Equal(new object[] { calId, -165.25, -177.5, null }, new object[] { cal.CalibrationId, cal.HighFreq, cal.LowFreq, cal.HpId });
        Assert.StartsWith("serial:" + serial + ", Born:", api.GetDeviceDetails(serial));
        // A device without a hydrophone reports 0 here, but asking for its high-gain calibration
        // throws.
        Assert.Equal(0, api.GetDeviceHydrophoneSerial(serial));
        Assert.Equal("No Hp assigned", Assert.Throws<Exception>(() => api.GetDeviceHighGainCalibration(serial)).Message);
        // An unknown model code is refused with this message before anything is created.
        Assert.Equal("Unknown Model Code", Assert.Throws<Exception>(() => api.PostCalibration(serial + "x", "", "NOPE", 0, 0, 0, 0, 0, 0, "", "")).Message);
    }

    [Fact]
    public void NewHydrophone_CalibratedAndAssigned_FoundOnDevice()
    {
        int hp = api.PostHydrophone();
        // Hydrophone ids come out consecutively, so the second post returns hp + 1.
        Assert.Equal(hp + 1, api.PostHydrophone(1));
        Assert.Equal(0, api.GetHydrophoneModel(hp.ToString()));
        // SetHydrophoneModel returns the hydrophone id.
        Assert.Equal(hp, api.SetHydrophoneModel(hp.ToString(), 1));
        Assert.Equal(1, api.GetHydrophoneModel(hp.ToString()));
        int first = api.PostHpCalibration(hp, -166, -178, 120, 94, "GRAS 42AA", "306133");
        int last = api.PostHpCalibration(hp, -165.5, -177, 120, 94, "GRAS 42AA", "306133");
        // Calibrations are listed in the order they were posted.
        Assert.Equal(new[] { first, last }, api.GetHpCalibrations(hp).Select(c => c.CalibrationId));

        api.AssignHpToDevice(serial, "ST600HF", "HW2", hp);   // creates the device
        // Assigning the same hydrophone a second time must not fail.
        api.AssignHpToDevice(serial, "ST600HF", "HW2", hp);   // already assigned: returns without asking
        Assert.Equal(hp, api.GetDeviceHydrophoneSerial(serial));
        // The device's high-gain value is the latest calibration's first level, -165.5, not the
        // earlier -166.
        Assert.Equal(-165.5, api.GetDeviceHighGainCalibration(serial));
        Assert.EndsWith(", HpId:" + hp + ", HardwareId:HW2", api.GetDeviceDetails(serial));
    }

    [Fact]
    public void PostTestResult_CreatesDeviceAndPostsSubResults()
    {
        var subs = new[] { new OiApiProxy.TestSubResult("Battery", 1, 3.5, 4.2, 3.9), new OiApiProxy.TestSubResult("Gain", 1, 1, 2, 5, 0) }.ToList();
        int id = api.PostTestResult(serial, "HW3", "ST600STD", "1.0", "jig1", "sequence.txt", 2, 0, subs);
        Assert.True(id > 0);
        Assert.True(api.DeviceExists(serial));
        int sub = api.PostTestSubResult(id, new OiApiProxy.TestSubResult("Extra", 1, 0, 1, 0.5));
        int next = api.PostTestSubResult(id, new OiApiProxy.TestSubResult("Extra", 1, 0, 1, 0.5));
        // Sub-result ids are consecutive, so two identical posts get ids n and n + 1.
        Assert.Equal(sub + 1, next);
    }

    [Fact]
    public void UnknownSerials_ReportedAsTheCallersExpect()
    {
        // For an unknown serial, GetDeviceDetails returns "No device found" as text, while the
        // other device calls throw it.
        Assert.Equal("No device found", api.GetDeviceDetails(serial));
        Assert.Equal("No device found", Assert.Throws<Exception>(() => api.GetDeviceHydrophoneSerial(serial)).Message);
        Assert.Equal("No device found", Assert.Throws<Exception>(() => api.GetDeviceHighGainCalibration(serial)).Message);
        // An unknown hydrophone gives -1 from the getter, an exception from the setter and an
        // empty calibration list.
        Assert.Equal(-1, api.GetHydrophoneModel("999999"));
        Assert.Equal("Hydrophone not found", Assert.Throws<Exception>(() => api.SetHydrophoneModel("999999", 1)).Message);
        Assert.Empty(api.GetHpCalibrations(999999));
    }

    [Fact]
    public void WithOiDbTxt_SignsInAndUsesItsUrl()
    {
        var proxy = WithConfig("jig-password", "http://localhost");
        Assert.True(OiApiProxy.IsConfigured);
        int s = proxy.PostSerial("ST600STD");
        Assert.Equal(s + 1, proxy.PostSerial("ST600HF"));
        // Signed-in serial requests return consecutive numbers that must lie in 1001 to 99999.
        Assert.True(s > 1000 && s <= 99999);

        // A wrong password gets a 401 response, raised as a WebException that carries the
        // response.
        var refused = Assert.Throws<WebException>(() => WithConfig("wrong", "http://localhost").PostSerial("ST600STD"));
        Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)refused.Response).StatusCode);
        // A base url with an extra path gets a 404 response, which shows that the configured url
        // is the one used.
        var elsewhere = Assert.Throws<WebException>(() => WithConfig("jig-password", "http://localhost/elsewhere").PostSerial("ST600STD"));
        Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)elsewhere.Response).StatusCode);
    }
}
