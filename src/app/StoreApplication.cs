using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EldeLio.Setup {
 static class StoreApplication {
  public static int Run(string[] args) {
   if (args.Length == 2 && args[0] == "--configure") throw new NotImplementedException();
   Application.Run(new StoreForm());
   return 0;
  }
  public static State PublicState() {
   string brand = Machine.Registered("DisplayName");
   return brand == null ? null : new State { Brand = brand, Connection = Machine.Registered("Connection"), Portal = Machine.Registered("Portal") };
  }
  public static void SaveState(string json) { Directory.CreateDirectory(Machine.DataFolder); File.WriteAllText(Path.Combine(Machine.DataFolder, "install.json"), json); }
  public static void OpenPortal(string url) { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
  public static Task<int> ConfigureCode(string code, Action<string> progress, CancellationToken cancel) { throw new NotImplementedException(); }
  public static Task<int> ConfigureApproved(IDictionary<string, object> approval, Action<string> progress, CancellationToken cancel) { throw new NotImplementedException(); }
  public static string LegacyInstallation() { throw new NotImplementedException(); }
 }
}
