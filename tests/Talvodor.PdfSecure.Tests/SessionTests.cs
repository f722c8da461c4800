/*
 * Prepares a PKCS#11 token once in the static constructor, then signs with it in three ways:
 * through a session opened with BeginSession, through a session whose certificate is supplied as a
 * property, and through a Provider string on the Signature. The token holds two private keys but
 * only the first key's certificate. That is why a lookup by the second key's label fails until a
 * certificate is given. SignsAs saves the signed document and checks the signer's common name both
 * through GetSignature and with pdfsig.
 */
using System.IO;
using Talvodor.Pdf;
using Xunit;

namespace Talvodor.PdfSecure.Tests
{
/** Signing with keys on a PKCS#11 token: SoftHSM2 stands in for the device. */
public class SessionTests
{
    private const string Module = "/usr/lib/softhsm/libsofthsm2.so";
    /// <summary>
    /// Module path, token label and PIN joined by semicolons, matching the label and PIN used to
    /// initialise the token below.
    /// </summary>
    private const string Provider = Module + ";pdfsecure;1234";
    private static readonly byte[] Plain = TestPdf.Make(1, "Token");

    static SessionTests()
    {
        // Reading CertStore.Root runs CertStore's static constructor first, so the test
        // certificates exist before keys are imported from them.
        string dir = Path.Combine(CertStore.Root, "hsm");
        Directory.CreateDirectory(Path.Combine(dir, "tokens"));
        File.WriteAllText(Path.Combine(dir, "softhsm2.conf"), "directories.tokendir = " + dir + "/tokens\n");
        // Set natively for the module the library loads, and through .NET for the command-line
        // tools started below.
        CertStore.setenv("SOFTHSM2_CONF", Path.Combine(dir, "softhsm2.conf"), 1);
        System.Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(dir, "softhsm2.conf"));
        TestPdf.Run("softhsm2-util", "--init-token", "--free", "--label", "pdfsecure", "--pin", "1234", "--so-pin", "5678");
        // Each tuple holds a certificate file name, a token label and an object id; the second key
        // gets a label that differs from its certificate's name.
        foreach ((string name, string label, string id) in new[] { ("Test TSA", "Test TSA", "01"), ("Carol Machine", "Carol Key", "02") })
        {
            string key = Path.Combine(dir, id + ".p8");
            // softhsm2-util imports private keys from PKCS#8 files, so each key is converted
            // first, without encryption.
            TestPdf.Run("openssl", "pkcs8", "-topk8", "-nocrypt", "-in", CertStore.Ca(name + ".key"), "-out", key);
            TestPdf.Run("softhsm2-util", "--import", key, "--token", "pdfsecure", "--label", label, "--id", id, "--pin", "1234");
        }
        // Only the first certificate is written to the token, under the same id and label as its
        // key, so the key with id 02 has no certificate there.
        TestPdf.Run("openssl", "x509", "-in", CertStore.Ca("Test TSA.crt"), "-outform", "DER", "-out", Path.Combine(dir, "tsa.der"));
        TestPdf.Run("pkcs11-tool", "--module", Module, "--token-label", "pdfsecure", "--login", "--pin", "1234",
            "--write-object", Path.Combine(dir, "tsa.der"), "--type", "cert", "--id", "01", "--label", "Test TSA");
    }

    private static void SignsAs(Secure secure, Signature signature, string commonName)
    {
        Assert.True(secure.AddSignature(signature), secure.ErrorMessage);
        byte[] signed = SignatureTests.Save(secure);
        string check = SignatureTests.PdfSig(signed);
        // The name read back comes from the certificate, so for a key chosen by label it can
        // differ from the label asked for.
        Assert.Equal(commonName, TestPdf.Open(signed).GetSignature(0).Name);
        Assert.Contains("Signer Certificate Common Name: " + commonName, check);
        Assert.Contains("Signature is Valid.", check);
    }

    [Fact]
    public void SessionsLogInSignWithTheTokenAndEnd()
    {
        using (Secure secure = TestPdf.Open(Plain))
        {
            Assert.False(secure.TestSession());
            Assert.False(secure.SetSessionPropertyString("PIN", "1234"));
            Assert.False(secure.BeginSession("/nonexistent/module.so;pdfsecure;1234"));
            Assert.Contains("/nonexistent/module.so", secure.ErrorMessage);
            // A wrong PIN for a real module reports SessionError.
            Assert.False(secure.BeginSession(Module + ";pdfsecure;0000"));
            Assert.Equal(PDFErrorCode.SessionError, secure.ErrorCode);

            Assert.True(secure.BeginSession(Provider), secure.ErrorMessage);
            Assert.True(secure.TestSession());
            Assert.True(secure.SetSessionPropertyString("PIN", "1234"));
            Assert.False(secure.SetSessionPropertyString("NoSuchCommand", "x"));
            Assert.False(secure.SetSessionPropertyBytes("NoSuchProperty", new byte[] { 1 }));
            SignsAs(secure, new Signature { Name = "Test TSA" }, "Test TSA");
            // The second key is on the token but has no certificate there, so it cannot be found.
            Assert.False(secure.AddSignature(new Signature { Name = "Carol Key" }));
            Assert.Equal(PDFErrorCode.CertificateNotFound, secure.ErrorCode);
            Assert.Contains("Carol Key", secure.ErrorMessage);
            // Each AddSignature is followed by a save, because a second AddSignature before a save
            // is refused. SignsAs made one signature and this loop makes nine more, so the next
            // call is the eleventh and hits the demo limit of 10 per session.
            for (int i = 1; i < 10; i++)
            {
                Assert.True(secure.AddSignature(new Signature { Name = "Test TSA" }) && secure.SaveInMemory("", "", PDFPermission.All, 0, "", ""));
            }
            Assert.False(secure.AddSignature(new Signature { Name = "Test TSA" }));
            Assert.Equal(PDFErrorCode.LicenseError, secure.ErrorCode);
            Assert.Contains("demo mode: a session makes at most 10 signatures", secure.ErrorMessage);

            // After EndSession, the token's certificate is no longer found.
            Assert.True(secure.EndSession());
            Assert.False(secure.TestSession());
            Assert.False(secure.AddSignature(new Signature { Name = "Test TSA" }));
            Assert.Equal(PDFErrorCode.CertificateNotFound, secure.ErrorCode);
        }
    }

    [Fact]
    public void ACertificatePropertyServesATokenThatHoldsOnlyTheKey()
    {
        using (Secure secure = TestPdf.Open(Plain))
        {
            Assert.True(secure.BeginSession(Provider));
            string der = TestPdf.TempFile("carol.der");
            TestPdf.Run("openssl", "x509", "-in", CertStore.Ca("Carol Machine.crt"), "-outform", "DER", "-out", der);
            // The DER certificate supplied here pairs with the key that has no certificate on the
            // token.
            Assert.True(secure.SetSessionPropertyBytes("Certificate", File.ReadAllBytes(der)));
            SignsAs(secure, new Signature { Name = "Carol Key" }, "Carol Machine");
        }
    }

    [Fact]
    public void ASignaturesProviderUsesTheTokenWithoutASession()
    {
        using (Secure secure = TestPdf.Open(Plain))
        {
            SignsAs(secure, new Signature { Name = "Test TSA", Provider = Provider }, "Test TSA");
            // A provider string that is not a module path finds no certificate.
            Signature csp = new Signature { Name = "Test TSA", Provider = "Microsoft Enhanced Cryptographic Provider v1.0" };
            Assert.False(secure.AddSignature(csp));
            Assert.Equal(PDFErrorCode.CertificateNotFound, secure.ErrorCode);
        }
    }
}
}
