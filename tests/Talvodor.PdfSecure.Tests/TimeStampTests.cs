using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Talvodor.Pdf;
using Xunit;

namespace Talvodor.PdfSecure.Tests
{
/** Starts the time-stamp authority stand-in (stubs/tsa-server.py) on 127.0.0.1, asking for basic authentication. */
public sealed class TsaServer : IDisposable
{
    public readonly string Url = "http://127.0.0.1:" + CertStore.TsaPort + "/";
    private readonly Process process;

    public TsaServer()
    {
        // Resolves the script path five directories above the test output directory.
        string script = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/tsa-server.py");
        // The "tsa:secret" pair passed here is the one tests later supply as TimeStampCredentials
        // or ProxyCredentials.
        process = Process.Start("python3", new[] { script, CertStore.TsaPort.ToString(), CertStore.Ca(""), "--auth", "tsa:secret" });
        // Polls up to 100 times at 100 ms intervals, about ten seconds in all. If the port never
        // opens, the constructor still returns and the tests fail later.
        for (int i = 0; i < 100; i++)
        {
            try
            {
                new TcpClient("127.0.0.1", CertStore.TsaPort).Dispose();
                return;
            }
            catch (SocketException)
            {
                System.Threading.Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        process.Kill();
    }
}

/** Document time stamps, time-stamped signatures and revocation information through the TSA stand-in. */
public class TimeStampTests : IClassFixture<TsaServer>
{
    private readonly TsaServer tsa;
    private static readonly byte[] Plain = TestPdf.Make(1, "Stamp me");
    private static readonly X509Certificate2 Tsa = new X509Certificate2(CertStore.Ca("Test TSA.crt"));
    /// <summary>
    /// GetCertHash returns the certificate's SHA-1 hash, which is compared against
    /// Signature.TimeStampFingerprint.
    /// </summary>
    private static readonly byte[] TsaFingerprint = Tsa.GetCertHash();

    public TimeStampTests(TsaServer tsa)
    {
        this.tsa = tsa;
    }

    private static bool Contains(byte[] haystack, byte[] needle)
    {
        // Latin1 maps every byte to exactly one char, so this substring test is a byte-sequence
        // search.
        return Encoding.Latin1.GetString(haystack).Contains(Encoding.Latin1.GetString(needle));
    }

    [Fact]
    public void DocumentTimeStampsCarryTheServersToken()
    {
        using (Secure secure = TestPdf.Open(Plain))
        {
            Assert.True(secure.AddTimeStampSignature(new Signature { TimeStampURL = tsa.Url }));
            // Without credentials the save fails, and the message names the URL and the 401
            // status.
            Assert.False(secure.SaveInMemory("", "", PDFPermission.All, 0, "", ""));
            Assert.Contains(tsa.Url + " answered HTTP 401", secure.ErrorMessage);

            // The earlier failed session is replaced by reopening the original bytes from a
            // temporary file.
            Assert.True(secure.Open(TestPdf.TempFile("plain.pdf", Plain), ""));
            Assert.True(secure.AddTimeStampSignature(new Signature { TimeStampURL = "http://127.0.0.1:1/", TimeStampCredentials = "tsa:secret" }));
            Assert.False(secure.SaveInMemory("", "", PDFPermission.All, 0, "", ""));
            Assert.Equal(PDFErrorCode.NetworkError, secure.ErrorCode);
            Assert.Contains("http://127.0.0.1:1/", secure.ErrorMessage);

            Assert.True(secure.Open(TestPdf.TempFile("plain.pdf", Plain), ""));
            Assert.True(secure.AddTimeStampSignature(new Signature { TimeStampURL = tsa.Url, TimeStampCredentials = "tsa:secret" }));
            byte[] stamped = SignatureTests.Save(secure);
            Assert.Contains("Signer Certificate Common Name: Test TSA", SignatureTests.PdfSig(stamped));
            string uncompressed = TestPdf.TempFile("uncompressed.pdf");
            // Decompresses streams so that certificate bytes stored inside them can be found by
            // the byte search below.
            TestPdf.Run("qpdf", "--stream-data=uncompress", TestPdf.TempFile("stamped.pdf", stamped), uncompressed);
            Assert.True(Contains(File.ReadAllBytes(uncompressed), Tsa.RawData));
            using (Secure reader = TestPdf.Open(stamped))
            using (Signature read = reader.GetSignature(0))
            {
                Assert.Equal("ETSI.RFC3161", read.SubFilter);
                Assert.Equal(TsaFingerprint, read.TimeStampFingerprint);
                Assert.True(reader.ValidateSignature(read), reader.ErrorMessage);
                // Captures the four /ByteRange numbers; Skip(1) drops the whole-match group.
                long[] range = System.Text.RegularExpressions.Regex.Match(Encoding.Latin1.GetString(stamped), @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)")
                    .Groups.Values.Skip(1).Select(g => long.Parse(g.Value)).ToArray();
                // Joins the two signed ranges around the Contents gap. For [0 1000 9000 500], that
                // is bytes 0 to 999 followed by 9000 to 9499.
                byte[] data = stamped.Take((int)range[1]).Concat(stamped.Skip((int)range[2]).Take((int)range[3])).ToArray();
                Assert.Contains("Verification: OK", TestPdf.Run("openssl", "ts", "-verify", "-token_in", "-in",
                    TestPdf.TempFile("token.der", read.Contents), "-data", TestPdf.TempFile("ranges", data), "-CAfile", CertStore.Ca("ca.crt")));
            }
        }
    }

    [Fact]
    public void SignaturesCarryATimeStampThroughTheProxyAndTheirRevocationInfo()
    {
        using (Secure secure = TestPdf.Open(Plain))
        {
            Signature signature = SignatureTests.NewSignature("Alice Signer");
            signature.TimeStampURL = "http://tsa.invalid/";
            signature.ProxyURL = tsa.Url;
            signature.EmbedRevocationInfo = true;
            Assert.True(secure.AddSignature(signature));
            Assert.False(secure.SaveInMemory("", "", PDFPermission.All, 0, "", ""));
            Assert.Contains("407", secure.ErrorMessage);

            signature.ProxyCredentials = "tsa:secret";
            Assert.True(secure.Open(TestPdf.TempFile("plain.pdf", Plain), ""));
            Assert.True(secure.AddSignature(signature));
            byte[] signed = SignatureTests.Save(secure);
            Assert.Contains("Signature is Valid.", SignatureTests.PdfSig(signed));
            using (Secure reader = TestPdf.Open(signed))
            using (Signature read = reader.GetSignature(0))
            {
                Assert.Equal(TsaFingerprint, read.TimeStampFingerprint);
                // The CA's CRL bytes must appear inside the signature's own Contents when
                // EmbedRevocationInfo is set.
                Assert.True(Contains(read.Contents, File.ReadAllBytes(CertStore.Ca("ca.crl"))));
                Assert.True(reader.ValidateSignature(read));
            }
        }
    }

    [Fact]
    public void ValidationInformationGoesIntoTheDssIncrementally()
    {
        byte[] signed;
        using (Secure secure = TestPdf.Open(Plain))
        {
            // The first signature is saved without a DSS, so the validation information can be
            // added afterwards.
            secure.NoDSS = true;
            Assert.True(secure.AddSignature(SignatureTests.NewSignature("Bob Signer")));
            signed = SignatureTests.Save(secure);
        }
        foreach (bool noDss in new[] { true, false })
        {
            using (Secure secure = TestPdf.Open(signed))
            {
                secure.NoDSS = noDss;
                Assert.True(secure.AddValidationInformation(secure.GetSignature(0)), secure.ErrorMessage);
                byte[] saved = SignatureTests.Save(secure);
                // With NoDSS the added validation information leaves no /CRLs or CRL bytes and no
                // extra revision. Without it, an incremental second revision carries them.
                Assert.Equal(!noDss, Encoding.Latin1.GetString(saved).Contains("/CRLs"));
                Assert.Equal(!noDss, Contains(saved, File.ReadAllBytes(CertStore.Ca("ca.crl"))));
                Assert.Equal(noDss ? 1 : 2, TestPdf.Open(saved).RevisionCount);
                Assert.Contains("Signature is Valid.", SignatureTests.PdfSig(saved));
            }
        }
        using (Secure secure = TestPdf.Open(signed))
        {
            Signature read = secure.GetSignature(0);
            // An unreachable proxy makes the CRL download fail at save time, and the error names
            // the CRL path.
            read.ProxyURL = "http://127.0.0.1:1/";
            Assert.True(secure.AddValidationInformation(read));
            Assert.False(secure.SaveInMemory("", "", PDFPermission.All, 0, "", ""));
            Assert.Equal(PDFErrorCode.NetworkError, secure.ErrorCode);
            Assert.Contains("/ca.crl", secure.ErrorMessage);
        }
    }
}
}
