using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using Microsoft.Win32.SafeHandles;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;
using System.Web;
namespace EldeLio.Setup {
    /// <summary>
    /// What this build installs and what it is allowed to take over.
    ///
    /// OWNERSHIP: the settings store physically holds one agent's configuration. Naming this product
    /// "EldeLio" on top of another product's settings silently re-pointed that other product's
    /// uninstaller at this one, and could make it read or delete the other product's data. Rebranding is
    /// reserved for installations that already belong to this product.
    /// </summary>
    internal static class Brand {
        public const string Name = "Family Safe VPN";
        public const string Key = "FamilySafeVPN";
        public const string LocalKey = "FamilySafeVPNDesktop";
        /// <summary>
        /// Major.minor.build of this assembly, for example 2.4.1.
        /// </summary>
        public static string Version { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); } }
        /// <summary>Names this installer has used, so it recognises and migrates its own installations.</summary>
        public static readonly string[] Known = { "EldeLio", "Family Safe VPN" };
    }
    /// <summary>
    /// What this install did, so the opposite action can put the machine back exactly as it was.
    /// Everything here is owned by this installer: a certificate is only removed if this install added
    /// it, a shortcut only if this install made it.
    /// </summary>
    public sealed class State {
        /// <summary>
        /// Format version of install.json.
        /// </summary>
        public int Version { get; set; } = 1;
        public string Brand { get; set; }
        /// <summary>
        /// The tunnel that is actually enrolled on this machine. Disconnect reads it from here, so
        /// removing a session can never take down a different tunnel.
        /// </summary>
        public string Connection { get; set; }
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string Identity { get; set; }
        public string Portal { get; set; }
        public string KeyContainer { get; set; }
        public string MachineThumbprint { get; set; }
        public string IssuerThumbprint { get; set; }
        /// <summary>
        /// True only when this install added the issuer. A certificate that was already present is
        /// not counted as this install's.
        /// </summary>
        public bool IssuerAdded { get; set; }
        public string RootThumbprint { get; set; }
        public bool RootAdded { get; set; }
        /// <summary>
        /// The value before this install. Null means the value did not exist, so restoring it
        /// deletes the value.
        /// </summary>
        public int? SmartNameResolutionBefore { get; set; }
        public bool SmartNameResolutionChanged { get; set; }
        public DateTime InstalledAt { get; set; }

        internal static string FilePath { get { return Path.Combine(Machine.DataFolder, "install.json"); } }

        /// <summary>
        /// Returns null when no install file exists. A malformed file throws.
        /// </summary>
        public static State Load() {
            if (!File.Exists(FilePath)) return null;
            return new JavaScriptSerializer().Deserialize<State>(File.ReadAllText(FilePath));
        }
        public void Save() {
            StoreApplication.SaveState(new JavaScriptSerializer().Serialize(this));
        }
        /// <summary>
        /// Does nothing when the file is absent.
        /// </summary>
        public static void Delete() { if (File.Exists(FilePath)) File.Delete(FilePath); }
    }
}
