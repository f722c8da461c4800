/*
 * Checks document-level features of Secure through round trips: each test opens a small generated
 * PDF, changes it, saves it unencrypted through Save and reopens the saved bytes. Metadata,
 * incremental revisions, stamps and linearization are covered, with qpdf and pdftotext judging the
 * written files. The revision tests compare byte prefixes, so they depend on incremental saves
 * leaving earlier bytes untouched.
 */
using System.IO;
using System.Linq;
using System.Text;
using Talvodor.Pdf;
using Xunit;

namespace Talvodor.PdfSecure.Tests
{
/** XMP metadata, revisions, stamps and the saver options. */
public class DocumentTests
{
    private static readonly byte[] Plain = TestPdf.Make(2, "Doc %%EOF");
    /// <summary>
    /// A minimal XMP packet; the saved metadata stream must give back these exact bytes.
    /// </summary>
    private const string Xmp = "<?xpacket begin=\"\"?><x:xmpmeta xmlns:x=\"adobe:ns:meta/\"/><?xpacket end=\"w\"?>";

    /// <summary>
    /// Saves without passwords, with key length 0 and all permissions, and returns the bytes. If
    /// the save fails, the library's error message becomes the assertion message.
    /// </summary>
    private static byte[] Save(Secure secure)
    {
        Assert.True(secure.SaveInMemory("", "", PDFPermission.All, 0, "", ""), secure.ErrorMessage);
        return secure.GetPdf();
    }

    [Fact]
    public void MetadataIsReadAndReplacedFromAFileOrAStream()
    {
        using (Secure secure = TestPdf.Open(Plain))
        {
            Assert.Null(secure.GetMetadata());
            Assert.False(secure.SetMetadata("/nonexistent/meta.xml"));
            Assert.Equal(PDFErrorCode.FileNotFound, secure.ErrorCode);
            Assert.True(secure.SetMetadata(TestPdf.TempFile("meta.xml", Encoding.UTF8.GetBytes(Xmp))));
            using (Secure saved = TestPdf.Open(Save(secure)))
            {
                Assert.Equal(Xmp, Encoding.UTF8.GetString(saved.GetMetadata()));
                // Setting metadata from a stream must replace the earlier packet, not add to it.
                Assert.True(saved.SetMetadataStream(new MemoryStream(Encoding.UTF8.GetBytes("<x:xmpmeta/>"))));
                Assert.Equal("<x:xmpmeta/>", Encoding.UTF8.GetString(TestPdf.Open(Save(saved)).GetMetadata()));
            }
        }
    }

    [Fact]
    public void IncrementalSavesAddRevisionsThatGiveTheEarlierFile()
    {
        using (Secure secure = TestPdf.Open(Plain))
        {
            Assert.Equal(1, secure.RevisionCount);
            // With this set, each save appends a revision, so the saved bytes must begin with the
            // opened file unchanged, as the prefix comparison below checks.
            secure.ForceIncrementalUpdate = true;
            Assert.True(secure.ForceIncrementalUpdate);
            secure.SetInfoEntry("Title", "Second");
            byte[] second = Save(secure);
            Assert.Equal(Plain, second.Take(Plain.Length).ToArray());
            Assert.Contains("No syntax or stream encoding errors", TestPdf.Run("qpdf", "--check", TestPdf.TempFile("inc.pdf", second)));

            using (Secure saved = TestPdf.Open(second))
            {
                Assert.Equal("Second", saved.GetInfoEntry("Title"));
                Assert.Equal(2, saved.RevisionCount);
                // ForceSignature also makes the next save incremental here: the file gains a third
                // revision instead of being rewritten.
                saved.ForceSignature = true;
                Assert.True(saved.ForceSignature);
                saved.SetInfoEntry("Title", "Third");
                using (Secure third = TestPdf.Open(Save(saved)))
                {
                    Assert.Equal(3, third.RevisionCount);
                    // Revision indexes start at 0 for the oldest file, and each earlier revision
                    // is given back byte for byte, whether to memory, a file or a stream.
                    Assert.Equal(Plain, third.GetRevision(0));
                    Assert.Equal(second, third.GetRevision(1));
                    string file = TestPdf.TempFile("rev.pdf");
                    Assert.True(third.GetRevisionFile(1, file));
                    Assert.Equal(second, File.ReadAllBytes(file));
                    MemoryStream stream = new MemoryStream();
                    Assert.True(third.GetRevisionStream(0, stream));
                    Assert.Equal(Plain, stream.ToArray());

                    // With three revisions the valid indexes are 0 to 2, so 3 fails with
                    // IndexOutOfRange and a null result; -1 fails as well.
                    Assert.Null(third.GetRevision(3));
                    Assert.Equal(PDFErrorCode.IndexOutOfRange, third.ErrorCode);
                    Assert.False(third.GetRevisionFile(-1, file));
                }
            }
        }
    }

