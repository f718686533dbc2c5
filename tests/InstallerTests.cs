/*
 * Runs the installer and uninstaller against the Vendor server. xUnit makes a new instance for
 * each test, so each one gets its own temporary phonebook and tasks folders, named in OU_PHONEBOOK
 * and OU_TASKS, with OU_API set to Vendor.Url; Dispose clears the variables and deletes the
 * folders. The tests check three cases: an uninstall of a hand-built install, an install that
 * fails after enrollment, and an install with a used code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using EldeLio.Setup;
using Microsoft.Win32;
using Xunit;

public class InstallerTests : IDisposable
{
    /// <summary>
    /// A new GUID in each folder name keeps runs from sharing folders.
    /// </summary>
    readonly string phonebook = Path.Combine(Path.GetTempPath(), "quaretia-phonebook-" + Guid.NewGuid());
    readonly string tasks = Path.Combine(Path.GetTempPath(), "quaretia-tasks-" + Guid.NewGuid());

    public InstallerTests()
    {
        Environment.SetEnvironmentVariable("OU_API", Vendor.Url);
        Environment.SetEnvironmentVariable("OU_PHONEBOOK", phonebook);
        Environment.SetEnvironmentVariable("OU_TASKS", tasks);
        Directory.CreateDirectory(phonebook);
        Directory.CreateDirectory(tasks);
    }

    public void Dispose()
    {
        // Setting a variable to null removes it from the process.
        foreach (string name in new[] { "OU_API", "OU_PHONEBOOK", "OU_TASKS" }) Environment.SetEnvironmentVariable(name, null);
        Directory.Delete(phonebook, true);
        Directory.Delete(tasks, true);
    }

    static X509Certificate2 Certificate(string name)
    {
        // Signer makes a throwaway self-signed certificate; the tests only add it to stores and
        // use its thumbprint.
        using (var key = new RSACryptoServiceProvider(2048)) return Scep.Signer(key, name);
    }

    static void Add(StoreName store, X509Certificate2 certificate)
    {
        // Writes to the LocalMachine store rather than the current user's.
        using (var open = new X509Store(store, StoreLocation.LocalMachine)) { open.Open(OpenFlags.ReadWrite); open.Add(certificate); }
    }

    [Fact]
    public void UninstallPutsThePCBackAsItsStateRecords()
    {
        // What Install leaves, made through Machine and Scep as far as Mono allows: it cannot set a certificate's
        // friendly name, call crypt32 or lock a folder.
        var state = new State { Brand = "Family Safe VPN", Connection = "Family Safe VPN test", Portal = "https://portal.example/", KeyContainer = "FamilySafeVPNDesktop-test-" + Guid.NewGuid() };
        X509Certificate2 machine, issuer = Certificate("Test issuer"), root = Certificate("Test root");
        // The key stays in its machine container (keep is true), and the certificate is rebuilt
        // from its raw bytes. The check near the end proves that Uninstall deleted the container.
        using (var key = Scep.MachineKey(state.KeyContainer, true, false)) machine = new X509Certificate2(Scep.Signer(key, "pc.devices.vendor.example").RawData);
        Add(StoreName.My, machine);
        Machine.AddIntermediate(issuer);
        Add(StoreName.Root, root);
        state.MachineThumbprint = machine.Thumbprint;
        state.IssuerThumbprint = issuer.Thumbprint;
        // The test expects Uninstall to remove the issuer and to leave the root in place.
        state.IssuerAdded = true;
        state.RootThumbprint = root.Thumbprint;
        string issuerFile = Path.Combine(tasks, "issuer.cer");
        File.WriteAllBytes(issuerFile, issuer.RawData);
        Machine.AddVpn(state.Connection, "vpn.vendor.example", issuerFile);
        // The temporary certificate file is deleted at once so it cannot spoil the check that the
        // tasks folder ends up empty.
        File.Delete(issuerFile);
        state.SmartNameResolutionBefore = Machine.SetSmartNameResolutionOff();
        // Changed is false only when the value was already 1. If it was unset, Before is null, and
        // the final assertion expects the registry value to be absent again.
        state.SmartNameResolutionChanged = state.SmartNameResolutionBefore != 1;
        Machine.AddKeepConnectedTask(state.Connection);
        Machine.AddReportTask();
        Directory.CreateDirectory(Machine.DataFolder); // as Posture.SaveToken does
        // A 43-character token is the length of 32 random bytes in unpadded base64url (44
        // characters less one '='), protected with DPAPI for the machine.
        File.WriteAllBytes(Path.Combine(Machine.DataFolder, "report.key"), ProtectedData.Protect(Encoding.ASCII.GetBytes(new string('t', 43)), null, DataProtectionScope.LocalMachine));
        File.WriteAllText(Path.Combine(Machine.DataFolder, "posture-state.json"), "{}");
        Machine.Register(state.Brand, state.Connection, state.Portal);
        state.Save();
        Assert.Equal(new[] { state.Brand, state.Connection, state.Portal }, new[] { StoreApplication.PublicState().Brand, StoreApplication.PublicState().Connection, StoreApplication.PublicState().Portal });
        using (var entry = Registry.LocalMachine.OpenSubKey(Machine.UninstallKey + Brand.LocalKey))
            Assert.Equal("\"" + Machine.ProgramPath + "\" --uninstall", entry.GetValue("UninstallString"));
        // AddKeepConnectedTask and AddReportTask each leave one XML file.
        Assert.Equal(2, Directory.GetFiles(tasks, "*.xml", SearchOption.AllDirectories).Length);
        // The dial message from Connect is shown if the assertion fails.
        Assert.True(Machine.Connect(state.Connection, out string dialed), dialed);

        Installer.Uninstall(state, message => { });

        Assert.Null(StoreApplication.PublicState());
        Assert.Null(Registry.LocalMachine.OpenSubKey(Machine.UninstallKey + Brand.LocalKey));
        Assert.False(Machine.HasCertificate(StoreName.My, machine.Thumbprint));
        Assert.False(Machine.HasCertificate(StoreName.CertificateAuthority, issuer.Thumbprint));
        Assert.True(Machine.HasCertificate(StoreName.Root, root.Thumbprint));
        // The root stays after Uninstall, so the test removes it itself.
        Machine.RemoveCertificate(StoreName.Root, root.Thumbprint);
        // Opening with UseExistingKey throws when the container no longer exists.
        Assert.Throws<CryptographicException>(() => new RSACryptoServiceProvider(new CspParameters { KeyContainerName = state.KeyContainer, Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey }));
        foreach (string file in new[] { "report.key", "posture-state.json", "install.json" }) Assert.False(File.Exists(Path.Combine(Machine.DataFolder, file)), file);
        Assert.Empty(Directory.GetFiles(phonebook));
        Assert.Empty(Directory.GetFiles(tasks, "*", SearchOption.AllDirectories));
        using (var dns = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient"))
            Assert.Equal(state.SmartNameResolutionBefore, dns.GetValue("DisableSmartNameResolution") as int?);
    }

    [Fact]
    public void InstallThatFailsAfterEnrollmentTakesBackTheKey()
    {
        // Mono cannot set a certificate's friendly name, so Install fails at its first step after enrollment.
        Assert.ThrowsAny<Exception>(() => Installer.Install(Vendor.SetupCode(), message => { }));
        string device;
        // The last "set up " line belongs to this Install. Its last word is the device id, so "set
        // up PC as pc-0a1b2c3d" gives "pc-0a1b2c3d".
        lock (Vendor.Printed) device = Vendor.Printed.FindLast(line => line != null && line.StartsWith("set up "));
        device = device.Substring(device.LastIndexOf(' ') + 1);
        // The key container is named after the brand's key and the device id, and must be gone.
        Assert.Throws<CryptographicException>(() => new RSACryptoServiceProvider(new CspParameters { KeyContainerName = Brand.LocalKey + "-" + device, Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey }));
        Assert.Null(State.Load());
    }

    [Fact]
    public void InstallWithAUsedCodeFailsBeforeItTouchesThePC()
    {
        string code = Vendor.SetupCode();
        // Another PC redeems the code first, so the server answers Install with 410.
        StoreProtocol.Post("api/v1/setup", new Dictionary<string, object> { { "code", code }, { "device_name", "another PC" } });
        Assert.Equal(410, Assert.Throws<HttpFailure>(() => Installer.Install(code, message => { })).Status);
        // Nothing may change before the code is redeemed: no public state, no saved state, no
        // phonebook entry.
        Assert.Null(StoreApplication.PublicState());
        Assert.Null(State.Load());
        Assert.Empty(Directory.GetFiles(phonebook));
    }
}
