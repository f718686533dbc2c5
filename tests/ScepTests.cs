/*
 * Checks SCEP enrollment against the local server. Ra fetches its CA certificate and Operation
 * posts a PKI message to it. The self-test runs twice over one folder: the first pass writes
 * request.der from ra.der, and the second reads the reply.der placed between passes and writes
 * issued.der. The issued certificate must hold the key kept under the machine key name.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using EldeLio.Setup;
using Xunit;

public class ScepTests
{
    /// <summary>
    /// A GET, since body and content type are both null.
    /// </summary>
    static X509Certificate2 Ra() { return new X509Certificate2(Scep.Fetch(Vendor.Url + "scep?operation=GetCACert", null, null)); }

    static byte[] Operation(byte[] request) { return Scep.Fetch(Vendor.Url + "scep?operation=PKIOperation", request, "application/x-pki-message"); }

    [Fact]
    public void SelfTestEnrollsACertificateForItsKey()
    {
        string folder = Path.Combine(Path.GetTempPath(), "quaretia-scep-" + Guid.NewGuid());
        string name = "self-test-" + Guid.NewGuid();
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "ra.der"), Ra().RawData);
        Environment.SetEnvironmentVariable("OU_SELF_TEST_KEY", name);
        try
        {
            Assert.Equal(0, StartTests.Run("--self-test", folder));
            // The test carries the request to the server and stores the reply, standing between
            // the two passes.
            File.WriteAllBytes(Path.Combine(folder, "reply.der"), Operation(File.ReadAllBytes(Path.Combine(folder, "request.der"))));
            Assert.Equal(0, StartTests.Run("--self-test", folder));
            var issued = new X509Certificate2(File.ReadAllBytes(Path.Combine(folder, "issued.der")));
            Assert.Equal("CN=abcdefghijklmnopqrstuvwxyz", issued.Subject);
            Assert.Equal("CN=Family Safe VPN Issuer", issued.Issuer);
            // Opens the key by the same name and compares the SubjectPublicKeyInfo encodings,
            // proving the certificate was issued for that key.
            using (var key = Scep.MachineKey(name, true, false))
                Assert.Equal(Scep.SubjectPublicKeyInfo(key), Scep.SubjectPublicKeyInfo(issued.GetRSAPublicKey()));
        }
        finally
        {
            Environment.SetEnvironmentVariable("OU_SELF_TEST_KEY", null);
            // Removes the machine key the self-test created, even when an assertion failed.
            StartTests.Run("--self-test-forget", name);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void AWrongChallengeIsRefusedWithItsReason()
    {
        X509Certificate2 ra = Ra();
        using (var key = Scep.MachineKey("self-test-" + Guid.NewGuid(), false, false))
        {
            X509Certificate2 signer = Scep.Signer(key, "wrong");
            // The request carries "not-a-challenge" instead of Vendor.Challenge, so CertRep must
            // throw with the server's failure reason, badRequest.
            byte[] request = Scep.PkcsReq(Scep.CertificateRequest(key, "wrong", "not-a-challenge"), ra, signer, "1234", new byte[16]);
            var refused = Assert.Throws<SetupException>(() => Scep.CertRep(Operation(request), signer, ra, Scep.SubjectPublicKeyInfo(key)));
            Assert.Contains("badRequest", refused.Message);
        }
    }

    [Fact]
    public void FetchOfAMissingAddressGivesItsStatus()
    {
        // HttpFailure keeps the HTTP status of the failed fetch.
        Assert.Equal(404, Assert.Throws<HttpFailure>(() => Scep.Fetch(Vendor.Url + "missing", null, null)).Status);
    }
}
