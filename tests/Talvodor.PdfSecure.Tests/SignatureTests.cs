/*
 * Exercises signing through the certificate store made by CertStore: visible and invisible
 * signatures, incremental re-signing, certificate selection, DocMDP certification, empty fields,
 * prepared signatures, legacy appearances and signing encrypted files. Each test signs with
 * Secure, saves through Save and checks the result in two ways. It runs pdfsig or other tools on a
 * temporary copy, and it reopens the bytes to read the signatures back with GetSignature. Save and
 * PdfSig are also used by SessionTests.
 */
using System.Linq;
using System.Text;
using Talvodor.Pdf;
using Xunit;

namespace Talvodor.PdfSecure.Tests
{
/** Signing through the certificate store stand-in, fields, prepared signatures, reading and validating. */
public class SignatureTests
{
    private static readonly byte[] Plain = TestPdf.Make(2, "Sign me");

    public static Signature NewSignature(string signer)
    {
        // Touching CertStore runs its static constructor, which creates the certificates and sets
        // the store location before any signature looks up a certificate.
        CertStore.Ca("ca.crt").ToString();
        return new Signature { Name = signer, Reason = "Approval", Location = "Berlin", ContactInfo = "555-0100" };
    }

    public static byte[] Save(Secure secure)
    {
        Assert.True(secure.SaveInMemory("", "", PDFPermission.All, 0, "", ""), secure.ErrorMessage);
        return secure.GetPdf();
    }

    /// <summary>
    /// The temporary file path goes after the options, because pdfsig expects the file last.
    /// </summary>
    public static string PdfSig(byte[] pdf, params string[] options)
    {
        return TestPdf.Run("pdfsig", options.Append(TestPdf.TempFile("signed.pdf", pdf)).ToArray());
    }