    [Fact]
    public void WithoutForceOptionsASaveRewritesAndAnIncrementalOneCantEncrypt()
    {
        using (Secure secure = TestPdf.Open(Plain))
        {
            // A plain save rewrites the file: it still has one revision, and its leading bytes
            // differ from the input.
            Assert.Equal(1, TestPdf.Open(Save(secure)).RevisionCount);
            Assert.NotEqual(Plain, Save(secure).Take(Plain.Length).ToArray());
            secure.ForceIncrementalUpdate = true;
            // An incremental save with nothing changed appends nothing, so the output equals the
            // input.
            Assert.Equal(Plain, Save(secure));
            // Encryption cannot be added in an incremental update; the failed save reports
            // NotSupported and leaves nothing for GetPdf.
            Assert.False(secure.SaveInMemory("user", "", PDFPermission.All, 128, "", ""));
            Assert.Equal(PDFErrorCode.NotSupported, secure.ErrorCode);
            Assert.Null(secure.GetPdf());
        }
    }

    [Fact]
    public void StampsAreDrawnOverEveryPage()
    {
        string stampFile = TestPdf.TempFile("stamp.pdf", TestPdf.Make(1, "Stamp", "APPROVED"));
        using (Secure secure = TestPdf.Open(Plain))
        {
            Assert.False(secure.AddStamps("/nonexistent/stamp.pdf"));
            // Only the last error code is checked: the broken in-memory stamp gives InvalidPdf.
            Assert.False(secure.AddStampsMem(Encoding.ASCII.GetBytes("broken")));
            Assert.Equal(PDFErrorCode.InvalidPdf, secure.ErrorCode);
            Assert.True(secure.AddStamps(stampFile));
            Assert.True(secure.AddStampsMem(TestPdf.Make(1, "Stamp", "DRAFT")));
            string text = TestPdf.Run("pdftotext", TestPdf.TempFile("stamped.pdf", Save(secure)), "-");
            // pdftotext separates pages with form feeds, so each element holds one page's text.
            // Both pages must show their own text and both stamps.
            string[] pages = text.Split('\f');
            for (int i = 0; i < 2; i++)
            {
                Assert.Contains("Page", pages[i]);
                Assert.Contains("APPROVED", pages[i]);
                Assert.Contains("DRAFT", pages[i]);
            }
        }
    }

    [Fact]
    public void LinearizeOptionsWriteALinearizedFile()
    {
        using (Secure secure = TestPdf.Open(Plain))
        {
            secure.NoCache = true;
            Assert.True(secure.NoCache);
            // The first pass uses explicit Linearize without AutoLinearize, and the second pass
            // the reverse. Each must give a file that qpdf accepts as linearized and that reopens
            // with a single revision.
            foreach (bool auto in new[] { false, true })
            {
                secure.Linearize = !auto;
                secure.AutoLinearize = auto;
                Assert.Equal(auto, secure.AutoLinearize);
                string file = TestPdf.TempFile("lin.pdf");
                Assert.True(secure.SaveAs(file, "", "", PDFPermission.All, 0, "", ""));
                Assert.Contains("no linearization errors", TestPdf.Run("qpdf", "--check-linearization", file));
                using (Secure linearized = new Secure())
                {
                    Assert.True(linearized.Open(file, ""));
                    Assert.Equal(1, linearized.RevisionCount);
                }
            }
        }
    }
}
}
