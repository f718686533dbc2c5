// Stand-in for the WinRT Bluetooth LE types that Ble.cs uses (Windows.Devices.Bluetooth.Advertisement,
// Windows.Storage.Streams, Windows.Foundation), only the members it calls. There is no radio here: the watcher
// "hears" the advertisements listed in the file named by the environment variable OU_BLE_RADIO, one a line:
//   ADDRESS MANUFACTURER SERVICES SECTIONS
// ADDRESS in hex (colons allowed); MANUFACTURER a list of COMPANY:HEXDATA, SERVICES a list of UUIDs, SECTIONS a
// list of TYPE:HEXDATA (COMPANY and TYPE in hex), each list comma-separated or "-" when empty. Lines starting with
// # are comments. When the variable is unset, nothing is heard.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Windows.Foundation {
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams {
    public interface IBuffer {
        uint Length { get; }
    }

    sealed class Buffer : IBuffer {
        public readonly byte[] Bytes;
        public Buffer(byte[] bytes) { Bytes = bytes; }
        public uint Length { get { return (uint)Bytes.Length; } }
    }

    public sealed class DataReader {
        readonly byte[] bytes;
        int position;
        DataReader(byte[] bytes) { this.bytes = bytes; }
        public static DataReader FromBuffer(IBuffer buffer) { return new DataReader(((Buffer)buffer).Bytes); }
        public void ReadBytes(byte[] value) {
            Array.Copy(bytes, position, value, 0, value.Length);
            position += value.Length;
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement {
    using Windows.Foundation;
    using Windows.Storage.Streams;

    public sealed class BluetoothLEManufacturerData {
        public ushort CompanyId { get; set; }
        public IBuffer Data { get; set; }
    }

    public sealed class BluetoothLEAdvertisementDataSection {
        public byte DataType { get; set; }
        public IBuffer Data { get; set; }
    }

    public sealed class BluetoothLEAdvertisement {
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();
        public IList<Guid> ServiceUuids { get; } = new List<Guid>();
        public IList<BluetoothLEAdvertisementDataSection> DataSections { get; } = new List<BluetoothLEAdvertisementDataSection>();
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs {
        public ulong BluetoothAddress { get; set; }
        public BluetoothLEAdvertisement Advertisement { get; set; }
    }

    public sealed class BluetoothLEAdvertisementWatcher {
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start() {
            string file = Environment.GetEnvironmentVariable("OU_BLE_RADIO");
            if (string.IsNullOrEmpty(file)) return;
            foreach (string line in File.ReadAllLines(file)) {
                string[] field = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (field.Length < 4 || field[0].StartsWith("#")) continue;
                var ad = new BluetoothLEAdvertisement();
                foreach (string[] pair in List(field[1]))
                    ad.ManufacturerData.Add(new BluetoothLEManufacturerData { CompanyId = Convert.ToUInt16(pair[0], 16), Data = Hex(pair[1]) });
                foreach (string[] uuid in List(field[2])) ad.ServiceUuids.Add(new Guid(uuid[0]));
                foreach (string[] pair in List(field[3]))
                    ad.DataSections.Add(new BluetoothLEAdvertisementDataSection { DataType = Convert.ToByte(pair[0], 16), Data = Hex(pair[1]) });
                Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs { BluetoothAddress = Convert.ToUInt64(field[0].Replace(":", ""), 16), Advertisement = ad });
            }
        }

        public void Stop() { }

        static IEnumerable<string[]> List(string field) {
            return field == "-" ? new string[0][] : field.Split(',').Select(item => item.Split(':'));
        }

        static IBuffer Hex(string text) {
            return new Buffer(Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(i * 2, 2), 16)).ToArray());
        }
    }
}
