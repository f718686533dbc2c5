// Stand-in for the vendor's server, for runs and tests on this machine: an HTTP server on 127.0.0.1 that serves
// the vendor's API for real, for one account of the brand "Family Safe VPN".
// - POST api/v1/pairing and api/v1/pairing/{id}: a PC's request to join the account. Visiting its browser_uri
//   (GET /pair?id=...) is the person signing in and approving it; a PC name the account already set up answers
//   recovery with that device's id instead.
// - POST /portal/setup-code: the portal's "copy setup code", a one-use code; POST api/v1/setup redeems one into
//   the PC's configuration (404 for an unknown code, 410 for a used one).
// - POST api/v1/host-report/{token}: a PC's security report, for a token issued at setup; it prints each report
//   it accepts, answers 422 with the reason for one it cannot read and 403 for an unknown token.
// - The SCEP certificate authority at /scep: at start it makes a root, an issuer under it and an RA;
//   GET ?operation=GetCACert answers the RA certificate, POST ?operation=PKIOperation decrypts the request,
//   checks its challengePassword and answers a CertRep with a certificate signed by the issuer.
// Usage: dotnet Server.dll PORT [CHALLENGE...]   (each CHALLENGE is accepted besides the setup flow's own)
using System.Formats.Asn1;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

const string MessageType = "2.16.840.1.113733.1.9.2", PkiStatus = "2.16.840.1.113733.1.9.3", FailInfo = "2.16.840.1.113733.1.9.4";
const string SenderNonce = "2.16.840.1.113733.1.9.5", RecipientNonce = "2.16.840.1.113733.1.9.6", TransactionId = "2.16.840.1.113733.1.9.7";
const string ChallengePassword = "1.2.840.113549.1.9.7";

var challenges = new HashSet<string>(args.Skip(1));
var start = DateTimeOffset.UtcNow.AddHours(-1);
var root = Certificate("Family Safe VPN Root", null, true, 10);
var issuer = Certificate("Family Safe VPN Issuer", root, true, 5);
var ra = Certificate("Family Safe VPN RA", issuer, false, 4);
var pairings = new Dictionary<string, Pairing>();
var codes = new Dictionary<string, bool>();    // setup code: used
var devices = new Dictionary<string, string>(); // PC name: device id
var tokens = new Dictionary<string, string>();  // report token issued at setup: device id

var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
listener.Start();
Console.WriteLine("listening on http://127.0.0.1:" + args[0] + "/");
while (true) {
    var context = listener.GetContext();
    int status = 200;
    string type = "application/octet-stream";
    byte[] answer;
    try {
        answer = Handle(context.Request, ref status, ref type);
    } catch (Exception e) {
        Console.WriteLine("refused " + context.Request.Url.AbsolutePath + ": " + e.Message);
        (status, type, answer) = (400, "text/plain", Encoding.UTF8.GetBytes(e.Message));
    }
    try {
        context.Response.StatusCode = status;
        context.Response.ContentType = type;
        context.Response.OutputStream.Write(answer);
        context.Response.Close();
    } catch (ObjectDisposedException) { } // HttpListener answered it already (a POST without a length)
}

byte[] Handle(HttpListenerRequest request, ref int status, ref string type) {
    var copy = new MemoryStream();
    request.InputStream.CopyTo(copy);
    byte[] body = copy.ToArray();
    string path = request.Url.AbsolutePath, operation = request.QueryString["operation"];
    if (path == "/scep" && operation == "GetCACert") { type = "application/x-x509-ca-cert"; return ra.RawData; }
    if (path == "/scep" && operation == "PKIOperation" && request.HttpMethod == "POST") { type = "application/x-pki-message"; return Enroll(body); }
    type = "application/json";
    if (path.StartsWith("/api/v1/host-report/") && request.HttpMethod == "POST") {
        if (!tokens.TryGetValue(path.Substring(20), out string device)) { status = 403; return Json(new { error = "unknown report token" }); }
        type = "text/plain";
        string problem = null;
        try { if (JsonNode.Parse(body)?["v"]?.ToJsonString() != "1") problem = "the report is not of version 1"; }
        catch (JsonException e) { problem = "the report is not JSON: " + e.Message; }
        if (problem != null) { status = 422; return Encoding.UTF8.GetBytes(problem); }
        Console.WriteLine("report from " + device + ": " + Encoding.UTF8.GetString(body));
        status = 204;
        return [];
    }
    var json = request.HttpMethod == "POST" && body.Length > 0 ? JsonNode.Parse(body) : null;
    string Field(string name) => json?[name]?.GetValue<string>();
    string baseUri = request.Url.GetLeftPart(UriPartial.Authority) + "/";
    Pairing pairing = null;
    if (path == "/api/v1/pairing") {
        string id = Random();
        pairings[id] = pairing = new Pairing { DeviceName = Field("device_name"), Secret = Random(), Expires = DateTime.UtcNow.AddMinutes(10) };
        string code = Convert.ToHexString(RandomNumberGenerator.GetBytes(3));
        return Json(new { id, code, secret = pairing.Secret, browser_uri = baseUri + "pair?id=" + id, expires_in = 600 });
    }
    if (path.StartsWith("/api/v1/pairing/") && pairings.TryGetValue(path.Substring(16), out pairing) && pairing.Secret == Field("secret") && pairing.Expires > DateTime.UtcNow) {
        if (pairing.DeviceId != null) return Json(new { status = "recovery", device_id = pairing.DeviceId });
        if (pairing.Capability != null) return Json(new { status = "approved", brand = "FamilySafeVPN", capability = pairing.Capability });
        return Json(new { status = "pending" });
    }
    if (path == "/pair" && pairings.TryGetValue(request.QueryString["id"] ?? "", out pairing) && pairing.Expires > DateTime.UtcNow) {
        type = "text/html";
        if (devices.TryGetValue(pairing.DeviceName ?? "", out string existing)) pairing.DeviceId = existing;
        else pairing.Capability ??= NewCode();
        Console.WriteLine("approved pairing of " + pairing.DeviceName + (pairing.DeviceId != null ? ", already set up as " + pairing.DeviceId : ""));
        return Encoding.UTF8.GetBytes("<p>Family Safe VPN: this PC is approved. Return to the app.</p>");
    }
    if (path == "/portal/setup-code" && request.HttpMethod == "POST") return Json(new { code = NewCode() });
    if (path == "/api/v1/setup" && codes.TryGetValue(Field("code") ?? "", out bool used)) {
        if (used) { status = 410; return Json(new { error = "This setup code was already used." }); }
        codes[Field("code")] = true;
        string deviceId = "pc-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
        string challenge = Random(), token = Random();
        devices[Field("device_name") ?? ""] = deviceId;
        challenges.Add(challenge);
        tokens[token] = deviceId;
        Console.WriteLine("set up " + Field("device_name") + " as " + deviceId);
        return Json(new { brand = "FamilySafeVPN", connection = "Family Safe VPN", server = "vpn.vendor.example", device_id = deviceId, device_name = Field("device_name"),
            identity = deviceId + ".devices.vendor.example", portal = baseUri + "portal/", scep = baseUri + "scep", challenge, report_token = token,
            root = Convert.ToBase64String(root.RawData), issuer = Convert.ToBase64String(issuer.RawData) });
    }
    status = 404;
    return Json(new { error = "not found" });
}

