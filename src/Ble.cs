using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;
namespace EldeLio.Setup {
    /// <summary>
    /// Hears Bluetooth trackers the way anyone can - from their advertisements, which carry vendor
    /// identifiers and a RANDOM, rotating address that cannot be read back to the device. So the only
    /// honest way to recognise a tracker is the rhythm: one heard repeatedly, for a while, in more than
    /// one place, while following the child around. The address is never kept; only a salted fingerprint
    /// of it, and that is deleted two days after it was last heard. A device that is not a tracker is
    /// never identified at all.
    /// </summary>
    static partial class Ble {
        /// <summary>
        /// One scan listens for 20 seconds. A fingerprint is reported only after at least 4 scans,
        /// at least 60 minutes between its first and last sighting, and 2 distinct places.
        /// </summary>
        const int ScanSeconds = 20;
        const int NeededScans = 4;
        const int NeededMinutes = 60;
        const int NeededPlaces = 2;

        /// <summary>
        /// History of one fingerprint. First is set once, when it is first heard; Last and Scans
        /// change on every hearing. Reported holds the UTC days (yyyyMMdd) already reported, so one
        /// tracker is reported at most once a day.
        /// </summary>
        sealed class Tracker {
            public string Product { get; set; }
            public long First { get; set; }
            public long Last { get; set; }
            public int Scans { get; set; }
            public List<string> Places { get; set; } = new List<string>();
            public List<string> Reported { get; set; } = new List<string>();
        }

        sealed class Store {
            public string Salt { get; set; }
            public Dictionary<string, Tracker> Trackers { get; set; } = new Dictionary<string, Tracker>();
        }

        static string StorePath { get { return Path.Combine(Machine.DataFolder, "trackers.json"); } }

        /// <summary>
        /// A missing, unreadable or incomplete store starts over with a new random salt. Every
        /// earlier fingerprint then stops matching, and all histories restart.
        /// </summary>
        static Store Load() {
            try {
                if (File.Exists(StorePath)) {
                    Store s = new JavaScriptSerializer().Deserialize<Store>(File.ReadAllText(StorePath));
                    if (s != null && !string.IsNullOrEmpty(s.Salt) && s.Trackers != null) return s;
                }
            } catch { }
            byte[] salt = new byte[16]; using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(salt);
            return new Store { Salt = Convert.ToBase64String(salt) };
        }

        /// <summary>
        /// Salted SHA-256 cut to its first 8 bytes, so always 16 lowercase hex characters. Without
        /// the salt, a fingerprint cannot be matched by hashing candidate addresses or network
        /// names.
        /// </summary>
        static string Code(Store store, string text) {
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(store.Salt + "|" + text)).Take(8).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// The place is the hashed name of the connected Wi-Fi network, so no network name is
        /// stored. No Wi-Fi, or any failure, gives the single place "no-wifi", which counts as one
        /// place.
        /// </summary>
        static string Place(Store store) {
            try {
                foreach (string raw in Machine.Run("netsh.exe", "wlan show interfaces", 15000, true, null).Output.Split('\n')) {
                    string line = raw.Trim();
                    // Takes the "SSID : name" line from netsh's interface list and skips BSSID
                    // lines.
                    if (line.StartsWith("SSID") && !line.StartsWith("SSID name") && line.IndexOf(':') > 0 && !line.StartsWith("BSSID")) {
                        string net = line.Substring(line.IndexOf(':') + 1).Trim();
                        if (net.Length > 0) return Code(store, "net:" + net);
                    }
                }
            } catch { }
            return Code(store, "no-wifi");
        }

