/*
 * Runs the program's own entry point in-process through Run, which the other test classes also use
 * to run command lines. The tests here check the preview picture and the window's side panel, the
 * naming of Bluetooth trackers and the DER encoding helpers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EldeLio.Setup;
using Windows.Devices.Bluetooth.Advertisement;
using Xunit;

public class StartTests
{
    /// <summary>
    /// Finds the entry point through Der's assembly and passes args as its one string[] argument;
    /// the result is cast to int, so Main must return int.
    /// </summary>
    public static int Run(params string[] args) { return (int)typeof(Der).Assembly.EntryPoint.Invoke(null, new object[] { args }); }

    [Fact]
    public void TheWindowOpensWithItsSidePicture()
    {
        string file = Path.Combine(Path.GetTempPath(), "quaretia-preview-" + Guid.NewGuid() + ".png");
        // The preview is saved as a PNG that must be 790 by 550 pixels.
        Assert.Equal(0, Run("--preview", file));
        using (var picture = new Bitmap(file)) Assert.Equal(new Size(790, 550), picture.Size);
        File.Delete(file);
        using (var form = new StoreForm(true))
        {
            // Exactly one panel may be docked left; its pixel at (150, 5) must have a green value
            // from 70 to 100.
            var side = form.Controls.OfType<Panel>().Single(p => p.Dock == DockStyle.Left);
            using (var picture = new Bitmap(side.Width, side.Height))
            {
                side.DrawToBitmap(picture, new Rectangle(Point.Empty, side.Size));
                Assert.InRange(picture.GetPixel(150, 5).G, 70, 100);
            }
        }
    }

    [Fact]
    public void ClassifyNamesEachTrackerAndNothingElse()
    {
        string radio = Path.GetTempFileName();
        // Each line is one advertisement: address, manufacturer data, service UUID and service
        // data, with a dash for none. With OU_BLE_RADIO set, Start replays the file, and the check
        // right after it relies on Received having fired for every line by then.
        File.WriteAllLines(radio, new[] {
            "01 004C:1219AABB - -", "02 004C:1005AABB - -", "03 - 0000feed-0000-1000-8000-00805f9b34fb -",
            "04 - 0000fd84-0000-1000-8000-00805f9b34fb -", "05 - 0000fd5a-0000-1000-8000-00805f9b34fb -",
            "06 - 0000fe65-0000-1000-8000-00805f9b34fb -", "07 - 0000180f-0000-1000-8000-00805f9b34fb -",
            "08 - - 16:AAFE40", "09 - - 16:AAFE41", "0A - - 16:AAFE10", "0B - - 09:AAFE40", "0C 0006:1219 - -" });
        var heard = new List<string>();
        var watcher = new BluetoothLEAdvertisementWatcher();
        watcher.Received += (sender, e) => heard.Add(Ble.Classify(e.Advertisement));
        Environment.SetEnvironmentVariable("OU_BLE_RADIO", radio);
        try { watcher.Start(); }
        finally { Environment.SetEnvironmentVariable("OU_BLE_RADIO", null); File.Delete(radio); }
        Assert.Equal(new[] { "Apple Find My accessory", null, "Tile tracker", "Tile tracker", "Samsung SmartTag", "Chipolo tracker", null,
            "Google Find Hub tracker", "Google Find Hub tracker", null, null, null }, heard);
    }

    [Fact]
    public void DerWritesLongLengthsUnsignedIntegersAndOids()
    {
        // A length of 200 takes the long form 0x81 and one byte; 300 takes 0x82 and the two bytes
        // 0x01 0x2C.
        Assert.Equal(new byte[] { 0x04, 0x81, 200 }, Der.OctetString(new byte[200]).Take(3));
        Assert.Equal(new byte[] { 0x04, 0x82, 0x01, 0x2C }, Der.OctetString(new byte[300]).Take(4));
        // Leading zeros are dropped, but 0x80 has its top bit set, so one 0x00 is kept; an
        // all-zero input becomes a single 0x00.
        Assert.Equal(new byte[] { 0x02, 0x02, 0x00, 0x80 }, Der.UnsignedInteger(new byte[] { 0, 0, 0x80 }));
        Assert.Equal(new byte[] { 0x02, 0x01, 0x00 }, Der.UnsignedInteger(new byte[] { 0, 0 }));
        // The first two arcs pack into 0x2A (40 × 1 + 2); 840 becomes 0x86 0x48 and 113549 becomes
        // 0x86 0xF7 0x0D in base 128.
        Assert.Equal(new byte[] { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x09, 0x07 }, Der.Oid("1.2.840.113549.1.9.7"));
    }
}
