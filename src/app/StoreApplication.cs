/*
 * Runs as one of two processes: a normal launch shows StoreForm, while a relaunch with
 * "--configure CODE" does the elevated installation. ConfigureCode links the two by starting this
 * program again under the runas verb and returning the child's exit code, which Configure sets
 * from the constants below.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EldeLio.Setup {
 static class StoreApplication {
  /// <summary>
  /// These are Windows Installer exit codes: user cancel, fatal failure, product already present,
  /// and another install running.
  /// </summary>
  const int InstallCanceled = 1602, InstallFailed = 1603, AlreadyInstalled = 1638, InstallAlreadyRunning = 1618;
  public static int Run(string[] args) {
   // Any other arguments open the window, and the process returns 0 once it closes.
   if (args.Length == 2 && args[0] == "--configure") return Configure(args[1]);
   Application.Run(new StoreForm());
   return 0;
  }
  /// <summary>The elevated half of ConfigureCode: one configuration at a time, and only on a PC that has none.</summary>
  static int Configure(string code) {
   using (var setup = new Mutex(false, @"Global\QuareTiaDesktopSetup")) {
    // WaitOne(0) does not wait, so a concurrent configuration gets 1618 at once, and the finally
    // below runs only when the mutex is held.
    if (!setup.WaitOne(0)) return InstallAlreadyRunning;
    try {
     if (State.Load() != null) return AlreadyInstalled;
     Installer.Install(code, message => { });
     return 0;
    } catch (Exception) { return InstallFailed; }
    finally { setup.ReleaseMutex(); }
   }
  }
  public static State PublicState() {
   string brand = Machine.Registered("DisplayName");
   return brand == null ? null : new State { Brand = brand, Connection = Machine.Registered("Connection"), Portal = Machine.Registered("Portal") };
  }
  public static void SaveState(string json) { Directory.CreateDirectory(Machine.DataFolder); File.WriteAllText(State.FilePath, json); }
  public static void OpenPortal(string url) { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
  public static async Task<int> ConfigureCode(string code, Action<string> progress, CancellationToken cancel) {
   Machine.CopyProgram();
   progress("Configuring this PC. Windows asks for your permission first.");
   try {
    // The child process reaches Configure through Run.
    using (var configure = Process.Start(new ProcessStartInfo(Machine.ProgramPath, "--configure " + code) { UseShellExecute = true, Verb = "runas" })) {
     await Task.Run(() => configure.WaitForExit(), cancel);
     return configure.ExitCode;
    }
   } catch (Win32Exception refused) when (refused.NativeErrorCode == 1223) { return InstallCanceled; }
  }
  public static Task<int> ConfigureApproved(IDictionary<string, object> approval, Action<string> progress, CancellationToken cancel) { return ConfigureCode((string)approval["capability"], progress, cancel); }
  /// <summary>The older website setup of this brand, if this PC has it.</summary>
  public static string LegacyInstallation() {
   // The key is opened read-only, and the result is null when the key is missing or DisplayName is
   // not a string.
   using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Machine.UninstallKey + Brand.Key, false)) return key?.GetValue("DisplayName") as string;
  }
 }
}
