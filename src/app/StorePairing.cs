using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace EldeLio.Setup {
 static class StoreProtocol {
  public static readonly Regex Capability = new Regex("^[A-Za-z0-9_-]{43}$");
  public static string BrandId(IDictionary<string, object> approval) { throw new NotImplementedException(); }
  public static string BrandName(string id) { throw new NotImplementedException(); }
 }
 sealed class StorePairing {
  public string Code { get; set; }
  public string BrowserUri { get; set; }
  public string ApprovedDeviceId { get; set; }
  public bool CanResume { get { throw new NotImplementedException(); } }
  public bool NeedsDeviceRecovery { get { throw new NotImplementedException(); } }
  public static StorePairing Start() { throw new NotImplementedException(); }
  public static StorePairing Restore() { return null; }
  public static void Forget() { }
  public Task<IDictionary<string, object>> Wait(CancellationToken cancel, Action<string> progress) { throw new NotImplementedException(); }
 }
}
