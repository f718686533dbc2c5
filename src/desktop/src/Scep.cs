using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace EldeLio.Setup {
    /// <summary>A server's answer outside 2xx.</summary>
    sealed class HttpFailure : Exception {
        public int Status { get; }
        public string Body { get; }
        public HttpFailure(int status, string body) : base("The server answered " + status + ".") { Status = status; Body = body; }
    }

    /// <summary>The SCEP client (RFC 8894), and the program's one HTTP call.</summary>
    static class Scep {
        public static byte[] Fetch(string url, byte[] body, string contentType) { throw new NotImplementedException(); }
        public static RSACryptoServiceProvider MachineKey(string name, bool keep, bool user) { throw new NotImplementedException(); }
        public static void DeleteMachineKey(string name, bool user) { throw new NotImplementedException(); }
        public static byte[] SubjectPublicKeyInfo(RSA key) { throw new NotImplementedException(); }
        public static byte[] CertificateRequest(RSA key, string name, string challenge) { throw new NotImplementedException(); }
        public static X509Certificate2 Signer(RSA key, string name) { throw new NotImplementedException(); }
        public static byte[] PkcsReq(byte[] csr, X509Certificate2 ra, X509Certificate2 signer, string transactionId, byte[] senderNonce) { throw new NotImplementedException(); }
        public static X509Certificate2 CertRep(byte[] reply, X509Certificate2 signer, X509Certificate2 ra, byte[] spki) { throw new NotImplementedException(); }
        public static string Hex(byte[] bytes) { throw new NotImplementedException(); }
    }
}
