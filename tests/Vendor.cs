/*
 * Starts the local server the tests talk to, either shared through Url, which starts it on first
 * use, or fresh on each call to Start. Every line the servers print goes into Printed. The static
 * constructor puts stubs/bin first on PATH, so tools the program runs are found there. Tests run
 * one at a time because they share environment variables, the data folder and Printed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using EldeLio.Setup;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The vendor's server stand-in (stubs/Server) on a free port: one shared by the tests, or a new one.</summary>
static class Vendor
{
    /// <summary>
    /// Passed to the server on its command line as the challenge it expects.
    /// </summary>
    public const string Challenge = "Test_challenge-0123456789abcdefghijklmnopqr";
    /// <summary>
    /// Guarded by locking the list itself, and every reader must lock it too.
    /// </summary>
    public static readonly List<string> Printed = new List<string>();
    static readonly Lazy<string> started = new Lazy<string>(Start);
    public static string Url { get { return started.Value; } }

    /// <summary>The Windows tools' stand-ins (stubs/bin) come first on PATH.</summary>
    static Vendor() { Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH")); }

    /// <summary>A one-use setup code from the stand-in's portal at OU_API.</summary>
    public static string SetupCode() { return (string)StoreProtocol.Post("portal/setup-code", new Dictionary<string, object>())["code"]; }

    public static string Root
    {
        get
        {
            // Climbs parent folders from the test output folder until one holds stubs.
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder);
            return folder;
        }
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free port, and the probe is stopped so the server can bind
        // it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static string Start()
    {
        int port = FreePort();
        string server = Path.Combine(Root, "stubs", "Server", "bin", "Debug", "net10.0", "Server.dll");
        var process = Process.Start(new ProcessStartInfo("dotnet", "\"" + server + "\" " + port + " " + Challenge) { UseShellExecute = false, RedirectStandardOutput = true });
        var listening = new System.Threading.ManualResetEventSlim();
        // Any printed line, the first one included, sets listening, so Start returns once the
        // server prints anything.
        process.OutputDataReceived += (sender, e) => { lock (Printed) Printed.Add(e.Data); listening.Set(); };
        process.BeginOutputReadLine();
        // Waits up to 60 seconds for that first line.
        Assert.True(listening.Wait(60000), "the server stand-in did not start");
        // Kills the server when the test AppDomain unloads.
        AppDomain.CurrentDomain.DomainUnload += (sender, e) => process.Kill();
        return "http://127.0.0.1:" + port + "/";
    }
}