    [Fact]
    public void SignsVisiblyAndReadsTheSignatureBack()
    {
        using (Secure secure = TestPdf.Open(Plain))
        using (Signature signature = NewSignature("Alice Signer"))
        {
            signature.Rect = new PDFRect(50, 50, 250, 110);
            // PageNo counts from 1, so page 2 is the last page of this two-page document, where
            // pdftotext later finds the appearance text.
            signature.PageNo = 2;
            signature.Date = "2026-03-04 05:06:07Z";
            signature.Text2 = "Approved – 5 €";
            signature.FillColor = 0xEEEEFF;
            // The second text line has non-ASCII characters and uses this embedded TrueType font,
            // which pdffonts must list as embedded with WinAnsi encoding.
            signature.SetFont2Mem(System.IO.File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"));
            string jpeg = TestPdf.TempFile("image");
            // With -singlefile, pdftoppm writes its one image to the given prefix plus .jpg, hence
            // the extension added below; 10 dpi keeps the image small.
            TestPdf.Run("pdftoppm", "-jpeg", "-r", "10", "-singlefile", TestPdf.TempFile("p.pdf", Plain), jpeg);
            signature.ImageFileName = jpeg + ".jpg";
            Assert.True(secure.AddSignature(signature), secure.ErrorMessage);
            // AddSignature fills Issuer, Email and FieldName from the chosen certificate and the
            // new field before any save; the first field is named Signature1.
            Assert.Equal("PdfSecure Test CA", signature.Issuer);
            Assert.Equal("alice@example.com", signature.Email);
            Assert.Equal("Signature1", signature.FieldName);
            byte[] signed = Save(secure);
            string check = PdfSig(signed);
            Assert.Contains("Signature Validation: Signature is Valid.", check);
            Assert.Contains("Total document signed", check);
            // A DSS dictionary is written unless NoDSS is set, which the next test checks.
            Assert.Contains("/DSS", Encoding.Latin1.GetString(signed));
            string file = TestPdf.TempFile("visible.pdf", signed);
            string text = TestPdf.Run("pdftotext", "-f", "2", "-l", "2", file, "-");
            Assert.Contains("Alice Signer", text);
            Assert.Contains("Approved – 5 €", text);
            Assert.Contains("jpeg", TestPdf.Run("pdfimages", "-list", file));
            Assert.Matches("EmbeddedFont +TrueType +WinAnsi +yes", TestPdf.Run("pdffonts", file));

            using (Secure reader = TestPdf.Open(signed))
            using (Signature read = reader.GetSignature(0))
            {
                Assert.Equal(1, reader.SignatureCount);
                Assert.Null(reader.GetSignature(1));
                Assert.Equal("Signature1", read.FieldName);
                Assert.Equal(("Alice Signer", "Approval", "Berlin", "555-0100"), (read.Name, read.Reason, read.Location, read.ContactInfo));
                Assert.Equal("2026-03-04 05:06:07Z", read.Date);
                Assert.Equal(("Adobe.PPKLite", "adbe.pkcs7.detached"), (read.Filter, read.SubFilter));
                Assert.Equal(2, read.PageNo);
                Assert.Equal(new PDFRect(50, 50, 250, 110), read.Rect);
                Assert.True(read.HasSignature);
                // Revision is the 1-based revision the signature was added in; an unsigned field
                // reads 0.
                Assert.Equal(1, read.Revision);
                Assert.Equal(signature.SerialNumber, read.SerialNumber);
                Assert.Equal(signature.SignerFingerprint, read.SignerFingerprint);
                Assert.Equal(signature.SignerFingerprintStr, read.SignerFingerprintStr);
                // 0x30 is the DER SEQUENCE tag, the first byte of an encoded CMS structure.
                Assert.Equal(0x30, read.Contents[0]);
                Assert.True(reader.ValidateSignature(read), reader.ErrorMessage);
                Assert.False(read.DocumentHasBeenModified);
            }
        }
    }

    [Fact]
    public void ASignedDocumentIsSignedAgainIncrementallyAndAChangedByteIsFound()
    {
        byte[] first;
        using (Secure secure = TestPdf.Open(Plain))
        using (Signature signature = NewSignature("Bob Signer"))
        {
            // PDFRect.None makes the signature invisible, and NoDSS leaves out the DSS dictionary.
            signature.Rect = PDFRect.None;
            secure.NoDSS = true;
            Assert.True(secure.AddSignature(signature));
            first = Save(secure);
            Assert.DoesNotContain("/DSS", Encoding.Latin1.GetString(first));
        }
        using (Secure secure = TestPdf.Open(first))
        using (Signature signature = NewSignature("Alice Signer"))
        {
            signature.SubFilter = "ETSI.CAdES.detached";
            Assert.True(secure.AddSignature(signature));
            // The same signature cannot be added twice before a save.
            Assert.False(secure.AddSignature(signature));
            byte[] second = Save(secure);
            // Signing an already signed file appends to it: the first signed file is an exact
            // prefix of the new one, so the first signature stays valid.
            Assert.Equal(first, second.Take(first.Length).ToArray());
            string check = PdfSig(second);
            Assert.Equal(2, check.Split("Signature is Valid.").Length - 1);
            using (Secure reader = TestPdf.Open(second))
            {
                Assert.Equal(2, reader.RevisionCount);
                Assert.Equal(PDFRect.None, reader.GetSignature(0).Rect);
                Assert.Equal(new[] { 1, 2 }, new[] { reader.GetSignature(0).Revision, reader.GetSignature(1).Revision });
                // A CAdES signature carries the signing-certificate-v2 attribute, which openssl
                // cms prints by name.
                Assert.Contains("signingCertificateV2", TestPdf.Run("openssl", "cms", "-cmsout", "-print", "-inform", "DER",
                    "-in", TestPdf.TempFile("cades.p7s", reader.GetSignature(1).Contents)));
            }
            // Flips one bit 200 bytes before the end of the first revision; checking the first
            // signature must then fail with SignatureFailed and report the document as modified.
            second[first.Length - 200] ^= 1;
            using (Secure reader = TestPdf.Open(second))
            using (Signature read = reader.GetSignature(0))
            {
                Assert.False(reader.ValidateSignature(read));
                Assert.True(read.DocumentHasBeenModified);
                Assert.Equal(PDFErrorCode.SignatureFailed, reader.ErrorCode);
            }
        }
    }

    [Fact]
    public void TheCertificateIsTheFirstThatMatchesEverySelector()
    {
        using (Secure secure = TestPdf.Open(Plain))
        {
            Signature alice = NewSignature("Alice Signer");
            Assert.True(secure.AddSignature(alice));
            // A serial number in lower case still selects the same certificate the name did, as
            // the equal fingerprints show.
            Signature bySerial = new Signature { SerialNumber = alice.SerialNumber.ToLower(), Rect = new PDFRect(50, 50, 250, 110) };
            Secure other = TestPdf.Open(Plain);
            Assert.True(other.AddSignature(bySerial));
            Assert.Equal(alice.SignerFingerprintStr, bySerial.SignerFingerprintStr);
            byte[] signed = Save(other);
            Assert.Equal("Alice Signer", TestPdf.Open(signed).GetSignature(0).Name);
            Assert.Contains("Alice Signer", TestPdf.Run("pdftotext", TestPdf.TempFile("serial.pdf", signed), "-"));
            // Only store location, store name and issuer are given; the first certificate matching
            // all three is used, and its e-mail is checked below.
            Signature carol = new Signature { StoreLocation = 2, Store = "MY", Issuer = "PdfSecure Test CA" };
            Assert.True(TestPdf.Open(Plain).AddSignature(carol));
            Assert.Equal("carol@example.com", carol.Email);

            // The name and the fingerprint belong to different certificates, so no certificate
            // matches every selector and the lookup fails with CertificateNotFound.
            Signature none = new Signature { Name = "Alice Signer", SignerFingerprintStr = carol.SignerFingerprintStr };
            other = TestPdf.Open(Plain);
            Assert.False(other.AddSignature(none));
            Assert.Equal(PDFErrorCode.CertificateNotFound, other.ErrorCode);
            Assert.Contains("matches", other.ErrorMessage);
        }
    }

    [Fact]
    public void DocMDPSignaturesCertifyWithTheirPermissions()
    {
        // Pairs of asked and written permissions: 0 is written as 2, while 1 and 3 are kept as
        // they are.
        foreach ((short asked, int written) in new (short, int)[] { (0, 2), (1, 1), (3, 3) })
        {
            using (Secure secure = TestPdf.Open(Plain))
            {
                // A DocMDP signature certifies the document, which adds the /Perms entry checked
                // below.
                Assert.True(secure.AddDocMDPSignature(NewSignature("Alice Signer"), asked));
                byte[] signed = Save(secure);
                Assert.Contains("/Perms", Encoding.Latin1.GetString(signed));
                Assert.Contains("Signature is Valid.", PdfSig(signed));
                Assert.Equal(written, TestPdf.Open(signed).GetSignature(0).DocMdpPermissions);
            }
        }
    }

    [Fact]
    public void EmptyFieldsAreAddedSignedAndRemoved()
    {
        byte[] withField;
        using (Secure secure = TestPdf.Open(Plain))
        {
            Signature field = new Signature { FieldName = "Approval", PageNo = 1, Rect = new PDFRect(300, 40, 500, 100) };
            Assert.True(secure.AddSignatureField(field));
            withField = Save(secure);
        }
        using (Secure secure = TestPdf.Open(withField))
        {
            Assert.Equal(1, secure.SignatureCount);
            Signature empty = secure.GetSignature(0);
            // An unsigned field counts as a signature entry, with HasSignature false and Revision
            // 0.
            Assert.Equal(("Approval", false, 0), (empty.FieldName, empty.HasSignature, empty.Revision));
            Signature unknown = NewSignature("Alice Signer");
            unknown.FieldName = "Nope";
            Assert.False(secure.SignSignatureField(unknown));
            Assert.Equal(PDFErrorCode.FieldNotFound, secure.ErrorCode);
            // Removing a field that does not exist also fails.
            Assert.False(secure.RemoveSignatureField(unknown));

            Signature sign = NewSignature("Alice Signer");
            sign.FieldName = "Approval";
            // Signing the existing field keeps its rectangle and adds no new field, so the count
            // stays at 1.
            Assert.True(secure.SignSignatureField(sign), secure.ErrorMessage);
            byte[] signed = Save(secure);
            Assert.Contains("Signature is Valid.", PdfSig(signed));
            using (Secure reader = TestPdf.Open(signed))
            {
                Assert.Equal(1, reader.SignatureCount);
                Assert.True(reader.GetSignature(0).HasSignature);
                Assert.Equal(new PDFRect(300, 40, 500, 100), reader.GetSignature(0).Rect);
            }

            // Reopens the unsigned file on the same object to show that removing the field leaves
            // no signature entries.
            Assert.True(secure.Open(TestPdf.TempFile("field.pdf", withField), ""));
            Assert.True(secure.RemoveSignatureField(new Signature { FieldName = "Approval" }));
            using (Secure reader = TestPdf.Open(Save(secure)))
            {
                Assert.Equal(0, reader.SignatureCount);
            }
        }
    }

    [Fact]
    public void APreparedSignatureIsSignedInPlaceByAnotherObject()
    {
        byte[] prepared;
        using (Secure secure = TestPdf.Open(Plain))
        {
            // A prepared signature reserves a field and space without signing; another Secure
            // object, opened from the saved bytes, completes it.
            Assert.True(secure.AddPreparedSignature(NewSignature("Alice Signer")));
            prepared = Save(secure);
        }
        using (Secure secure = TestPdf.Open(prepared))
        {
            Assert.True(secure.SignPreparedSignature(NewSignature("Alice Signer")), secure.ErrorMessage);
            byte[] signed = Save(secure);
            // Signing in place fills the reserved space, so the file length does not change.
            Assert.Equal(prepared.Length, signed.Length);
            Assert.Contains("Signature is Valid.", PdfSig(signed));
            // Once it is signed, no prepared signature is left to sign.
            Assert.False(TestPdf.Open(signed).SignPreparedSignature(NewSignature("Alice Signer")));
        }
    }

    [Fact]
    public void RemoveLegacyStampsMakesMissingSignatureAppearances()
    {
        using (Secure secure = TestPdf.Open(Plain))
        {
            Signature signature = NewSignature("Alice Signer");
            signature.Rect = new PDFRect(50, 50, 250, 110);
            Assert.True(secure.AddSignature(signature));
            string signed = Encoding.Latin1.GetString(Save(secure));
            // Renames the first /AP key to /XP; both are three characters, so every byte offset
            // and the cross-reference table stay valid. Latin1 keeps each byte as one char for the
            // round trip.
            byte[] legacy = Encoding.Latin1.GetBytes(signed.Remove(signed.IndexOf("/AP "), 3).Insert(signed.IndexOf("/AP "), "/XP"));
            foreach (bool remove in new[] { false, true })
            {
                using (Secure stamps = TestPdf.Open(legacy))
                {
                    stamps.RemoveLegacyStamps = remove;
                    Assert.Equal(remove, stamps.RemoveLegacyStamps);
                    string text = TestPdf.Run("pdftotext", TestPdf.TempFile("legacy.pdf", Save(stamps)), "-");
                    // Without RemoveLegacyStamps the renamed appearance is not drawn and the
                    // signer's name is missing from the text; with it, an appearance is made again
                    // and the name appears.
                    Assert.Equal(remove, text.Contains("Alice Signer"));
                }
            }
        }
    }

    [Fact]
    public void AnEncryptedDocumentIsSignedInTheSameSaveAndThenIncrementallyInItsOwnEncryption()
    {
        using (Secure secure = TestPdf.Open(Plain))
        {
            Assert.True(secure.AddSignature(NewSignature("Alice Signer")));
            // The first signature is added in the same save that encrypts the file.
            Assert.True(secure.SaveInMemory("user", "owner", PDFPermission.Print, 128, "", ""), secure.ErrorMessage);
            Assert.True(secure.OpenMem(secure.GetPdf(), "user"));
            Assert.True(secure.AddSignature(NewSignature("Bob Signer")));
            // The second save is incremental and keeps the file's own encryption. pdfsig still
            // opens it with the first user password and finds both signatures valid, even though a
            // new password and key length are passed here.
            Assert.True(secure.SaveInMemory("other", "", PDFPermission.All, 40, "", ""), secure.ErrorMessage);
            byte[] signed = secure.GetPdf();
            Assert.Equal(2, PdfSig(signed, "-upw", "user").Split("Signature is Valid.").Length - 1);
            using (Secure reader = TestPdf.Open(signed, "owner"))
            {
                Assert.Equal(("Bob Signer", 2), (reader.GetSignature(1).Name, reader.RevisionCount));
                Assert.True(reader.ValidateSignature(reader.GetSignature(0)) && reader.ValidateSignature(reader.GetSignature(1)));
            }
        }
    }
}
}
