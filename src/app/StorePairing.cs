/*
 * Speaks the vendor's JSON API and keeps the handshake that lets this PC join an account. Start
 * asks the API for a request and stores it under local application data. Wait then polls with the
 * stored secret until the browser approves, and its answer carries the capability that
 * ConfigureApproved installs. Restore and Forget let a request survive a restart or be dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace EldeLio.Setup {
 /// <summary>The vendor's API as the desktop app speaks it.</summary>
 static class StoreProtocol {
  /// <summary>
  /// A match is exactly 43 characters of the URL-safe base64 alphabet, which is the length of 32
  /// bytes without padding.
  /// </summary>
  public static readonly Regex Capability = new Regex("^[A-Za-z0-9_-]{43}$");
  /// <summary>The API's base address: the setting OU_API, else the vendor's.</summary>
  public static string Api { get { return Environment.GetEnvironmentVariable("OU_API") ?? "https://app.vendor.example/"; } }
  public static string BrandId(IDictionary<string, object> approval) { return approval["brand"] as string; }
  /// <summary>
  /// Known names are compared with their spaces removed, so the id "AcmeHome" finds "Acme Home"; an
  /// unknown id falls back to Brand.Name.
  /// </summary>
  public static string BrandName(string id) { return Array.Find(Brand.Known, known => known.Replace(" ", "") == id) ?? Brand.Name; }
  public static Dictionary<string, object> Post(string path, IDictionary<string, object> body) {
   var json = new JavaScriptSerializer();
   byte[] answer = Scep.Fetch(Api + path, Encoding.UTF8.GetBytes(json.Serialize(body)), "application/json");
   return json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(answer));
  }
 }

 /// <summary>This PC's request to join an account, approved by the person in the browser. Kept until it is used or expires.</summary>
 sealed class StorePairing {
  public string Id { get; set; }
  public string Secret { get; set; }
  public string Code { get; set; }
  public string BrowserUri { get; set; }
  public DateTime Expires { get; set; }
  public string ApprovedDeviceId { get; set; }
  /// <summary>
  /// A request is resumable only while it is unexpired and the API has not named an existing
  /// device.
  /// </summary>
  public bool CanResume { get { return ApprovedDeviceId == null && DateTime.UtcNow < Expires; } }
  public bool NeedsDeviceRecovery { get { return ApprovedDeviceId != null; } }
  static string FilePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuareTiaDesktop", "pairing.json"); } }

  public static StorePairing Start() {
   var answer = StoreProtocol.Post("api/v1/pairing", new Dictionary<string, object> { { "device_name", Environment.MachineName } });
   // expires_in counts seconds from now and becomes an absolute UTC time, so 600 gives now plus
   // ten minutes.
   var pairing = new StorePairing { Id = (string)answer["id"], Secret = (string)answer["secret"], Code = (string)answer["code"], BrowserUri = (string)answer["browser_uri"], Expires = DateTime.UtcNow.AddSeconds(Convert.ToDouble(answer["expires_in"])) };
   pairing.Save();
   return pairing;
  }
  public static StorePairing Restore() {
   // A missing file and an unreadable file both give null.
   try { return File.Exists(FilePath) ? new JavaScriptSerializer().Deserialize<StorePairing>(File.ReadAllText(FilePath)) : null; }
   catch (Exception) { return null; }
  }
  public static void Forget() { if (File.Exists(FilePath)) File.Delete(FilePath); }
  void Save() { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)); File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this)); }

  /// <summary>Asks every few seconds until the person approves this PC in the browser.</summary>
  public async Task<IDictionary<string, object>> Wait(CancellationToken cancel, Action<string> progress) {
   while (true) {
    Dictionary<string, object> answer = null;
    try { answer = await Task.Run(() => StoreProtocol.Post("api/v1/pairing/" + Id, new Dictionary<string, object> { { "secret", Secret } }), cancel); }
    catch (HttpFailure unknown) when (unknown.Status == 404) { }
    string status = answer == null ? null : answer["status"] as string;
    if (status == "approved") return answer;
    // Saving the device id keeps NeedsDeviceRecovery true for the next Restore.
    if (status == "recovery") { ApprovedDeviceId = (string)answer["device_id"]; Save(); throw new SetupException("Your account already has a PC with this name. Open its existing setup, or use a setup code."); }
    // A pending request past Expires ends here too, and any unknown status clears the saved file.
    if (status != "pending" || !CanResume) { Forget(); throw new SetupException("This setup request expired. Start setup again."); }
    // Polls are three seconds apart, and cancelling ends the delay with an exception.
    await Task.Delay(3000, cancel);
   }
  }
 }
}
