/*
 * Listens to Bluetooth LE advertisements for a fixed number of seconds and keeps, for each
 * address, the last kind that Classify returned other than null. Writes and the final copy both
 * take the lock on the dictionary.
 */
using System.Collections.Generic;
using System.Threading;
using Windows.Devices.Bluetooth.Advertisement;
namespace EldeLio.Setup {
    static partial class Ble {
        /// <summary>Listens for the given time and returns what each tracker-like address announced.</summary>
        static Dictionary<ulong, string> Listen(int seconds) {
            Dictionary<ulong, string> found = new Dictionary<ulong, string>();
            BluetoothLEAdvertisementWatcher watcher = new BluetoothLEAdvertisementWatcher();
            watcher.Received += (sender, e) => {
                string kind = Classify(e.Advertisement);
                if (kind != null) lock (found) found[e.BluetoothAddress] = kind;
            };
            watcher.Start();
            // The calling thread only sleeps here; advertisements reach the handler above while it
            // waits.
            Thread.Sleep(seconds * 1000);
            watcher.Stop();
            // The copy is made under the lock, so a handler that runs after Stop cannot change the
            // dictionary the caller gets.
            lock (found) return new Dictionary<ulong, string>(found);
        }
    }
}