        /// <summary>
        /// Scans once and remembers what was heard. Returns tracker sightings worth reporting, as the
        /// child-activity events the agent uploads.
        /// </summary>
        public static List<Dictionary<string, object>> Scan() {
            List<Dictionary<string, object>> seen = new List<Dictionary<string, object>>();
            try {
                // Listening comes first and blocks for the whole scan, before the store is read.
                Dictionary<ulong, string> found = Listen(ScanSeconds);

                Store store = Load();
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                string place = Place(store);
                foreach (KeyValuePair<ulong, string> hit in found) {
                    string id = Code(store, "dev:" + hit.Key);
                    Tracker t;
                    // A new fingerprint starts with First = now, so its minutes grow only on later
                    // scans.
                    if (!store.Trackers.TryGetValue(id, out t)) store.Trackers[id] = t = new Tracker { Product = hit.Value, First = now };
                    t.Last = now; t.Scans++;
                    // At most 20 places are kept per fingerprint, while the threshold needs only
                    // 2.
                    if (!t.Places.Contains(place) && t.Places.Count < 20) t.Places.Add(place);
                    // Whole minutes between first and last sighting: 3,659 seconds gives 60.
                    int minutes = (int)((t.Last - t.First) / 60);
                    string day = DateTime.UtcNow.ToString("yyyyMMdd");
                    // All conditions must hold. Because of the day check, a tracker that stays
                    // around is reported again on each new UTC day, not on each scan.
                    if (t.Scans >= NeededScans && minutes >= NeededMinutes && t.Places.Count >= NeededPlaces && !t.Reported.Contains(day)) {
                        t.Reported.Add(day);
                        // The key is the same for one tracker on one day. Minutes are capped at
                        // 100000 in the report.
                        seen.Add(new Dictionary<string, object> {
                            { "key", "tracker:" + id + ":" + day }, { "kind", "tracker_nearby" }, { "at", now },
                            { "detail", new Dictionary<string, object> { { "product", t.Product }, { "minutes", Math.Min(minutes, 100000) }, { "places", t.Places.Count } } } });
                    }
                }

                // Forget what stopped being heard.
                foreach (string id in store.Trackers.Where(x => now - x.Value.Last > 48 * 3600).Select(x => x.Key).ToList()) store.Trackers.Remove(id);
                while (store.Trackers.Count > 300) store.Trackers.Remove(store.Trackers.OrderBy(x => x.Value.Last).First().Key);

                // The store is saved only after pruning. Fingerprints unheard for more than 48
                // hours are dropped, then the least recently heard go until 300 remain. Any
                // exception skips the save.
                Directory.CreateDirectory(Machine.DataFolder);
                File.WriteAllText(StorePath, new JavaScriptSerializer().Serialize(store), Encoding.UTF8);
            } catch { }
            // On failure, returns whatever was collected before it, possibly nothing.
            return seen;
        }

        /// <summary>What this machine can hear, for the support bundle and the onscreen report.</summary>
        public static string Probe() {
            try {
                Dictionary<ulong, string> found = Listen(ScanSeconds);
                StringBuilder sb = new StringBuilder("tracker-like advertisements heard: " + found.Count);
                // One line per product, with how many distinct addresses announced it.
                foreach (var group in found.Values.GroupBy(v => v)) sb.Append(Environment.NewLine + "  " + group.Key + " x" + group.Count());
                return sb.ToString();
            } catch (Exception ex) {
                return "Bluetooth scan unavailable (" + ex.GetType().Name + ")";
            }
        }

        static byte[] Bytes(IBuffer buffer) {
            byte[] b = new byte[buffer.Length];
            DataReader.FromBuffer(buffer).ReadBytes(b);
            return b;
        }

        /// <summary>What an advertisement says, if anything.</summary>
        public static string Classify(BluetoothLEAdvertisement ad) {
            // Apple's FindMy accessories announce under company 0x004C with type 0x12 0x19.
            foreach (BluetoothLEManufacturerData m in ad.ManufacturerData) {
                if (m.CompanyId == 0x004C) {
                    byte[] d = Bytes(m.Data);
                    // Two bytes are the least needed to read the type.
                    if (d.Length >= 2 && d[0] == 0x12 && d[1] == 0x19) return "Apple Find My accessory";
                }
            }
            foreach (Guid service in ad.ServiceUuids) {
                string hex = service.ToString().Replace("-", "").ToUpperInvariant();
                // A 16-bit UUID on the Bluetooth base UUID sits at hex positions 4 to 7 of the
                // 32-digit form.
                if (hex.Length < 8) continue;
                switch (hex.Substring(4, 4)) {
                    case "FEED": case "FD84": return "Tile tracker";
                    case "FD5A": return "Samsung SmartTag";
                    case "FE65": return "Chipolo tracker";
                }
            }
            foreach (BluetoothLEAdvertisementDataSection s in ad.DataSections) {
                if (s.DataType != 0x16) continue;                    // 0x16 = service data, 2-byte UUID
                byte[] d = Bytes(s.Data);
                // The 16-bit UUID arrives low byte first.
                if (d.Length < 3 || d[0] != 0xAA || d[1] != 0xFE) continue;   // Google's service UUID
                if (d[2] == 0x40 || d[2] == 0x41) return "Google Find Hub tracker";
            }
            return null;
        }
    }
}
