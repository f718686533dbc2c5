/*
 * Enrolls for a certificate over SCEP, building each message by hand through the Der helpers. A
 * caller takes an RSA key from MachineKey, makes the PKCS#10 request with CertificateRequest and a
 * short-lived self-signed certificate over the same key with Signer, then wraps the request with
 * PkcsReq, encrypted for the RA certificate and signed by the self-signed one. Fetch sends it and
 * returns the body or throws HttpFailure. CertRep checks the RA's signature and status, decrypts
 * the reply with the self-signed certificate's key and picks out the issued certificate whose
 * public key matches.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
namespace EldeLio.Setup {
    /// <summary>A server's answer outside 2xx.</summary>
    sealed class HttpFailure : Exception {
        /// <summary>
        /// The HTTP status code of the answer, as a number.
        /// </summary>
        public int Status { get; }
        /// <summary>
        /// The answer's body, decoded as UTF-8.
        /// </summary>
        public string Body { get; }
        public HttpFailure(int status, string body) : base("The server answered " + status + ".") { Status = status; Body = body; }
    }

    /// <summary>
    /// The SCEP client (RFC 8894): a key, a PKCS#10 request signed by it, the pkiMessage that carries the request
    /// encrypted for the certificate authority's RA, and the certificate out of its answer. Also the program's one HTTP call.
    /// </summary>
    static class Scep {
        /// <summary>
        /// These are the SCEP signed-attribute OIDs (messageType, pkiStatus, failInfo, senderNonce,
        /// transactionID) and the PKCS#9 challengePassword attribute.
        /// </summary>
        const string MessageType = "2.16.840.1.113733.1.9.2";
        const string PkiStatus = "2.16.840.1.113733.1.9.3";
        const string FailInfo = "2.16.840.1.113733.1.9.4";
        const string SenderNonce = "2.16.840.1.113733.1.9.5";
        const string TransactionId = "2.16.840.1.113733.1.9.7";
        const string ChallengePassword = "1.2.840.113549.1.9.7";
        /// <summary>
        /// Indexed by the SCEP failInfo number, so 0 is badAlg and 4 is badCertId; CertRep falls
        /// back to the status for any other value.
        /// </summary>
        static readonly string[] Failures = { "badAlg", "badMessageCheck", "badRequest", "badTime", "badCertId" };

        /// <summary>
        /// Sends a GET when body is null and otherwise a POST with the given content type, then
        /// returns the whole response body.
        /// </summary>
        public static byte[] Fetch(string url, byte[] body, string contentType) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            if (body != null) {
                request.Method = "POST";
                request.ContentType = contentType;
                using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            }
            // HttpWebRequest throws for an answer outside 2xx; such an answer becomes HttpFailure,
            // while failures with no answer at all (no connection, for example) propagate
            // unchanged.
            try {
                using (WebResponse response = request.GetResponse()) return Read(response);
            } catch (WebException failed) when (failed.Response is HttpWebResponse answer) {
                // The error response is read for its body and then disposed.
                using (answer) throw new HttpFailure((int)answer.StatusCode, Encoding.UTF8.GetString(Read(answer)));
            }
        }

        static byte[] Read(WebResponse response) {
            using (Stream stream = response.GetResponseStream()) using (MemoryStream copy = new MemoryStream()) {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        /// <summary>
        /// Opens the named CSP key container, or creates a 2048-bit key in it, in the machine store
        /// unless user is set. With keep false, the key leaves the container when the object is
        /// disposed.
        /// </summary>
        public static RSACryptoServiceProvider MachineKey(string name, bool keep, bool user) {
            CspParameters where = new CspParameters { KeyContainerName = name, Flags = user ? CspProviderFlags.NoFlags : CspProviderFlags.UseMachineKeyStore };
            return new RSACryptoServiceProvider(2048, where) { PersistKeyInCsp = keep };
        }

        public static void DeleteMachineKey(string name, bool user) {
            // The container is opened with PersistKeyInCsp false, so disposing it at once removes
            // the key.
            using (MachineKey(name, false, user)) { }
        }

        /// <summary>
        /// Builds an X.509 SubjectPublicKeyInfo: rsaEncryption with NULL parameters and a BIT
        /// STRING of (modulus, exponent). CertRep compares this encoding byte for byte, so both
        /// sides of that comparison must come from here.
        /// </summary>
        public static byte[] SubjectPublicKeyInfo(RSA key) {
            RSAParameters p = key.ExportParameters(false);
            return Der.Sequence(Der.Sequence(Der.Oid("1.2.840.113549.1.1.1"), Der.Null()),
                Der.BitString(Der.Sequence(Der.UnsignedInteger(p.Modulus), Der.UnsignedInteger(p.Exponent))));
        }

        static byte[] Name(string name) { return Der.Sequence(Der.Set(Der.Sequence(Der.Oid("2.5.4.3"), Der.Utf8(name)))); }

        /// <summary>
        /// Wraps body as (body, sha256WithRSAEncryption, signature) with a PKCS#1 v1.5 SHA-256
        /// signature, the layout that both a PKCS#10 request and an X.509 certificate use.
        /// </summary>
        static byte[] Signed(RSA key, byte[] body) {
            byte[] signature = key.SignData(body, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Der.Sequence(body, Der.Sequence(Der.Oid("1.2.840.113549.1.1.11"), Der.Null()), Der.BitString(signature));
        }

        public static byte[] CertificateRequest(RSA key, string name, string challenge) {
            // The challenge travels as the request's single attribute, a challengePassword with
            // one UTF8String value.
            byte[] challengeAttribute = Der.Sequence(Der.Oid(ChallengePassword), Der.Set(Der.Utf8(challenge)));
            // Version 0, a CN subject, the key's public part and the attribute set in [0], all
            // signed by the same key.
            return Signed(key, Der.Sequence(Der.UnsignedInteger(new byte[] { 0 }), Name(name), SubjectPublicKeyInfo(key), Der.Context(0, challengeAttribute)));
        }

        public static X509Certificate2 Signer(RSA key, string name) {
            // The serial number is 16 random bytes.
            byte[] serial = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(serial);
            DateTime now = DateTime.UtcNow;
            // Validity is written as UTCTime (tag 0x17), twelve digits and Z, from an hour before
            // now to seven days after. A server clock up to an hour behind still sees the
            // certificate as valid.
            byte[] validity = Der.Sequence(Der.Tlv(0x17, Encoding.ASCII.GetBytes(now.AddHours(-1).ToString("yyMMddHHmmss") + "Z")),
                Der.Tlv(0x17, Encoding.ASCII.GetBytes(now.AddDays(7).ToString("yyMMddHHmmss") + "Z")));
            // No version field and no extensions, so this is a v1 certificate with the same name
            // as issuer and subject.
            byte[] tbs = Der.Sequence(Der.UnsignedInteger(serial), Der.Sequence(Der.Oid("1.2.840.113549.1.1.11"), Der.Null()),
                Name(name), validity, Name(name), SubjectPublicKeyInfo(key));
            // The private key is attached because PkcsReq signs with this certificate and CertRep
            // decrypts the reply with it.
            return new X509Certificate2(Signed(key, tbs)).CopyWithPrivateKey(key);
        }

        public static byte[] PkcsReq(byte[] csr, X509Certificate2 ra, X509Certificate2 signer, string transactionId, byte[] senderNonce) {
            SignedCms message = new SignedCms(new ContentInfo(Envelope(csr, ra)));
            // The signer is named by issuer and serial, with a SHA-256 digest. Only this
            // certificate is included, which gives the server the public key it encrypts its reply
            // to.
            CmsSigner by = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, signer) { DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"), IncludeOption = X509IncludeOption.EndCertOnly };
            by.SignedAttributes.Add(new AsnEncodedData(new Oid(MessageType), Der.Printable("19")));
            by.SignedAttributes.Add(new AsnEncodedData(new Oid(TransactionId), Der.Printable(transactionId)));
            by.SignedAttributes.Add(new AsnEncodedData(new Oid(SenderNonce), Der.OctetString(senderNonce)));
            message.ComputeSignature(by);
            return message.Encode();
        }

        /// <summary>
        /// EnvelopedData of the content for the recipient: AES-256-CBC, its key under RSA PKCS#1 v1.5. Written here, not with
        /// EnvelopedCms, because Mono's EnvelopedCms wraps the content in an extra OCTET STRING that no SCEP server expects.
        /// </summary>
        static byte[] Envelope(byte[] content, X509Certificate2 recipient) {
            // Setting KeySize to 256 makes a fresh random key, and Aes defaults to CBC with PKCS7
            // padding, matching the algorithm written below.
            using (Aes aes = Aes.Create()) {
                aes.KeySize = 256;
                byte[] encrypted;
                using (ICryptoTransform encryptor = aes.CreateEncryptor()) encrypted = encryptor.TransformFinalBlock(content, 0, content.Length);
                // Only the RA can unwrap the AES key, since it is encrypted to the RA's RSA public
                // key.
                byte[] key = recipient.GetRSAPublicKey().Encrypt(aes.Key, RSAEncryptionPadding.Pkcs1);
                // GetSerialNumber returns the serial least significant byte first. Reversing it
                // gives the DER order, and writing it as a raw INTEGER keeps the bytes exactly as
                // the certificate holds them.
                byte[] serial = recipient.GetSerialNumber().Reverse().ToArray();
                // The KeyTransRecipientInfo, version 0: issuer name and serial, rsaEncryption and
                // the wrapped key.
                byte[] to = Der.Sequence(Der.UnsignedInteger(new byte[] { 0 }), Der.Sequence(recipient.IssuerName.RawData, Der.Tlv(0x02, serial)),
                    Der.Sequence(Der.Oid("1.2.840.113549.1.1.1"), Der.Null()), Der.OctetString(key));
                // The EncryptedContentInfo: id-data, aes256-CBC with the IV as its parameter, and
                // the ciphertext under the primitive context tag [0] (0x80).
                byte[] body = Der.Sequence(Der.Oid("1.2.840.113549.1.7.1"), Der.Sequence(Der.Oid("2.16.840.1.101.3.4.1.42"), Der.OctetString(aes.IV)), Der.Tlv(0x80, encrypted));
                // A ContentInfo of type envelopedData holding version 0, the one recipient and the
                // encrypted content.
                return Der.Sequence(Der.Oid("1.2.840.113549.1.7.3"), Der.Context(0, Der.Sequence(Der.UnsignedInteger(new byte[] { 0 }), Der.Set(to), body)));
            }
        }

        public static X509Certificate2 CertRep(byte[] reply, X509Certificate2 signer, X509Certificate2 ra, byte[] spki) {
            SignedCms message = new SignedCms();
            message.Decode(reply);
            // CheckSignature also takes a signer certificate carried inside the reply, and with
            // true it checks the signature only, not a chain. The thumbprint test below is what
            // ties the answer to the RA certificate passed in.
            message.CheckSignature(new X509Certificate2Collection(ra), true);
            SignerInfo by = message.SignerInfos[0];
            if (by.Certificate == null || by.Certificate.Thumbprint != ra.Thumbprint) throw new SetupException("The certificate authority's answer was not signed by its RA.");
            // A messageType of 3 means CertRep.
            if (Attribute(by, MessageType) != "3") throw new SetupException("The certificate authority did not answer with a certificate.");
            string status = Attribute(by, PkiStatus);
            // Any status but 0 (success), including 3 (pending), throws here. For example, status
            // "2" with failInfo "2" reads "badRequest", while a missing failInfo reads "status 2".
            if (status != "0") {
                string fail = Attribute(by, FailInfo);
                int reason;
                throw new SetupException("The certificate authority refused the certificate request: " +
                    (int.TryParse(fail, out reason) && reason >= 0 && reason < Failures.Length ? Failures[reason] : "status " + status) + ".");
            }
            EnvelopedCms envelope = new EnvelopedCms();
            envelope.Decode(message.ContentInfo.Content);
            // The reply is encrypted to the self-signed certificate sent with the request, so it
            // must still hold its private key.
            envelope.Decrypt(new X509Certificate2Collection(signer));
            SignedCms certificates = new SignedCms();
            // The decrypted content is a SignedData used only to carry certificates.
            certificates.Decode(envelope.ContentInfo.Content);
            foreach (X509Certificate2 issued in certificates.Certificates)
                if (SubjectPublicKeyInfo(issued.GetRSAPublicKey()).SequenceEqual(spki)) return issued;
            throw new SetupException("The certificate authority's answer did not hold this PC's certificate.");
        }

        /// <summary>
        /// Returns the first value of the attribute as ASCII, read after a one-byte tag and a
        /// one-byte length. For example, the PrintableString 13 01 33 gives "3". It returns null
        /// when the attribute is absent, which fails every comparison in CertRep.
        /// </summary>
        static string Attribute(SignerInfo info, string oid) {
            foreach (CryptographicAttributeObject attribute in info.SignedAttributes)
                if (attribute.Oid.Value == oid) {
                    byte[] value = attribute.Values[0].RawData;
                    return Encoding.ASCII.GetString(value, 2, value[1]);
                }
            return null;
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits, so {0x0A, 0xFF} gives "0aff" and an empty
        /// array gives "".
        /// </summary>
        public static string Hex(byte[] bytes) { return string.Concat(bytes.Select(b => b.ToString("x2"))); }
    }
}