string NewCode() {
    string code = Random();
    codes[code] = false;
    return code;
}

static string Random() { return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

static byte[] Json(object value) { return JsonSerializer.SerializeToUtf8Bytes(value); }

// A PKCSReq in, a CertRep out (RFC 8894).
byte[] Enroll(byte[] body) {
    var message = new SignedCms();
    message.Decode(body);
    message.CheckSignature(true);
    var by = message.SignerInfos[0];
    if (Attribute(by, MessageType) is not { } kind || Text(kind) != "19") throw new InvalidOperationException("not a PKCSReq");
    var envelope = new EnvelopedCms();
    envelope.Decode(message.ContentInfo.Content);
    envelope.Decrypt(new X509Certificate2Collection(ra));
    var csr = CertificateRequest.LoadSigningRequest(envelope.ContentInfo.Content, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.Default, RSASignaturePadding.Pkcs1);
    string challenge = csr.OtherRequestAttributes.Where(a => a.Oid.Value == ChallengePassword).Select(a => Text(a.RawData)).FirstOrDefault();
    if (challenge == null || !challenges.Contains(challenge)) {
        Console.WriteLine("refused a request for " + csr.SubjectName.Name + ": unknown challenge");
        return CertRep(by, "2", "2", Printable("2"));
    }
    csr.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.2")], false));
    using var issued = csr.Create(issuer, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(16));
    Console.WriteLine("issued " + issued.Subject + " " + issued.Thumbprint);
    var reply = new EnvelopedCms(new ContentInfo(new X509Certificate2Collection(issued).Export(X509ContentType.Pkcs7)), new AlgorithmIdentifier(new Oid("2.16.840.1.101.3.4.1.42")));
    reply.Encrypt(new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, by.Certificate));
    return CertRep(by, "0", null, reply.Encode());
}

// A refusal would carry no content, but .NET cannot sign empty content: it carries its failInfo instead.
byte[] CertRep(SignerInfo request, string status, string fail, byte[] content) {
    var message = new SignedCms(new ContentInfo(content));
    var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, ra) { IncludeOption = X509IncludeOption.EndCertOnly, DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1") };
    signer.SignedAttributes.Add(new AsnEncodedData(MessageType, Printable("3")));
    signer.SignedAttributes.Add(new AsnEncodedData(PkiStatus, Printable(status)));
    if (fail != null) signer.SignedAttributes.Add(new AsnEncodedData(FailInfo, Printable(fail)));
    signer.SignedAttributes.Add(new AsnEncodedData(TransactionId, Attribute(request, TransactionId)));
    signer.SignedAttributes.Add(new AsnEncodedData(RecipientNonce, Attribute(request, SenderNonce)));
    var writer = new AsnWriter(AsnEncodingRules.DER);
    writer.WriteOctetString(RandomNumberGenerator.GetBytes(16));
    signer.SignedAttributes.Add(new AsnEncodedData(SenderNonce, writer.Encode()));
    message.ComputeSignature(signer);
    return message.Encode();
}

static byte[] Attribute(SignerInfo info, string oid) {
    return info.SignedAttributes.Cast<CryptographicAttributeObject>().FirstOrDefault(a => a.Oid.Value == oid)?.Values[0].RawData;
}

static string Text(byte[] der) {
    var reader = new AsnReader(der, AsnEncodingRules.BER);
    return reader.ReadCharacterString((UniversalTagNumber)reader.PeekTag().TagValue);
}

static byte[] Printable(string text) {
    var writer = new AsnWriter(AsnEncodingRules.DER);
    writer.WriteCharacterString(UniversalTagNumber.PrintableString, text);
    return writer.Encode();
}

X509Certificate2 Certificate(string name, X509Certificate2 by, bool authority, int years) {
    var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(authority, false, 0, true));
    if (by == null) return request.CreateSelfSigned(start, start.AddYears(years));
    using var signed = request.Create(by, start, start.AddYears(years), RandomNumberGenerator.GetBytes(16));
    return signed.CopyWithPrivateKey(key);
}

sealed class Pairing {
    public string DeviceName, Secret, Capability, DeviceId;
    public DateTime Expires;
}
