/*
 * Covers the Secure lifecycle: licence state and demo limits, behaviour after Dispose, opening
 * from a file, memory or a stream, the error codes of failed opens, info entries, and saving with
 * the standard security handler. Saved output is checked either by reopening it or by running qpdf
 * on a temporary copy. Encryption pulls the encryption dictionary text out of the raw bytes.
 * Several tests reuse one Secure for successive opens, and each open replaces the document opened
 * before it.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Talvodor.Pdf;
using Xunit;

namespace Talvodor.PdfSecure.Tests
{
/** Licence, opening, document info and saving with encryption. */
public class OpenSaveTests
{
    private static readonly byte[] Plain = TestPdf.Make(3, "Hello World");

    [Fact]
    public void LicenceIsRefusedAndVersionIsReported()
    {
        // Any key is refused here, so the library stays in its demo mode; the page limit checked
        // below follows from that.
        Assert.False(Secure.SetLicenseKey("ANY-KEY-1234"));
        Assert.False(Secure.LicenseIsValid);
        Assert.False(Secure.GetLicenseIsValid());
        Assert.Contains("qpdf", Secure.ProductVersion);
        using (Secure secure = new Secure())
        {
            // Demo mode accepts 10 pages and refuses 11 with LicenseError, and the message names
            // both counts.
            Assert.True(secure.OpenMem(TestPdf.Make(10, "Ten"), ""));
            Assert.False(secure.OpenMem(TestPdf.Make(11, "Eleven"), ""));
            Assert.Equal(PDFErrorCode.LicenseError, secure.ErrorCode);
            Assert.Contains("demo mode: memory has 11 pages, more than the 10", secure.ErrorMessage);
        }
    }

    [Fact]
    public void CallsAfterDisposeDoNothing()
    {
        Secure secure = TestPdf.Open(Plain);
        Signature signature = new Signature { Name = "Alice Signer" };
        // With the signature disposed first, AddSignature returns false without recording an error
        // message.
        signature.Dispose();
        Assert.False(secure.AddSignature(signature));
        Assert.Null(secure.ErrorMessage);
        secure.Dispose();
        // After Dispose every call does nothing: the counts read 0, Open returns false and
        // GetSignature returns null.
        Assert.Equal((0, 0, false), (secure.PageCount, secure.RevisionCount, secure.Open("/nonexistent.pdf", "")));
        Assert.Null(secure.GetSignature(0));
        // Setting a property on a disposed signature is ignored; its reads give null, 0 and false.
        signature.Name = "Bob Signer";
        Assert.Equal((null, 0, false), (signature.Name, signature.PageNo, signature.HasSignature));
    }

    [Fact]
    public void OpensFromFileMemoryAndStream()
    {
        string file = TestPdf.TempFile("plain.pdf", Plain);
        using (Secure secure = new Secure())
        {
            // Before any document is opened, RevisionCount is -1, unlike the 0 read after Dispose.
            Assert.Equal(-1, secure.RevisionCount);
            Assert.True(secure.Open(file, ""));
            Assert.Equal(3, secure.PageCount);
            // Opening again on the same object replaces the document without an explicit Close.
            Assert.True(secure.OpenMem(Plain, ""));
            Assert.Equal(3, secure.PageCount);
            using (FileStream stream = File.OpenRead(file))
            {
                Assert.True(secure.OpenStream(stream, ""));
            }
            // The stream is already disposed at this point, so reading from the document must not
            // need the stream to stay open.
            Assert.Equal("Hello World", secure.GetInfoEntry("Title"));
            Assert.True(secure.Close());
        }
        Secure.Terminate();
    }

    [Fact]
    public void OpenFailuresSayWhatFailedAndSuccessClearsThem()
    {
        using (Secure secure = new Secure())
        {
            Assert.True(secure.OpenMem(Plain, ""));
            MemoryStream closed = new MemoryStream(Plain);
            closed.Dispose();
            // A failed open also drops the document opened before it, so PageCount falls to 0.
            Assert.False(secure.OpenStream(closed, ""));
            Assert.Equal(0, secure.PageCount);
            Assert.False(secure.Open("/nonexistent/missing.pdf", ""));
            Assert.Equal(PDFErrorCode.FileNotFound, secure.ErrorCode);
            Assert.Contains("missing.pdf", secure.ErrorMessage);

            Assert.False(secure.OpenMem(Encoding.ASCII.GetBytes("this is no pdf at all"), ""));
            Assert.Equal(PDFErrorCode.InvalidPdf, secure.ErrorCode);

            Assert.True(secure.OpenMem(Plain, ""));
            Assert.True(secure.SaveInMemory("user", "owner", PDFPermission.All, 128, "", ""));
            byte[] encrypted = secure.GetPdf();
            Assert.False(secure.OpenMem(encrypted, "wrong"));
            Assert.Equal(PDFErrorCode.WrongPassword, secure.ErrorCode);
            Assert.Contains("password", secure.ErrorMessage);

            Assert.True(secure.OpenMem(encrypted, "user"));
            // A successful open resets ErrorCode to Success and ErrorMessage to null, clearing the
            // WrongPassword error from the previous open.
            Assert.Equal(PDFErrorCode.Success, secure.ErrorCode);
            Assert.Null(secure.ErrorMessage);
            // Either the user password or the owner password opens the encrypted file.
            Assert.True(secure.OpenMem(encrypted, "owner"));
            Assert.Equal(3, secure.PageCount);
        }
    }

