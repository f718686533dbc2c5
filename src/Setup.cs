/*
 * Configures a Windows PC for an IKEv2 VPN connection and later takes that configuration down. It
 * covers the machine certificate stores, an all-user VPN entry and its phonebook metric, a DNS
 * client policy value, two hidden scheduled tasks, shortcuts, and registry entries. Every external
 * tool goes through Run, which starts only rooted paths or a short list of System-directory tools,
 * enforces a timeout and turns failures into SetupException. PowerShell scripts get their values
 * through environment variables rather than through the script text. SetSmartNameResolutionOff
 * returns the prior value, and the caller must keep it and hand it to RestoreSmartNameResolution.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EldeLio.Setup {
    internal static class Machine {
        private const string SettingsKey = @"SOFTWARE\Larkfield Labs\Desktop\";
        internal const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string DnsPolicy = @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient";
        /// <summary>
        /// The leading backslash and inner separator place both tasks inside one Task Scheduler
        /// folder, so create and delete must use exactly these strings.
        /// </summary>
        private const string TaskName = @"\FamilySafeVPNDesktop\Keep protected";
        private const string ReportTaskName = @"\FamilySafeVPNDesktop\Report security state";
        /// <summary>
        /// Shared data lives under the all-users application data folder, while the executable
        /// lives under Program Files; ProgramPath, IsInstalled, the report task and the uninstall
        /// string all derive from ProgramFolder.
        /// </summary>
        public static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuareTiaDesktop");
        public static readonly string ProgramFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "QuareTiaDesktop");
        public static string ProgramPath { get { return Path.Combine(ProgramFolder, "QuareTia.exe"); } }

        /// <summary>
        /// Code is the process exit code; Output is standard output and standard error joined by
        /// one space and trimmed.
        /// </summary>
        internal struct Result { public int Code; public string Output; }

        /// <summary>
        /// Sequential layout keeps the fields in native order, a 32-bit length followed by a
        /// pointer, so the struct can be passed by reference to crypt32.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CryptBlob {
            public uint Size;
            public IntPtr Data;
        }

        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertSetCertificateContextProperty(IntPtr context, uint property, uint flags, ref CryptBlob data);

        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertGetCertificateContextProperty(IntPtr context, uint property, IntPtr data, ref uint size);

        /// <summary>
        /// The friendly name is set on the passed object before it is added, so the store entry
        /// carries it; the certificate goes into the LocalMachine personal store.
        /// </summary>
        public static void AddMachineCertificate(X509Certificate2 withKey, string friendlyName) {
            withKey.FriendlyName = friendlyName;
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine)) {
                store.Open(OpenFlags.ReadWrite);
                store.Add(withKey);
            }
        }

        public static void AddIntermediate(X509Certificate2 cert) {
            using (X509Store store = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine)) {
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
            }
        }

        /// <summary>
        /// After adding, the root is looked up again by thumbprint and exactly one match is
        /// required, because the property must be written to the store's own context handle to
        /// persist there. The value is a DER SEQUENCE holding one OID, copied into unmanaged memory
        /// that the finally block always frees, even when the call fails and throws.
        /// </summary>
        public static void AddRestrictedRoot(X509Certificate2 root, string friendlyName) {
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine)) {
                store.Open(OpenFlags.ReadWrite);
                store.Add(root);
                X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, root.Thumbprint, false);
                if (found.Count != 1) throw new SetupException("Windows did not keep the certificate authority.");
                
                byte[] oid = Der.Sequence(new byte[][] { Der.Oid("1.3.6.1.5.5.7.3.2") });
                IntPtr ptr = Marshal.AllocHGlobal(oid.Length);
                try {
                    Marshal.Copy(oid, 0, ptr, oid.Length);
                    CryptBlob blob = new CryptBlob { Size = (uint)oid.Length, Data = ptr };
                    if (!CertSetCertificateContextProperty(found[0].Handle, 9, 0, ref blob)) throw new SetupException("Windows did not accept the certificate authority's limits.");
                } finally {
                    Marshal.FreeHGlobal(ptr);
                }
                // Set on the store's copy, not on the argument, so the name lands on the stored
                // entry.
                found[0].FriendlyName = friendlyName;
            }
        }

        /// <summary>
        /// Reads back the property that AddRestrictedRoot writes and compares it byte for byte with
        /// the same encoded SEQUENCE, so any other or extra OID gives false. No match, several
        /// matches, or an absent property also give false.
        /// </summary>
        public static bool RootIsRestricted(string thumbprint) {
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine)) {
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                if (found.Count != 1) return false;
                
                uint requiredSize = 0;
                // The first call passes a null buffer only to learn the needed size; failure or a
                // size of zero means the property is not set.
                if (!CertGetCertificateContextProperty(found[0].Handle, 9, IntPtr.Zero, ref requiredSize) || requiredSize == 0) return false;
                IntPtr ptr = Marshal.AllocHGlobal((int)requiredSize);
                try {
                    if (!CertGetCertificateContextProperty(found[0].Handle, 9, ptr, ref requiredSize)) return false;
                    byte[] value = new byte[requiredSize];
                    Marshal.Copy(ptr, value, 0, (int)requiredSize);
                    return value.SequenceEqual(Der.Sequence(new byte[][] { Der.Oid("1.3.6.1.5.5.7.3.2") }));
                } finally {
                    Marshal.FreeHGlobal(ptr);
                }
            }
        }

        /// <summary>
        /// An empty or null thumbprint is a no-op; otherwise every certificate with that thumbprint
        /// is removed, and none found is not an error.
        /// </summary>
        public static void RemoveCertificate(StoreName name, string thumbprint) {
            if (string.IsNullOrEmpty(thumbprint)) return;
            using (X509Store store = new X509Store(name, StoreLocation.LocalMachine)) {
                store.Open(OpenFlags.ReadWrite);
                foreach (X509Certificate2 cert in store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false)) store.Remove(cert);
            }
        }

        /// <summary>
        /// True when at least one certificate in the named LocalMachine store has the thumbprint.
        /// </summary>
        public static bool HasCertificate(StoreName name, string thumbprint) {
            using (X509Store store = new X509Store(name, StoreLocation.LocalMachine)) {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Count > 0;
            }
        }

        /// <summary>
        /// Any existing all-user connection with the same name is removed first, so repeated setup
        /// replaces it rather than failing. The issuer certificate is loaded from the file at
        /// issuerPath, and ErrorActionPreference Stop makes a cmdlet error end the script.
        /// </summary>
        public static void AddVpn(string name, string server, string issuerPath) {
            PowerShell(@"
$ErrorActionPreference = 'Stop'
$name = $env:OU_NAME
Get-VpnConnection -AllUserConnection -Name $name -ErrorAction SilentlyContinue | Remove-VpnConnection -AllUserConnection -Force
$issuer = New-Object System.Security.Cryptography.X509Certificates.X509Certificate2 -ArgumentList $env:OU_ISSUER
Add-VpnConnection -AllUserConnection -Name $name -ServerAddress $env:OU_SERVER -TunnelType Ikev2 `
  -AuthenticationMethod MachineCertificate -MachineCertificateIssuerFilter $issuer -EncryptionLevel Required `
  -SplitTunneling:$false -RememberCredential:$false -Force
Set-VpnConnectionIPsecConfiguration -AllUserConnection -ConnectionName $name -AuthenticationTransformConstants GCMAES256 `
  -CipherTransformConstants GCMAES256 -EncryptionMethod GCMAES256 -IntegrityCheckMethod SHA384 -DHGroup Group14 `
  -PfsGroup ECP384 -Force
", new Dictionary<string,string>{{"OU_NAME",name},{"OU_SERVER",server},{"OU_ISSUER",issuerPath}});
            // Runs after the connection exists, since only then does its phonebook section carry a
            // metric line to rewrite.
            PreferTunnel(name);
        }

        public static void RemoveVpn(string name) {
            // Failure is ignored because the connection may not be dialled; disconnecting comes
            // before removal.
            Run("rasdial.exe", "\"" + name + "\" /disconnect", 30000, true);
            PowerShell(@"
$name = $env:OU_NAME
Get-VpnConnection -AllUserConnection -Name $name -ErrorAction SilentlyContinue | Remove-VpnConnection -AllUserConnection -Force
", new Dictionary<string,string>{{"OU_NAME",name}});
        }

        /// <summary>
        /// Scans the all-users phonebook, tracking whether the current section header is exactly
        /// "[name]". Inside that section only, each IpInterfaceMetric= line becomes
        /// IpInterfaceMetric=1; for "[Home VPN]" followed by "IpInterfaceMetric=0", the second line
        /// is rewritten. A section with no metric line gets none added, and a missing file is left
        /// alone.
        /// </summary>
        private static void PreferTunnel(string name) {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Network\Connections\Pbk\rasphone.pbk");
            if (!File.Exists(path)) return;
            List<string> lines = File.ReadAllLines(path).ToList();
            bool ours = false;
            for (int i = 0; i < lines.Count; i++) {
                string line = lines[i];
                if (line.StartsWith("[")) ours = line == "[" + name + "]";
                else if (ours && line.StartsWith("IpInterfaceMetric=")) lines[i] = "IpInterfaceMetric=1";
            }
            // Writes back in the encoding it was read in, so a UTF-16 phonebook stays UTF-16.
            Encoding encoding = IsUnicode(path) ? Encoding.Unicode : Encoding.Default;
            File.WriteAllLines(path, lines, encoding);
        }

        /// <summary>
        /// Detects the UTF-16 little-endian byte order mark FF FE; a file shorter than two bytes
        /// leaves zeros in the buffer and reads as not Unicode.
        /// </summary>
        private static bool IsUnicode(string path) {
            byte[] start = new byte[2];
            using (FileStream stream = File.OpenRead(path)) stream.Read(start, 0, 2);
            return start[0] == 0xFF && start[1] == 0xFE;
        }

        /// <summary>
        /// Failure is not thrown but reported through the false return and the tool's text in
        /// detail, with a 90 second limit.
        /// </summary>
        public static bool Connect(string name, out string detail) {
            Result result = Run("rasdial.exe", "\"" + name + "\"", 90000, true);
            detail = result.Output;
            return result.Code == 0;
        }

        /// <summary>
        /// Matches the interface whose name equals the connection name and is up, and returns its
        /// first unicast address that starts with "10.100." or "10.101."; otherwise null.
        /// </summary>
        public static string TunnelAddress(string name) {
            foreach (NetworkInterface i in NetworkInterface.GetAllNetworkInterfaces()) {
                if (i.Name != name || i.OperationalStatus != OperationalStatus.Up) continue;
                foreach (UnicastIPAddressInformation address in i.GetIPProperties().UnicastAddresses) {
                    string ip = address.Address.ToString();
                    if (ip.StartsWith("10.100.") || ip.StartsWith("10.101.")) return ip;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the earlier value, or null when it was absent or not a DWORD, before forcing it
        /// to 1.
        /// </summary>
        public static int? SetSmartNameResolutionOff() {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(DnsPolicy)) {
                int? previous = key.GetValue("DisableSmartNameResolution") as int?;
                key.SetValue("DisableSmartNameResolution", 1, RegistryValueKind.DWord);
                return previous;
            }
        }

        /// <summary>
        /// Null deletes the value, and an absent value is not an error, so the machine returns to
        /// its state before SetSmartNameResolutionOff.
        /// </summary>
        public static void RestoreSmartNameResolution(int? previous) {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(DnsPolicy)) {
                if (previous.HasValue) key.SetValue("DisableSmartNameResolution", previous.Value, RegistryValueKind.DWord);
                else key.DeleteValue("DisableSmartNameResolution", false);
            }
        }

        /// <summary>
        /// The task runs as LocalSystem and redials the connection at boot after 30 seconds, at
        /// logon, on NetworkProfile event 10000 after 10 seconds, and every five minutes. IgnoreNew
        /// keeps runs from overlapping, and each run is limited to two minutes. The name is
        /// XML-escaped in both places it appears.
        /// </summary>
        public static void AddKeepConnectedTask(string name) {
            string xml = @"<?xml version=""1.0"" encoding=""UTF-16""?>
<Task version=""1.2"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <RegistrationInfo><Description>Keeps " + Escape(name) + @" protection on.</Description></RegistrationInfo>
  <Triggers>
    <BootTrigger><Enabled>true</Enabled><Delay>PT30S</Delay></BootTrigger>
    <LogonTrigger><Enabled>true</Enabled></LogonTrigger>
    <EventTrigger><Enabled>true</Enabled><Delay>PT10S</Delay>
      <Subscription>&lt;QueryList&gt;&lt;Query Id=""0"" Path=""Microsoft-Windows-NetworkProfile/Operational""&gt;&lt;Select Path=""Microsoft-Windows-NetworkProfile/Operational""&gt;*[System[EventID=10000]]&lt;/Select&gt;&lt;/Query&gt;&lt;/QueryList&gt;</Subscription>
    </EventTrigger>
    <TimeTrigger><Enabled>true</Enabled><StartBoundary>2026-01-01T00:00:00</StartBoundary>
      <Repetition><Interval>PT5M</Interval><StopAtDurationEnd>false</StopAtDurationEnd></Repetition>
    </TimeTrigger>
  </Triggers>
  <Principals><Principal id=""System""><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <StartWhenAvailable>true</StartWhenAvailable>
    <RunOnlyIfNetworkAvailable>true</RunOnlyIfNetworkAvailable>
    <ExecutionTimeLimit>PT2M</ExecutionTimeLimit>
    <Hidden>true</Hidden>
  </Settings>
  <Actions Context=""System""><Exec><Command>rasdial.exe</Command><Arguments>&quot;" + Escape(name) + @"&quot;</Arguments></Exec></Actions>
</Task>";
            string file = Path.GetTempFileName();
            // Written as UTF-16 to match the encoding declared in the XML header.
            File.WriteAllText(file, xml, Encoding.Unicode);
            // /F replaces an existing task of the same name, and the temp file is deleted in
            // finally even when schtasks fails and Run throws.
            try { Run("schtasks.exe", @"/Create /F /TN """ + TaskName + @""" /XML """ + file + @"""", 30000, false); }
            finally { File.Delete(file); }
        }

        /// <summary>
        /// Failure is ignored so removal succeeds when the task was never created.
        /// </summary>
        public static void RemoveKeepConnectedTask() { Run("schtasks.exe", @"/Delete /F /TN """ + TaskName + @"""", 30000, true); }
        private static string Escape(string value) { return System.Security.SecurityElement.Escape(value); }

        /// <summary>
        /// Same pattern as the connection task, but it runs the installed program with --report two
        /// minutes after boot and every 15 minutes, with a three-minute limit.
        /// </summary>
        public static void AddReportTask() {
            string xml = @"<?xml version=""1.0"" encoding=""UTF-16""?>
<Task version=""1.2"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <RegistrationInfo><Description>Shares this PC's security state (Defender, firewall, updates, disk encryption) with your account.</Description></RegistrationInfo>
  <Triggers>
    <BootTrigger><Enabled>true</Enabled><Delay>PT2M</Delay></BootTrigger>
    <TimeTrigger><Enabled>true</Enabled><StartBoundary>2026-01-01T00:07:00</StartBoundary>
      <Repetition><Interval>PT15M</Interval><StopAtDurationEnd>false</StopAtDurationEnd></Repetition>
    </TimeTrigger>
  </Triggers>
  <Principals><Principal id=""System""><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <StartWhenAvailable>true</StartWhenAvailable>
    <RunOnlyIfNetworkAvailable>true</RunOnlyIfNetworkAvailable>
    <ExecutionTimeLimit>PT3M</ExecutionTimeLimit>
    <Hidden>true</Hidden>
  </Settings>
  <Actions Context=""System""><Exec><Command>" + Escape(ProgramPath) + @"</Command><Arguments>--report</Arguments></Exec></Actions>
</Task>";
            string file = Path.GetTempFileName();
            File.WriteAllText(file, xml, Encoding.Unicode);
            try { Run("schtasks.exe", @"/Create /F /TN """ + ReportTaskName + @""" /XML """ + file + @"""", 30000, false); }
            finally { File.Delete(file); }
        }

        public static void RemoveReportTask() { Run("schtasks.exe", @"/Delete /F /TN """ + ReportTaskName + @"""", 30000, true); }

        /// <summary>
        /// Same launch as PowerShell, but a nonzero exit is ignored and the combined output text is
        /// returned to the caller.
        /// </summary>
        public static string RunPowerShell(string script, IDictionary<string,string> environment) {
            // EncodedCommand expects base64 of UTF-16 little-endian text, which is what
            // Encoding.Unicode produces.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            return Run(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
                @"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded, 120000, true,
                environment).Output;
        }

        /// <summary>
        /// Creates one shortcut named after the connection in each of the all-users desktop and
        /// Start menu programs folders, each pointing at ProgramPath.
        /// </summary>
        public static void AddShortcuts(string name) {
            PowerShell(@"
$ErrorActionPreference = 'Stop'
$shell = New-Object -ComObject WScript.Shell
foreach ($folder in $env:OU_DESKTOP, $env:OU_START) {
  $link = $shell.CreateShortcut([IO.Path]::Combine($folder, $env:OU_NAME + '.lnk'))
  $link.TargetPath = $env:OU_TARGET
  $link.Save()
}
", ShortcutEnvironment(name));
        }

        /// <summary>
        /// Deletes only shortcuts that exist, so removal after partial setup does not fail.
        /// </summary>
        public static void RemoveShortcuts(string name) {
            PowerShell(@"
foreach ($folder in $env:OU_DESKTOP, $env:OU_START) {
  $link = [IO.Path]::Combine($folder, $env:OU_NAME + '.lnk')
  if (Test-Path -LiteralPath $link) { Remove-Item -LiteralPath $link -Force }
}
", ShortcutEnvironment(name));
        }
        private static string CommonDesktop { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory); } }
        private static string CommonStartMenu { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms); } }
        private static Dictionary<string,string> ShortcutEnvironment(string name) {
            return new Dictionary<string,string>{{"OU_NAME",name},{"OU_TARGET",ProgramPath},{"OU_DESKTOP",CommonDesktop},{"OU_START",CommonStartMenu}};
        }

        /// <summary>
        /// Copies nothing; it throws unless the running executable's full path equals ProgramPath,
        /// ignoring case, so setup proceeds only from the installed copy.
        /// </summary>
        public static void CopyProgram() {
            if (!string.Equals(Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName), Path.GetFullPath(ProgramPath), StringComparison.OrdinalIgnoreCase))
                throw new SetupException("Install the desktop application before configuring this PC.");
        }

        /// <summary>
        /// Null when the settings key is missing or the value is not a string.
        /// </summary>
        public static string Registered(string name) {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingsKey + "QuareTia", false)) return key?.GetValue(name) as string;
        }

        public static bool IsInstalled() { return File.Exists(ProgramPath); }

        /// <summary>
        /// Stores the three settings values and an uninstall entry whose command line reruns the
        /// installed program with --uninstall.
        /// </summary>
        public static void Register(string displayName, string connection, string portal) {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingsKey + "QuareTia")) {
                key.SetValue("DisplayName", displayName);
                key.SetValue("Connection", connection);
                key.SetValue("Portal", portal);
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey + Brand.LocalKey)) {
                key.SetValue("DisplayName", displayName);
                key.SetValue("UninstallString", "\"" + ProgramPath + "\" --uninstall");
            }
        }

        /// <summary>
        /// The false argument makes a missing key tree not an error, so Unregister can run more
        /// than once.
        /// </summary>
        public static void Unregister() {
            Registry.LocalMachine.DeleteSubKeyTree(SettingsKey + "QuareTia", false);
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + Brand.LocalKey, false);
        }
        /// <summary>
        /// ping to localhost with -n 4 acts as a delay of about three seconds before rmdir, giving
        /// this process, which runs from that folder, time to exit.
        /// </summary>
        public static void RemoveProgramFolderLater() {
            if (!Directory.Exists(ProgramFolder)) return;
            Process.Start(new ProcessStartInfo("cmd.exe", "/c ping 127.0.0.1 -n 4 > nul & rmdir /s /q \"" + ProgramFolder + "\"") { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        }

        /// <summary>
        /// A relative name is accepted only if it is one of four listed tools, and is then resolved
        /// inside the System directory. Standard output and standard error are read asynchronously
        /// before waiting, so a child that writes a lot cannot block on a full pipe.
        /// </summary>
        public static Result Run(string file, string arguments, int timeout, bool ignoreFailure = false,
            IDictionary<string,string> environment = null) {
            if (!Path.IsPathRooted(file)) {
                if (file != "rasdial.exe" && file != "schtasks.exe" && file != "netsh.exe" && file != @"WindowsPowerShell\v1.0\powershell.exe") throw new SetupException("The Windows setup tool could not be verified.");
                file = Path.Combine(Environment.SystemDirectory, file);
            }
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
            info.WorkingDirectory = Environment.SystemDirectory;
            // PSModulePath is replaced, not extended, limiting PowerShell to the system and
            // Program Files module folders.
            info.EnvironmentVariables["PSModulePath"] = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\Modules") + ";" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"WindowsPowerShell\Modules");
            if (environment != null) foreach (KeyValuePair<string,string> pair in environment) info.EnvironmentVariables[pair.Key] = pair.Value;
            using (Process process = Process.Start(info)) {
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> error = process.StandardError.ReadToEndAsync();
                // On timeout the process is killed, tolerating one that has just exited, and the
                // step fails.
                if (!process.WaitForExit(timeout)) {
                    try { process.Kill(); } catch (InvalidOperationException) {}
                    throw new SetupException("Windows took too long to finish a setup step.");
                }
                Result result = new Result { Code = process.ExitCode, Output = (output.Result + " " + error.Result).Trim() };
                // Unless ignoreFailure is set, a nonzero exit throws with the first 300 characters
                // of output.
                if (result.Code != 0 && !ignoreFailure) throw new SetupException("Windows refused a setup step. " + Short(result.Output));
                return result;
            }
        }

        private static void PowerShell(string script, IDictionary<string,string> environment) {
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            Run(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
                @"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded, 120000, false, environment);
        }

        /// <summary>
        /// Line breaks become spaces and text is cut at 300 characters so the message stays on one
        /// line; null becomes empty.
        /// </summary>
        private static string Short(string text) {
            text = (text ?? "").Replace("\r", " ").Replace("\n", " ");
            return text.Length > 300 ? text.Substring(0, 300) : text;
        }
    }

    /// <summary>A setup step that failed, with a message for the person.</summary>
    internal sealed class SetupException : Exception {
        /// <summary>
        /// The message is meant to be shown to the person running setup.
        /// </summary>
        public SetupException(string message) : base(message) { }
    }
}
