/*
 * Runs the --report command against the shared local server, with a radio file, a fixed Wi-Fi name
 * and a saved state. It then checks what the server printed, what the command left in the data
 * folder and the last log line. The constructor sets OU_BLE_RADIO, OU_WIFI and OU_API and deletes
 * any token, and Dispose undoes each of these. Received polls Vendor.Printed, which the server
 * process fills from its standard output, so checks on a sent report wait for the server rather
 * than trust the exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using EldeLio.Setup;
using Xunit;

public class ReportTests : IDisposable
{
    /// <summary>
    /// Temporary file that holds the single radio line each run scans.
    /// </summary>
    readonly string radio = Path.GetTempFileName();

    public ReportTests()
    {
        // One advertisement line; the first test expects it to be reported as a tracker only after
        // it appears to have followed the PC.
        File.WriteAllText(radio, "C1:22:33:44:55:66 004C:12190010AABB - -\n");
        Environment.SetEnvironmentVariable("OU_BLE_RADIO", radio);
        Environment.SetEnvironmentVariable("OU_WIFI", "Home Net");
        Environment.SetEnvironmentVariable("OU_API", Vendor.Url);
        // Starts with no token, so a token left by another test cannot make --report send.
        Posture.DeleteToken();
        new State { Brand = "Family Safe VPN", Connection = "Family Safe VPN" }.Save();
    }

    public void Dispose()
    {
        Posture.DeleteToken();
        State.Delete();
        foreach (string name in new[] { "OU_BLE_RADIO", "OU_WIFI", "OU_API" }) Environment.SetEnvironmentVariable(name, null);
        File.Delete(radio);
    }

    /// <summary>
    /// Path of a file the program keeps in Machine.DataFolder.
    /// </summary>
    static string Data(string name) { return Path.Combine(Machine.DataFolder, name); }

    /// <summary>The token as Posture.SaveToken keeps it, less the folder lock that Mono cannot apply.</summary>
    static void SaveToken(string token) { File.WriteAllBytes(Data("report.key"), ProtectedData.Protect(Encoding.ASCII.GetBytes(token), null, DataProtectionScope.LocalMachine)); }

    /// <summary>
    /// Only the final line is checked, the one written by the latest run.
    /// </summary>
    static string LastLog() { return File.ReadAllLines(Data("report.log")).Last(); }

    /// <summary>The report the server stand-in printed as the given device's report number count.</summary>
    static string Received(object device, int count)
    {
        // Tries up to 50 times, 100 ms apart, which is about five seconds. It returns only when
        // exactly count reports from this device have been printed, so an earlier report is not
        // taken for the new one.
        for (int waited = 0; waited < 50; waited++, Thread.Sleep(100))
            lock (Vendor.Printed)
            {
                // Null entries, which the output stream can deliver, are skipped.
                var reports = Vendor.Printed.Where(line => line != null && line.StartsWith("report from " + device + ": ")).ToList();
                if (reports.Count == count) return reports.Last();
            }
        throw new TimeoutException("the server stand-in did not print report " + count);
    }

    [Fact]
    public void TheReportIsSentAndATrackerReportedOnceADayOnceItMeetsTheRule()
    {
        var setup = StoreProtocol.Post("api/v1/setup", new Dictionary<string, object> { { "code", Vendor.SetupCode() }, { "device_name", "reporting PC" } });
        // Saves the report token from setup where --report reads it.
        SaveToken((string)setup["report_token"]);
        Assert.Equal(0, StartTests.Run("--report"));
        string report = Received(setup["device_id"], 1);
        foreach (string section in new[] { "{\"v\":1,", "\"os\":", "\"defender\":", "\"firewall\":", "\"disk\":", "\"exposure\":", "\"dns\":", "\"vpn\":", "\"events\":" })
            Assert.Contains(section, report);
        // On the first run the tracker has been heard only once, so it is not reported.
        Assert.DoesNotContain("tracker_nearby", report);
        Assert.Matches("\"wifi\":{\"net:[0-9a-f]{16}\":\\[\"ap:", File.ReadAllText(Data("posture-state.json"))); // the network and its access point
        // A sent report leaves no posture-state.next file behind.
        Assert.False(File.Exists(Data("posture-state.next")));
        Assert.Matches("  sent, [0-9]+ events, [0-9]+ s$", LastLog());

        // The tracker heard once here has followed for two hours and three scans; the next scan is somewhere else.
        var json = new JavaScriptSerializer();
        var store = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Data("trackers.json")));
        foreach (Dictionary<string, object> tracker in ((Dictionary<string, object>)store["Trackers"]).Values)
        {
            // Moving First back 7200 seconds and setting Scans to 3 makes the tracker look heard
            // for two hours over three scans. Together with the new network set next, this is what
            // makes the second run report tracker_nearby.
            tracker["First"] = Convert.ToInt64(tracker["First"]) - 7200;
            tracker["Scans"] = 3;
        }
        File.WriteAllText(Data("trackers.json"), json.Serialize(store));
        Environment.SetEnvironmentVariable("OU_WIFI", "School Net");
        Assert.Equal(0, StartTests.Run("--report"));
        Assert.Contains("\"kind\":\"tracker_nearby\"", Received(setup["device_id"], 2));
        Assert.Empty(Ble.Scan());
    }

    [Fact]
    public void TheLogSaysWhyNothingWasSent()
    {
        // With no token the command still exits 0 and only logs why it did not send.
        Assert.Equal(0, StartTests.Run("--report"));
        Assert.EndsWith("not set up: no token", LastLog());

        // A 43-character token is enough to make the command try to send.
        SaveToken(new string('t', 43));
        // A one-request listener on a free port answers 422 with a reason; the command must log
        // both the status and the body and still exit 0.
        string url = "http://127.0.0.1:" + Vendor.FreePort() + "/";
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        Task.Run(() =>
        {
            HttpListenerContext context = listener.GetContext();
            // Reads the whole request body before answering.
            context.Request.InputStream.CopyTo(Stream.Null);
            context.Response.StatusCode = 422;
            byte[] reason = Encoding.UTF8.GetBytes("the report has no firewall section");
            context.Response.OutputStream.Write(reason, 0, reason.Length);
            context.Response.Close();
        });
        Environment.SetEnvironmentVariable("OU_API", url);
        // Stopping in the finally frees the port even when the assertion fails.
        try { Assert.Equal(0, StartTests.Run("--report")); }
        finally { listener.Stop(); }
        Assert.EndsWith("the server answered 422: the report has no firewall section", LastLog());
    }
}