    [Fact]
    public void InfoEntryIsReadAndASaveWritesWhatWasSet()
    {
        using (Secure secure = TestPdf.Open(Plain))
        {
            Assert.Null(secure.GetInfoEntry("Subject"));
            // A non-ASCII Title must survive the save and reopen unchanged.
            secure.SetInfoEntry("Title", "Grüße");
            secure.SetInfoEntry("Subject", "Tests");
            Assert.True(secure.SaveInMemory("", "", PDFPermission.All, 0, "", ""));
            using (Secure saved = TestPdf.Open(secure.GetPdf()))
            {
                Assert.Equal("Grüße", saved.GetInfoEntry("Title"));
                Assert.Equal("Tests", saved.GetInfoEntry("Subject"));
            }
        }
    }

    /// <summary>
    /// Latin1 maps each byte to exactly one char, so binary PDF bytes can be searched with a regex
    /// without decoding errors. The match runs from /Filter /Standard up to the first '&gt;',
    /// taking the entries that follow up to the end of the dictionary or a nested one. Null means
    /// no standard security handler entry was found.
    /// </summary>
    private static string Encryption(byte[] pdf)
    {
        Match m = Regex.Match(Encoding.Latin1.GetString(pdf), @"/Filter\s*/Standard[^>]*");
        return m.Success ? m.Value : null;
    }

    /// <summary>
    /// Each row gives the key length, the crypt filter names and the expected revision: 40 bits
    /// gives R 2, 128 bits gives R 3, and 128 bits with crypt filters gives R 4. Substring(3)
    /// strips "/R ", so "/R 4" is looked for as "R = 4" in qpdf's output.
    /// </summary>
    [Theory]
    [InlineData(40, "", "/R 2")]
    [InlineData(128, "", "/R 3")]
    [InlineData(128, "Crypt", "/R 4")]
    public void SavesWithTheEncryptionTheKeyLengthAndFiltersAsk(int keyLength, string filter, string revision)
    {
        using (Secure secure = TestPdf.Open(Plain))
        {
            // Only Print and Copy are granted, so qpdf must report low-resolution printing and
            // extraction as allowed and other modification as refused.
            PDFPermission permissions = PDFPermission.Print | PDFPermission.Copy;
            Assert.True(secure.SaveInMemory("user", "owner", permissions, keyLength, filter, filter));
            byte[] saved = secure.GetPdf();
            string output = TestPdf.Run("qpdf", "--show-encryption", "--password=user",
                TestPdf.TempFile("enc.pdf", saved));
            Assert.Contains("R = " + revision.Substring(3), output);
            Assert.Contains("print low resolution: allowed", output);
            Assert.Contains("extract for any purpose: allowed", output);
            Assert.Contains("modify other: not allowed", output);
            // Any key length above 40 must be written as /Length 128, and 40 as /Length 40.
            Assert.Equal(keyLength > 40 ? "/Length 128" : "/Length 40",
                Regex.Match(Encryption(saved), @"/Length \d+").Value);
        }
    }

    [Fact]
    public void EmptyPasswordsDecryptUnlessForceEncryptionIsSet()
    {
        using (Secure secure = TestPdf.Open(Plain))
        {
            Assert.True(secure.SaveInMemory("user", "owner", PDFPermission.Print, 128, "", ""));
            using (Secure encrypted = TestPdf.Open(secure.GetPdf(), "owner"))
            {
                // Saving with both passwords empty writes the document unencrypted: no standard
                // filter entry is found, and it opens without a password.
                Assert.True(encrypted.SaveInMemory("", "", PDFPermission.All, 128, "", ""));
                Assert.Null(Encryption(encrypted.GetPdf()));
                Assert.Equal(3, TestPdf.Open(encrypted.GetPdf()).PageCount);

                // ForceEncryption keeps an encryption dictionary even with empty passwords, and
                // the file still opens with an empty password.
                encrypted.ForceEncryption = true;
                Assert.True(encrypted.ForceEncryption);
                Assert.True(encrypted.SaveInMemory("", "", PDFPermission.Print, 128, "", ""));
                Assert.NotNull(Encryption(encrypted.GetPdf()));
                Assert.Equal(3, TestPdf.Open(encrypted.GetPdf(), "").PageCount);
            }
        }
    }

    [Fact]
    public void SavesToAFileAndAStream()
    {
        string file = TestPdf.TempFile("saved.pdf");
        using (Secure secure = TestPdf.Open(Plain))
        {
            Assert.True(secure.SaveAs(file, "user", "", PDFPermission.Print, 128, "", ""));
            // qpdf opens the file with the user password and reports it.
            Assert.Contains("User password = user", TestPdf.Run("qpdf", "--show-encryption", "--password=user", file));
            MemoryStream stream = new MemoryStream();
            Assert.True(secure.SaveAsStream(stream, "", "", PDFPermission.All, 0, "", ""));
            Assert.Equal(3, TestPdf.Open(stream.ToArray()).PageCount);
            // A directory that does not exist gives WriteFailed.
            Assert.False(secure.SaveAs("/nonexistent/dir/out.pdf", "", "", PDFPermission.All, 0, "", ""));
            Assert.Equal(PDFErrorCode.WriteFailed, secure.ErrorCode);
        }
    }
}
}
