/*
 * Sets a Windows PC up for a VPN-protected account and reports the PC's security posture.
 * Installer.Install redeems a one-use setup code and enrolls a machine certificate over SCEP. It
 * then adds the VPN, scheduled tasks and shortcuts, stores the report token encrypted with DPAPI,
 * and records each change in a State so that Uninstall can reverse it, including after a failed
 * install. Posture.Report runs through the --report argument: it reads that token and state, runs
 * an embedded PowerShell collector, appends Bluetooth sightings, posts the JSON and then promotes
 * the collector's next baseline. Program.Main sends each command line to one of these paths, to a
 * self-test or to the store window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace EldeLio.Setup
{
    /// <summary>
    /// Builds and sends the host report. Its files sit under Machine.DataFolder, which LockFolder
    /// restricts to SYSTEM and Administrators.
    /// </summary>
    internal static class Posture
    {
        /// <summary>
        /// The token is appended as the last path segment, so this concatenation relies on
        /// StoreProtocol.Api ending with a slash.
        /// </summary>
        private static string Api { get { return StoreProtocol.Api + "api/v1/host-report/"; } }

        /// <summary>
        /// PowerShell collector. It reads OU_CONNECTION, OU_BRAND_KEY, OU_STATE and OU_STATE_NEXT
        /// from its environment, writes the next baseline to OU_STATE_NEXT, and prints the report
        /// as one compressed JSON line starting with {"v":, which BuildReport looks for. Errors are
        /// silenced, so a failing cmdlet leaves its field null instead of stopping the run. Change
        /// events compare startup items, services, tasks, roots, remote-access tools, USB devices
        /// and Wi-Fi access points with the old baseline. A first run only records that baseline,
        /// though recent Defender detections are still added. At most 24 events are kept.
        /// </summary>
        public const string CollectScript = @"
$ErrorActionPreference = 'SilentlyContinue'
$ProgressPreference = 'SilentlyContinue'
function Days($when) { if ($when -and $when -gt [datetime]'2000-01-01') { return [int][math]::Max(0, ((Get-Date) - $when).TotalDays) } return $null }
function Clip($t, $n) { $t = ($t -replace '[^\x20-\x7E]', '').Trim(); if ($t.Length -gt $n) { return $t.Substring(0, $n) } return $t }
$sha = [Security.Cryptography.SHA1]::Create()
function Key($prefix, $text) { $h = ($sha.ComputeHash([Text.Encoding]::UTF8.GetBytes($text)) | ForEach-Object { $_.ToString('x2') }) -join ''; return $prefix + ':' + $h.Substring(0, 16) }
$mp = Get-MpComputerStatus
$since = (Get-Date).AddDays(-1)
$found = @(Get-MpThreatDetection | Where-Object { $_.InitialDetectionTime -gt $since })
$names = @($found | ForEach-Object { $_.ThreatID } | Select-Object -Unique | ForEach-Object { (Get-MpThreat -ThreatID $_).ThreatName } | Where-Object { $_ } | Select-Object -First 5)
$defender = [ordered]@{ present = [bool]$mp; realtime = $null; tamper = $null; signature_age_days = $null; last_scan_days = $null; threats_24h = $found.Count; threat_names = $names }
if ($mp) {
  $defender.realtime = [bool]$mp.RealTimeProtectionEnabled
  $defender.tamper = [bool]$mp.IsTamperProtected
  $defender.signature_age_days = [int]$mp.AntivirusSignatureAge
  if ($mp.QuickScanAge -lt 65535) { $defender.last_scan_days = [int]$mp.QuickScanAge }
}
$fw = @{}; foreach ($p in Get-NetFirewallProfile) { $fw[$p.Name.ToLower()] = [bool]$p.Enabled }
$updated = $null
try { $updated = (New-Object -ComObject Microsoft.Update.AutoUpdate).Results.LastInstallationSuccessDate } catch { }
$bit = 'unknown'
$vol = Get-BitLockerVolume -MountPoint $env:SystemDrive
if ($vol) { $bit = if ($vol.ProtectionStatus -eq 'On' -or $vol.ProtectionStatus -eq 1) { 'on' } else { 'off' } }
$boot = $null; try { $boot = [bool](Confirm-SecureBootUEFI) } catch { }
$tpm = $null; $t = Get-Tpm; if ($t) { $tpm = [bool]$t.TpmPresent }
$rdp = $null; $ts = Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\Terminal Server'; if ($ts) { $rdp = ($ts.fDenyTSConnections -eq 0) }
$smb1 = $null; $sc = Get-SmbServerConfiguration; if ($sc) { $smb1 = [bool]$sc.EnableSMB1Protocol }
$servers = @(Get-DnsClientServerAddress -AddressFamily IPv4 | ForEach-Object { $_.ServerAddresses } | Where-Object { $_ } | Select-Object -Unique | Select-Object -First 8)
$vpn = Get-VpnConnection -AllUserConnection -Name $env:OU_CONNECTION

# What changed since the last report. The first run records a baseline and says nothing about it.
$state = $null; if (Test-Path $env:OU_STATE) { try { $state = Get-Content $env:OU_STATE -Raw | ConvertFrom-Json } catch { } }
$first = -not $state
$epoch = [int][DateTimeOffset]::UtcNow.ToUnixTimeSeconds()
$events = New-Object System.Collections.ArrayList
function Add-Event($key, $kind, $detail) { if ($events.Count -lt 24) { [void]$events.Add([ordered]@{ key = $key; kind = $kind; at = $epoch; detail = $detail }) } }
function New-Items($now, $old, $limit) { $o = @{}; foreach ($x in @($old)) { $o[[string]$x] = 1 }; return @($now | Where-Object { -not $o.ContainsKey([string]$_) } | Select-Object -First $limit) }
if (-not $state) { $state = [pscustomobject]@{ seen = @(); roots = @(); tools = @(); usb = @(); wifi = $null } }
$ourTask = '\' + $env:OU_BRAND_KEY + '\'

$startup = @()
foreach ($k in 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Run', 'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run') {
  $p = Get-ItemProperty $k; if ($p) { foreach ($n in $p.PSObject.Properties) { if ($n.Name -notlike 'PS*') { $startup += ('run|' + $n.Name + '|' + $n.Value) } } } }
foreach ($f in Get-ChildItem ($env:ProgramData + '\Microsoft\Windows\Start Menu\Programs\StartUp') -File) { $startup += ('folder|' + $f.Name + '|') }
$services = @(Get-CimInstance Win32_Service | Where-Object { $_.StartMode -eq 'Auto' -and $_.PathName -and $_.PathName -notmatch '(?i)\\windows\\|windowsapps|windows defender' } | ForEach-Object { 'svc|' + $_.DisplayName + '|' + $_.PathName })
$tasks = @(Get-ScheduledTask | Where-Object { $_.TaskPath -notlike '\Microsoft*' -and $_.TaskPath -notlike ($ourTask + '*') } | ForEach-Object { 'task|' + $_.TaskName + '|' + $_.TaskPath })
$all = @($startup) + @($services) + @($tasks)
if (-not $first) {
  foreach ($x in (New-Items $all $state.seen 12)) {
    $parts = $x -split '\|'; $kind = @{ run = 'new_startup_item'; folder = 'new_startup_item'; svc = 'new_service'; task = 'new_scheduled_task' }[$parts[0]]
    Add-Event (Key $parts[0] $x) $kind ([ordered]@{ name = (Clip $parts[1] 80) })
  }
}
$roots = @(Get-ChildItem Cert:\LocalMachine\Root | ForEach-Object { $_.Thumbprint })
if (-not $first) {
  foreach ($c in Get-ChildItem Cert:\LocalMachine\Root) {
    if ((New-Items @($c.Thumbprint) $state.roots 1).Count -gt 0) {
      Add-Event ('root:' + $c.Thumbprint.ToLower().Substring(0, 24)) 'new_trusted_root' ([ordered]@{ subject = (Clip ($c.Subject -replace '^CN=', '') 80); thumbprint = $c.Thumbprint })
    }
  }
}
$toolNames = 'AnyDesk','TeamViewer','RustDesk','ScreenConnect','ConnectWise','Splashtop','UltraVNC','TightVNC','RealVNC','LogMeIn','Chrome Remote Desktop','RemotePC','Atera','NinjaRMM','Radmin','Supremo','AweSun','ToDesk'
$installed = @(Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*', 'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*' | ForEach-Object { $_.DisplayName } | Where-Object { $_ })
$tools = @(); foreach ($n in $toolNames) { if (($installed + @($services | ForEach-Object { ($_ -split '\|')[1] })) -match [regex]::Escape($n)) { $tools += $n } }
if (-not $first) { foreach ($n in (New-Items $tools $state.tools 3)) { Add-Event ('remote:' + ($n.ToLower() -replace '[^a-z0-9]', '')) 'remote_access_tool' ([ordered]@{ product = $n }) } }
$usbNow = @(Get-PnpDevice -PresentOnly | Where-Object { $_.InstanceId -like 'USB\VID_*' -and $_.Class -in 'DiskDrive', 'HIDClass', 'Keyboard', 'Net', 'WPD' } | ForEach-Object { $_.InstanceId + '|' + $_.Class + '|' + $_.FriendlyName })
if (-not $first) { foreach ($x in (New-Items $usbNow $state.usb 4)) { $parts = $x -split '\|'; Add-Event (Key 'usb' $parts[0]) 'usb_device' ([ordered]@{ name = (Clip ($parts[1] + ' ' + $parts[2]) 80) }) } }
$wifi = @{}; if ($state.wifi) { foreach ($p in $state.wifi.PSObject.Properties) { $wifi[$p.Name] = @($p.Value) } }
$net = (netsh wlan show interfaces) -join ""`n""
if ($net -match '(?m)^\s+SSID\s+:\s*(.+)$') {
  $ssid = $Matches[1].Trim(); $bssid = ''; $auth = ''
  if ($net -match '(?m)^\s+BSSID\s+:\s*(.+)$') { $bssid = $Matches[1].Trim() }
  if ($net -match '(?m)^\s+Authentication\s+:\s*(.+)$') { $auth = $Matches[1].Trim() }
  $ap = Key 'ap' ($ssid + '|' + $bssid); $name = Key 'net' $ssid
  if (-not $first) {
    if ($auth -match '^Open') { Add-Event ('wifi:open:' + $name.Substring(4) + ':' + (Get-Date -Format yyyyMMdd)) 'open_wifi' ([ordered]@{ ssid = (Clip $ssid 32); security = 'Open' }) }
    elseif ($wifi.ContainsKey($name) -and $wifi[$name].Count -gt 0 -and $wifi[$name] -notcontains $ap) { Add-Event ('wifi:ap:' + $ap.Substring(3)) 'wifi_new_access_point' ([ordered]@{ ssid = (Clip $ssid 32) }) }
  }
  if (-not $wifi.ContainsKey($name)) { $wifi[$name] = @() }
  if ($wifi[$name] -notcontains $ap -and $wifi.Count -lt 40 -and $wifi[$name].Count -lt 10) { $wifi[$name] = @($wifi[$name]) + $ap }
}
foreach ($d in (Get-MpThreatDetection | Where-Object { $_.InitialDetectionTime -gt (Get-Date).AddDays(-7) } | Select-Object -First 8)) {
  $tn = (Get-MpThreat -ThreatID $d.ThreatID).ThreatName
  Add-Event ('defender:' + ([string]$d.DetectionID).ToLower().Replace('-', '')) 'defender_detection' ([ordered]@{ name = (Clip $tn 80); state = $(if ($d.ActionSuccess) { 'removed or blocked' } else { 'needs attention' }) })
}
$next = [ordered]@{ seen = @($all | Select-Object -First 600); roots = $roots; tools = $tools; usb = $usbNow; wifi = $wifi }
$next | ConvertTo-Json -Depth 5 -Compress | Set-Content -Path $env:OU_STATE_NEXT -Encoding UTF8

$report = [ordered]@{
  v = 1
  os = [ordered]@{ build = [int][Environment]::OSVersion.Version.Build; last_update_days = (Days $updated) }
  defender = $defender
  firewall = [ordered]@{ domain = $fw['domain']; private = $fw['private']; public = $fw['public'] }
  disk = [ordered]@{ bitlocker = $bit; secure_boot = $boot; tpm = $tpm }
  exposure = [ordered]@{ rdp = $rdp; smb1 = $smb1 }
  dns = [ordered]@{ servers = $servers }
  vpn = [ordered]@{ connected = [bool]($vpn -and $vpn.ConnectionStatus -eq 'Connected') }
  events = @($events)
}
$report | ConvertTo-Json -Depth 6 -Compress
";

        /// <summary>
        /// Report token, encrypted with DPAPI in machine scope.
        /// </summary>
        private static string TokenPath { get { return Path.Combine(Machine.DataFolder, "report.key"); } }
        /// <summary>
        /// Baseline the collector compares against. NextPath replaces it only after a send
        /// succeeds.
        /// </summary>
        private static string StatePath { get { return Path.Combine(Machine.DataFolder, "posture-state.json"); } }
        /// <summary>
        /// Baseline written by the collector on each run. It stays pending until Report has posted,
        /// so after a failed send the old baseline remains and the same changes are reported again
        /// on the next run.
        /// </summary>
        private static string NextPath { get { return Path.Combine(Machine.DataFolder, "posture-state.next"); } }

        /// <summary>
        /// Creates the data folder and replaces its ACL. Inheritance is cut off without keeping the
        /// inherited entries, and only SYSTEM and Administrators are granted full control, which
        /// subfolders and files inherit.
        /// </summary>
        private static void LockFolder()
        {
            Directory.CreateDirectory(Machine.DataFolder);
            var sec = new DirectorySecurity();
            // true shields the ACL from the parent folder; false discards the inherited entries
            // instead of copying them as explicit ones.
            sec.SetAccessRuleProtection(true, false);
            foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                sec.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(Machine.DataFolder, sec);
        }

        /// <summary>
        /// Locks the folder first, then writes the token encrypted with LocalMachine DPAPI scope,
        /// so it can be decrypted only on this PC. ASCII is enough because the token format is
        /// ASCII only.
        /// </summary>
        public static void SaveToken(string token)
        {
            LockFolder();
            File.WriteAllBytes(TokenPath, ProtectedData.Protect(Encoding.ASCII.GetBytes(token), null, DataProtectionScope.LocalMachine));
        }

        /// <summary>
        /// Removes the token, both baseline files and trackers.json, skipping any that are missing.
        /// The folder and report.log stay.
        /// </summary>
        public static void DeleteToken()
        {
            foreach (var f in new[] { TokenPath, StatePath, NextPath, Path.Combine(Machine.DataFolder, "trackers.json") })
                if (File.Exists(f)) File.Delete(f);
        }

        /// <summary>
        /// Returns null when there is no token file, or when the decrypted text does not match the
        /// 43-character token format, so Report treats a damaged token like a missing one. A file
        /// that fails to decrypt throws instead, and Report logs that.
        /// </summary>
        private static string ReadToken()
        {
            if (!File.Exists(TokenPath)) return null;
            string token = Encoding.ASCII.GetString(ProtectedData.Unprotect(File.ReadAllBytes(TokenPath), null, DataProtectionScope.LocalMachine));
            return Installer.CodeFormat.IsMatch(token) ? token : null;
        }

        /// <summary>
        /// Runs the collector with the given connection name and baseline paths, and takes the
        /// report line from its output. It then adds Bluetooth sightings up to 30 events in total
        /// and returns the re-serialized JSON. With no report line it returns null and sets problem
        /// to the first 160 characters of the output, joined onto one line. The self-test passes
        /// its own folder, so the real baseline is not touched.
        /// </summary>
        public static string BuildReport(string connection, string statePath, string nextPath, out string problem, out int count)
        {
            problem = null; count = 0;
            // The collector reads these as environment variables. OU_BRAND_KEY names the
            // scheduled-task folder that the script leaves out of its new-task events, so this
            // program's own report task is never flagged.
            var env = new Dictionary<string, string>
            {
                { "OU_CONNECTION", connection }, { "OU_BRAND_KEY", "QuareTiaDesktop" },
                { "OU_STATE", statePath }, { "OU_STATE_NEXT", nextPath }
            };
            string output = Machine.RunPowerShell(CollectScript, env);
            string json = null;
            // Keeps the last line that starts with the report prefix; all other output lines are
            // ignored.
            foreach (string line in output.Split('\n'))
                if (line.TrimStart().StartsWith("{\"v\":")) json = line.Trim();
            if (json == null)
            {
                string said = output.Trim().Replace("\r", " ").Replace("\n", " ");
                problem = "the collector printed no data: " + said.Substring(0, Math.Min(160, said.Length));
                return null;
            }
            // Deserialize and Serialize both throw for JSON longer than 1,048,576 characters, and
            // Report logs that as a failure.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 1048576 };
            var report = serializer.Deserialize<Dictionary<string, object>>(json);
            var events = new List<object>();
            object found;
            // The script's events array deserializes to an enumerable; copying it into a List lets
            // sightings be appended after it.
            if (report.TryGetValue("events", out found) && found is System.Collections.IEnumerable e)
                foreach (object o in e) events.Add(o);
            // The cap is checked before each add. For example, 24 script events leave room for 6
            // sightings. The whole scan is still enumerated, and extra sightings are dropped.
            foreach (var sighting in Ble.Scan())
                if (events.Count < 30) events.Add(sighting);
            report["events"] = events;
            // count tells Report how many events went out, for its log line.
            count = events.Count;
            return serializer.Serialize(report);
        }

        /// <summary>
        /// Appends a line stamped with local time to report.log and keeps only the newest 30 lines;
        /// with 30 lines already there, adding a 31st drops the oldest. Logging errors are
        /// swallowed, so they never change what Report does.
        /// </summary>
        private static void Log(string outcome)
        {
            try
            {
                string path = Path.Combine(Machine.DataFolder, "report.log");
                List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
                lines.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + outcome);
                if (lines.Count > 30) lines.RemoveRange(0, lines.Count - 30);
                File.WriteAllLines(path, lines);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Entry point of the scheduled --report run. It returns 0 whatever happens and records the
        /// outcome in report.log instead, with the catches keeping any exception from escaping. The
        /// order matters: the baseline is promoted only after Scep.Fetch returns, so changes from a
        /// failed send are found again on the next run.
        /// </summary>
        public static int Report()
        {
            try
            {
                string token = ReadToken();
                State state = State.Load();
                // With no token or no install record there is nothing to report to. This is
                // logged, not treated as an error.
                if (token == null || state == null)
                {
                    Log("not set up: " + (token == null ? "no token" : "no install record"));
                    return 0;
                }
                // Timing starts after the setup checks, so the logged seconds cover collection and
                // sending.
                DateTime started = DateTime.UtcNow;
                string problem;
                int events;
                string json = BuildReport(state.Connection, StatePath, NextPath, out problem, out events);
                if (json == null)
                {
                    Log(problem);
                    return 0;
                }
                // Posts the report, with the token as the last path segment.
                Scep.Fetch(Api + token, Encoding.UTF8.GetBytes(json), "application/json");
                // Copy-with-overwrite followed by Delete moves the pending baseline into place. If
                // the collector wrote none, the old baseline stays.
                if (File.Exists(NextPath))
                {
                    File.Copy(NextPath, StatePath, true);
                    File.Delete(NextPath);
                }
                Log("sent, " + events + " events, " + (int)(DateTime.UtcNow - started).TotalSeconds + " s");
            }
            catch (HttpFailure broken)
            {
                string body = (broken.Body ?? "").Replace("\n", " ");
                // Only a 422 reply has its body logged, on one line and clipped to 200 characters;
                // any other status logs just the code.
                Log("the server answered " + broken.Status + (broken.Status == 422 ? ": " + body.Substring(0, Math.Min(200, body.Length)) : ""));
            }
            catch (Exception problem)
            {
                string message = (problem.Message ?? "").Replace("\r", " ").Replace("\n", " ");
                // The exception type and a message of at most 160 characters, on one line, are
                // enough to tell failures apart in the log.
                Log("failed, " + problem.GetType().Name + ": " + message.Substring(0, Math.Min(160, message.Length)));
            }
            return 0;
        }
    }

    /// <summary>
    /// Applies and removes the account setup. Install keeps a State record of each change so that
    /// Uninstall reverses only what Install made.
    /// </summary>
    internal static class Installer
    {
        /// <summary>The report token's format: 32 random bytes, base64url.</summary>
        public static readonly Regex CodeFormat = new Regex("^[A-Za-z0-9_-]{43}$");

        /// <summary>Configures this PC with a one-use setup code. Runs elevated.</summary>
        public static State Install(string code, Action<string> progress)
        {
            // The server's setup reply supplies the token, the brand, connection and device
            // details, the portal, the root and issuer certificates, the SCEP URL and challenge,
            // and the VPN server. Nothing on the PC changes before the token format check below
            // passes.
            progress("Redeeming the setup code.");
            var setup = StoreProtocol.Post("api/v1/setup", new Dictionary<string, object> { { "code", code }, { "device_name", Environment.MachineName } });
            string token = (string)setup["report_token"];
            // Uses the same format that ReadToken checks, so a token stored here can always be
            // read back.
            if (!CodeFormat.IsMatch(token)) throw new SetupException("The account answered with a report key this app cannot use.");
            var state = new State
            {
                Brand = StoreProtocol.BrandName((string)setup["brand"]), Connection = (string)setup["connection"], DeviceId = (string)setup["device_id"],
                DeviceName = (string)setup["device_name"], Identity = (string)setup["identity"], Portal = (string)setup["portal"],
                KeyContainer = Brand.LocalKey + "-" + setup["device_id"], InstalledAt = DateTime.UtcNow
            };
            // Both certificates are parsed before any change to the PC, so a malformed value fails
            // before there is anything to undo.
            var root = new X509Certificate2(Convert.FromBase64String((string)setup["root"]));
            var issuer = new X509Certificate2(Convert.FromBase64String((string)setup["issuer"]));

            progress("Enrolling this PC's certificate.");
            string scep = (string)setup["scep"];
            // Every step in this try changes the machine. On any exception, Uninstall undoes what
            // the state records so far and the exception is rethrown. State fields are set right
            // after their step so that the flags match what was actually added.
            try
            {
                X509Certificate2 certificate;
                using (RSACryptoServiceProvider key = Scep.MachineKey(state.KeyContainer, true, false))
                {
                    // SCEP enrollment. GetCACert fetches the RA certificate the request is built
                    // for. The transaction id is the hex SHA-256 of the public key info, and the
                    // sender nonce is 16 random bytes. The signed PKCSReq carries a CSR with the
                    // identity and the one-use challenge. The CertRep reply is read with the
                    // signer, the RA certificate and the public key info, and the issued
                    // certificate is joined with the private key.
                    var ra = new X509Certificate2(Scep.Fetch(scep + "?operation=GetCACert", null, null));
                    byte[] spki = Scep.SubjectPublicKeyInfo(key);
                    byte[] digest, nonce = new byte[16];
                    using (var hash = SHA256.Create()) digest = hash.ComputeHash(spki);
                    using (var random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
                    var signer = Scep.Signer(key, state.Identity);
                    byte[] request = Scep.PkcsReq(Scep.CertificateRequest(key, state.Identity, (string)setup["challenge"]), ra, signer, Scep.Hex(digest), nonce);
                    certificate = Scep.CertRep(Scep.Fetch(scep + "?operation=PKIOperation", request, "application/x-pki-message"), signer, ra, spki).CopyWithPrivateKey(key);
                }
                Machine.AddMachineCertificate(certificate, state.Brand);
                state.MachineThumbprint = certificate.Thumbprint;
                state.IssuerThumbprint = issuer.Thumbprint;
                state.RootThumbprint = root.Thumbprint;
                // The issuer and root are added only when the machine stores lack them, and the
                // Added flags record this, so Uninstall never removes a certificate that was there
                // before.
                if (!Machine.HasCertificate(StoreName.CertificateAuthority, issuer.Thumbprint)) { Machine.AddIntermediate(issuer); state.IssuerAdded = true; }
                if (!Machine.HasCertificate(StoreName.Root, root.Thumbprint)) { Machine.AddRestrictedRoot(root, state.Brand); state.RootAdded = true; }

                progress("Setting up the VPN.");
                // AddVpn takes the issuer as a file; the temporary copy is deleted whether or not
                // AddVpn succeeds.
                string issuerFile = Path.GetTempFileName();
                File.WriteAllBytes(issuerFile, issuer.RawData);
                try { Machine.AddVpn(state.Connection, (string)setup["server"], issuerFile); }
                finally { File.Delete(issuerFile); }
                // The previous value is kept for uninstall. The change flag is set for any
                // previous value other than 1, and only then does Uninstall restore it.
                state.SmartNameResolutionBefore = Machine.SetSmartNameResolutionOff();
                state.SmartNameResolutionChanged = state.SmartNameResolutionBefore != 1;
                Machine.AddKeepConnectedTask(state.Connection);
                // The token is saved before the report task is added.
                Posture.SaveToken(token);
                Machine.AddReportTask();
                Machine.AddShortcuts(state.Brand);
                Machine.Register(state.Brand, state.Connection, state.Portal);
                // Saved last, so a stored record means every step above completed.
                state.Save();
            }
            catch
            {
                Uninstall(state, progress);
                throw;
            }

            progress("Connecting.");
            string detail;
            // The connect result is ignored, so a failed first connect does not undo the install.
            Machine.Connect(state.Connection, out detail);
            return state;
        }

        /// <summary>Puts the PC back as it was before Install, as far as the state records what Install did.</summary>
        public static void Uninstall(State state, Action<string> progress)
        {
            // Each step works from the recorded state. Smart name resolution and the CA
            // certificates are touched only when the flags show Install changed them, while the
            // machine certificate, the key container and the token files are removed every time.
            progress("Removing the VPN.");
            Machine.RemoveVpn(state.Connection);
            Machine.RemoveKeepConnectedTask();
            Machine.RemoveReportTask();
            Machine.RemoveShortcuts(state.Brand);
            if (state.SmartNameResolutionChanged) Machine.RestoreSmartNameResolution(state.SmartNameResolutionBefore);

            progress("Removing the certificates.");
            Machine.RemoveCertificate(StoreName.My, state.MachineThumbprint);
            if (state.IssuerAdded) Machine.RemoveCertificate(StoreName.CertificateAuthority, state.IssuerThumbprint);
            if (state.RootAdded) Machine.RemoveCertificate(StoreName.Root, state.RootThumbprint);
            Scep.DeleteMachineKey(state.KeyContainer, false);
            Posture.DeleteToken();
            Machine.Unregister();
            State.Delete();
        }
    }

    /// <summary>
    /// Sends each command line to a report, self-test, uninstall, preview or store path.
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Set before any branch, so every path that makes HTTPS requests uses these protocols.
            UseModernTls();
            // The report and self-test switches run before visual styles are set up and never open
            // the store window. Each switch needs its exact argument count.
            if (args.Length == 1 && args[0] == "--report") return Posture.Report();
            if (args.Length == 1 && args[0] == "--self-test-ble") { Console.WriteLine(Ble.Probe()); return 0; }
            if (args.Length == 2 && args[0] == "--self-test-report")
            {
                string problem;
                int events;
                // Writes its baselines to state.json and state.next in the given folder and prints
                // either the report JSON or NO REPORT with the problem.
                Console.WriteLine(Posture.BuildReport("EldeLio", Path.Combine(args[1], "state.json"), Path.Combine(args[1], "state.next"),
                    out problem, out events) ?? "NO REPORT: " + problem);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--self-test-fetch")
            {
                // Exit code 0 for a non-empty reply, 3 for an empty one, and 2 on any exception,
                // with its type and messages written to standard error.
                try { return Scep.Fetch(args[1], null, null).Length != 0 ? 0 : 3; }
                catch (Exception problem) { Console.Error.WriteLine(problem.GetType().Name + " " + problem.Message + " " + problem.InnerException?.Message); return 2; }
            }
            if (args.Length == 2 && args[0] == "--self-test") return SelfTest(args[1]);
            // Deletes the named machine key container, such as one kept by a self-test run that
            // set OU_SELF_TEST_KEY.
            if (args.Length == 2 && args[0] == "--self-test-forget") { Scep.DeleteMachineKey(args[1], false); return 0; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Uninstall needs administrator rights. Without them, the program starts itself again
            // elevated with the same arguments, and this process returns.
            if (args.Length == 1 && args[0] == "--uninstall")
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator) ? Uninstall() : Elevate(args);
            if (args.Length == 2 && args[0] == "--preview") return Preview(args[1]);
            return StoreApplication.Run(args);
        }

        /// <summary>
        /// Restarts this executable through the shell with the runas verb, quoting any argument
        /// that contains a space; for example, --preview C:\My Shots\a.png becomes --preview "C:\My
        /// Shots\a.png". Returns 1 when the start throws Win32Exception, as when the elevation
        /// prompt is declined, and 0 once the process has started, without waiting for it.
        /// </summary>
        public static int Elevate(string[] args)
        {
            try
            {
                string arguments = string.Join(" ", Array.ConvertAll(args, a => a.IndexOf(' ') >= 0 ? "\"" + a + "\"" : a));
                Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, arguments) { UseShellExecute = true, Verb = "runas" });
                return 0;
            }
            catch (System.ComponentModel.Win32Exception) { return 1; }
        }

        private static void UseModernTls()
        {
            // TLS 1.3 is requested along with 1.2; if the framework rejects that value with
            // NotSupportedException, TLS 1.2 alone is used.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch (NotSupportedException) { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        }

        /// <summary>
        /// Renders the store form to a PNG without showing it on screen. The form is placed at
        /// -4000,-4000 and kept out of the taskbar, shown so that it lays out, given a DoEvents
        /// pass to paint, and then its client area is copied with DrawToBitmap.
        /// </summary>
        private static int Preview(string file, bool launcher = false)
        {
            using (Form f = launcher ? new StoreForm(true) : new StoreForm(true))
            {
                f.StartPosition = FormStartPosition.Manual;
                f.Location = new System.Drawing.Point(-4000, -4000);
                f.ShowInTaskbar = false;
                f.Show();
                Application.DoEvents();
                using (var bmp = new System.Drawing.Bitmap(f.ClientSize.Width, f.ClientSize.Height))
                {
                    f.DrawToBitmap(bmp, new System.Drawing.Rectangle(System.Drawing.Point.Empty, f.ClientSize));
                    bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            return 0;
        }

        /// <summary>
        /// Does the same off-screen rendering as Preview, with the form settings set in an
        /// initializer.
        /// </summary>
        private static int PreviewSetup(string file)
        {
            using (var form = new StoreForm(true) { StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(-4000, -4000), ShowInTaskbar = false })
            {
                form.Show();
                Application.DoEvents();
                using (var bmp = new System.Drawing.Bitmap(form.ClientSize.Width, form.ClientSize.Height))
                {
                    form.DrawToBitmap(bmp, new System.Drawing.Rectangle(System.Drawing.Point.Empty, form.ClientSize));
                    bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            return 0;
        }

        /// <summary>
        /// With no install record, the registration is still removed and 0 is returned. Declining
        /// the confirmation returns 1 with nothing changed. After a confirmed removal, the program
        /// folder is scheduled for later deletion.
        /// </summary>
        private static int Uninstall()
        {
            State state = State.Load();
            if (state == null)
            {
                MessageBox.Show("QuareTia is not set up on this PC.", "QuareTia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Machine.Unregister();
                return 0;
            }
            if (MessageBox.Show("Remove " + state.Brand + " from this PC? Its VPN protection stops right away.\n\nTo stop billing for this PC, also delete it in the portal.",
                    state.Brand, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return 1;
            // There is no progress display here, so the callback ignores its messages.
            Installer.Uninstall(state, msg => { });
            Machine.RemoveProgramFolderLater();
            MessageBox.Show(state.Brand + " was removed from this PC.", state.Brand, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        /// <summary>
        /// Runs the SCEP self-test; any exception writes its type and message to error.txt in the
        /// folder and returns 2.
        /// </summary>
        private static int SelfTest(string folder)
        {
            try { return SelfTestSteps(folder); }
            catch (Exception problem)
            {
                File.WriteAllText(Path.Combine(folder, "error.txt"), problem.GetType().Name + " " + problem.Message);
                return 2;
            }
        }

        /// <summary>
        /// A two-run test of the SCEP messages, using files in the folder. The first run writes the
        /// CSR, the PKCSReq, the signer certificate and the transaction id. Once reply.der exists,
        /// a second run with the same key reads it and writes issued.der. Setting OU_SELF_TEST_KEY
        /// fixes the key name and keeps the key, so the second run can find it; without it, each
        /// run uses a fresh name.
        /// </summary>
        private static int SelfTestSteps(string folder)
        {
            var ra = new X509Certificate2(File.ReadAllBytes(Path.Combine(folder, "ra.der")));
            string name = Environment.GetEnvironmentVariable("OU_SELF_TEST_KEY") ?? ("self-test-" + Guid.NewGuid());
            bool keep = Environment.GetEnvironmentVariable("OU_SELF_TEST_KEY") != null;
            using (var key = Scep.MachineKey(name, keep, false))
            {
                byte[] spki = Scep.SubjectPublicKeyInfo(key);
                string reply = Path.Combine(folder, "reply.der");
                string signer = Path.Combine(folder, "signer.der");
                if (File.Exists(reply)) // second run: decrypt what the first run produced with the same key
                {
                    var signerCert = new X509Certificate2(File.ReadAllBytes(signer)).CopyWithPrivateKey(key);
                    var issued = Scep.CertRep(File.ReadAllBytes(reply), signerCert, ra, spki);
                    File.WriteAllBytes(Path.Combine(folder, "issued.der"), issued.RawData);
                    return 0;
                }
                // A fixed identity and challenge, and below a nonce of sixteen 7 bytes, take the
                // place of the values that Install gets from the server.
                byte[] csr = Scep.CertificateRequest(key, "abcdefghijklmnopqrstuvwxyz", "Test_challenge-0123456789abcdefghijklmnopqr");
                var s = Scep.Signer(key, "abcdefghijklmnopqrstuvwxyz");
                byte[] digest;
                using (var hash = SHA256.Create()) digest = hash.ComputeHash(spki);
                byte[] request = Scep.PkcsReq(csr, ra, s, Scep.Hex(digest), Enumerable.Repeat((byte)7, 16).ToArray());
                File.WriteAllBytes(Path.Combine(folder, "csr.der"), csr);
                File.WriteAllBytes(Path.Combine(folder, "request.der"), request);
                File.WriteAllBytes(signer, s.RawData);
                File.WriteAllText(Path.Combine(folder, "transaction.txt"), Scep.Hex(digest));
            }
            return 0;
        }
    }
}
