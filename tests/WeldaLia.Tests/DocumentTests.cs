/*
 * Exercises the document-level calls of PdfSignImp: QR codes, outlines, file conversions, joining,
 * watermarks, text images and the pad capture. Each test passes paths inside the shared fixture
 * folder and asserts the returned status code. It then reopens the output with iTextSharp to check
 * what was written. The static helpers PageText, Titles, Size and Ctm turn a page or an outline
 * back into strings that assertions can compare. Tests in the "pdf" collection share one Fixture,
 * and the constructor asks it for once.pdf and twice.pdf, which QrCodes reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using iTextSharp.text.pdf;
using Xunit;

namespace WeldaLia.Tests
{
    /// <summary>QR codes, bookmarks, conversions, joining, watermarks, text images, the pad.</summary>
    [Collection("pdf")]
    public class DocumentTests
    {
        readonly Fixture f;
        readonly PdfSignImp imp = new PdfSignImp();
        /// <summary>
        /// xUnit builds a new instance for each test, but MakeTwiceSigned checks a flag on the
        /// shared fixture, so the two signed files are produced only once for that fixture.
        /// </summary>
        public DocumentTests(Fixture f) { this.f = f; f.MakeTwiceSigned(); }

        /// <summary>
        /// Returns the decoded content of a page plus the decoded bytes of every XObject listed in
        /// the page's resources, appended after it. Text that a page draws through a form XObject
        /// is therefore searchable too. XObjects nested inside those are not followed.
        /// </summary>
        static string PageText(PdfReader reader, int page)
        {
            PdfDictionary xobjects = reader.GetPageN(page).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Xobject);
            // Code page 28591 (ISO-8859-1) maps every byte to exactly one character, so operators
            // and literal strings stay intact whatever other bytes the stream holds.
            string text = Encoding.GetEncoding(28591).GetString(reader.GetPageContent(page));
            if (xobjects != null)
                foreach (PdfName key in xobjects.Keys)
                    text += Encoding.GetEncoding(28591).GetString(PdfReader.GetStreamBytes((PrStream)xobjects.GetAsStream(key)));
            return text;
        }

        [Fact]
        public void QrCodes()
        {
            // Success adds one field whose name ends in _QRCode and which carries an appearance
            // dictionary; empty QR content is refused with -3.
            Assert.Equal(0, imp.AddBarcode(f.Path("once.pdf"), f.Path("qr.pdf"), "", "https://example.org/doc/42", 400, 700, 1));
            PdfReader qr = new PdfReader(f.Path("qr.pdf"));
            string field = qr.AcroFields.Fields.Keys.Single(n => n.EndsWith("_QRCode"));
            Assert.NotNull(qr.AcroFields.GetFieldItem(field).GetMerged(0).GetAsDict(PdfName.Ap));
            Assert.Equal(-3, imp.AddBarcode(f.Path("once.pdf"), f.Path("qr0.pdf"), "", "", 400, 700, 1));

            // Indexes 0 and 1 select the two signatures of twice.pdf, which the fixture sealed
            // with the texts ONE and then TWO.
            int[] xrefs = new[] { 0, 1 }.Select(i => imp.getXerf(f.Path("twice.pdf"), "", i)).ToArray();
            Assert.Equal(0, imp.GetBarcodeImg(f.Path("twice.pdf"), xrefs[1], "", f.Path("qr.png"), "https://example.org/v?id="));
            // The expected image encodes the prefix followed by TWO, the second seal's text, at
            // scale 2, version 0 and low error correction. The saved file must match it in size
            // and in the one sampled pixel at (10, 10).
            ThoughtWorks.QRCode.Codec.QRCodeEncoder encoder = new ThoughtWorks.QRCode.Codec.QRCodeEncoder { QRCodeScale = 2, QRCodeVersion = 0, QRCodeErrorCorrect = ThoughtWorks.QRCode.Codec.QRCodeEncoder.ERROR_CORRECTION.L };
            using (Bitmap expected = encoder.Encode("https://example.org/v?id=TWO"))
            using (Bitmap saved = new Bitmap(f.Path("qr.png")))
            {
                Assert.Equal(expected.Size, saved.Size);
                Assert.Equal(expected.GetPixel(10, 10).ToArgb(), saved.GetPixel(10, 10).ToArgb());
            }
            // The first signature's reference makes the same call return 5 instead of 0.
            Assert.Equal(5, imp.GetBarcodeImg(f.Path("twice.pdf"), xrefs[0], "", f.Path("qr5.png"), "u"));

            // AddBarcodeImg places an existing PNG instead of encoding text, and the new field
            // must be named exactly Signature1_QRCode_.
            Assert.Equal(0, imp.AddBarcodeImg(f.Path("once.pdf"), f.Path("qrimg.pdf"), "", f.Path("qr.png"), 450, 650, 1, xrefs[0]));
            PdfReader withImg = new PdfReader(f.Path("qrimg.pdf"));
            Assert.Contains("Signature1_QRCode_", withImg.AcroFields.Fields.Keys);

            // This is one.pdf encrypted with separate user and owner passwords and printing as the
            // only permission. Opening it with the user password makes both QR calls return -2.
            using (FileStream os = new FileStream(f.Path("qr-locked.pdf"), FileMode.Create))
                PdfEncryptor.Encrypt(new PdfReader(f.Path("one.pdf")), os, true, "user", "owner", PdfWriter.ALLOW_PRINTING);
            Assert.Equal(-2, imp.AddBarcode(f.Path("qr-locked.pdf"), f.Path("qr-locked1.pdf"), "user", "hello", 400, 700, 1));
            Assert.Equal(-2, imp.AddBarcodeImg(f.Path("qr-locked.pdf"), f.Path("qr-locked2.pdf"), "user", f.Path("qr.png"), 450, 650, 1, 0));
        }

        /// <summary>
        /// Flattens the outline depth-first in pre-order: each title is followed by the titles of
        /// its Kids before the next sibling, so [Intro [First, Child], Part2] reads Intro, First,
        /// Child, Part2. walk is assigned null first so the lambda can call itself. A missing
        /// outline (null list) gives an empty result.
        /// </summary>
        static List<string> Titles(string path)
        {
            List<string> titles = new List<string>();
            Action<IList<System.util.INullValueDictionary<string, object>>> walk = null;
            walk = list =>
            {
                foreach (var mark in list ?? new List<System.util.INullValueDictionary<string, object>>())
                {
                    titles.Add((string)mark["Title"]);
                    if (mark.ContainsKey("Kids"))
                        walk((IList<System.util.INullValueDictionary<string, object>>)mark["Kids"]);
                }
            };
            walk(SimpleBookmark.GetBookmark(new PdfReader(path)));
            return titles;
        }

        /// <summary>
        /// Each call reads the previous step's output and writes a new file, so the outline is
        /// built up in stages. AddOutLine with an empty anchor starts the outline with Intro.
        /// </summary>
        [Fact]
        public void Bookmarks()
        {
            Assert.Equal(0, imp.AddOutLine(f.Path("three.pdf"), "", "", "Intro", 1, 800, f.Path("bm1.pdf")));
            Assert.Equal(new[] { "Intro" }, Titles(f.Path("bm1.pdf")));
            // With Intro as the anchor, Part2 becomes a sibling that follows Intro and its
            // children.
            Assert.Equal(0, imp.AddOutLine(f.Path("bm1.pdf"), "", "Intro", "Part2", 2, 800, f.Path("bm2.pdf")));
            Assert.Equal(0, imp.AddChildOutLine(f.Path("bm2.pdf"), "", "Intro", "Child", 3, 500, f.Path("bm3.pdf")));
            Assert.Equal(new[] { "Intro", "Child", "Part2" }, Titles(f.Path("bm3.pdf")));
            // First is added after Child yet must come ahead of it, matching its target page 1
            // against Child's page 3.
            Assert.Equal(0, imp.AddChildOutLine(f.Path("bm3.pdf"), "", "Intro", "First", 1, 500, f.Path("bm3b.pdf")));
            Assert.Equal(new[] { "Intro", "First", "Child", "Part2" }, Titles(f.Path("bm3b.pdf")));
            Assert.Equal(0, imp.DeleteOutLine(f.Path("bm3.pdf"), "", "Part2", f.Path("bm4.pdf")));
            Assert.Equal(new[] { "Intro", "Child" }, Titles(f.Path("bm4.pdf")));
            // An unknown anchor gives -3, and a target page of 9 in the three-page file, or of 0,
            // gives -2.
            Assert.Equal(-3, imp.AddOutLine(f.Path("bm3.pdf"), "", "Nope", "X", 1, 800, f.Path("bm5.pdf")));
            Assert.Equal(-3, imp.DeleteOutLine(f.Path("bm3.pdf"), "", "Nope", f.Path("bm5.pdf")));
            Assert.Equal(-2, imp.AddChildOutLine(f.Path("bm3.pdf"), "", "Intro", "X", 9, 800, f.Path("bm5.pdf")));
            Assert.Equal(-2, imp.AddOutLine(f.Path("bm3.pdf"), "", "Intro", "X", 0, 800, f.Path("bm5.pdf")));
        }

        /// <summary>
        /// Writes a minimal .docx holding only word/document.xml with two paragraphs. The second is
        /// split over the runs "Second " and "paragraph", so the checks also require the runs of
        /// one paragraph to be joined with their spacing kept.
        /// </summary>
        void MakeDocx(string name)
        {
            using (ZipArchive zip = ZipFile.Open(f.Path(name), ZipArchiveMode.Create))
            using (StreamWriter w = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
                w.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                    + "<w:p><w:r><w:t>Hello contract</w:t></w:r></w:p><w:p><w:r><w:t>Second </w:t></w:r><w:r><w:t>paragraph</w:t></w:r></w:p></w:body></w:document>");
        }

        [Fact]
        public void ConvertToPdf()
        {
            // The seal is also saved as JPEG, so ConvertPicToPdf is tried on both PNG and JPEG
            // input, and each must give a single page.
            using (Bitmap seal = new Bitmap(f.Path("seal.png")))
                seal.Save(f.Path("seal.jpg"), ImageFormat.Jpeg);
            foreach (string picture in new[] { "seal.png", "seal.jpg" })
            {
                Assert.Equal(0, imp.ConvertPicToPdf(f.Path(picture), f.Path(picture + ".pdf")));
                Assert.Equal(1, new PdfReader(f.Path(picture + ".pdf")).NumberOfPages);
            }
            // two.tif lies in the test binary folder, not in the fixture folder. Each of its two
            // frames must become a page, sized 30x20 and 50x40 in that order.
            string twoPages = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "two.tif");
            Assert.Equal(0, imp.ConvertTifToPdf(twoPages, f.Path("tif.pdf")));
            PdfReader tif = new PdfReader(f.Path("tif.pdf"));
            Assert.Equal(new[] { "30x20", "50x40" }, new[] { 1, 2 }.Select(i => tif.GetPageSize(i).Width + "x" + tif.GetPageSize(i).Height));

            // The three Word paths (direct, by plugin, through WPS) read the same file, and page 1
            // of each result must show both paragraphs.
            MakeDocx("doc.docx");
            Assert.Equal(0, imp.ConvertWordToPdf(f.Path("doc.docx"), f.Path("word.pdf")));
            Assert.Equal(0, imp.ConvertWordToPdfByPlugin(f.Path("doc.docx"), f.Path("plugin.pdf")));
            Assert.Equal(0, imp.ConvertWPSToPdf(f.Path("doc.docx"), f.Path("wps.pdf")));
            foreach (string pdf in new[] { "word.pdf", "plugin.pdf", "wps.pdf" })
            {
                string text = PageText(new PdfReader(f.Path(pdf)), 1);
                Assert.Contains("Hello contract", text);
                Assert.Contains("Second paragraph", text);
            }
            // A DXF holding just an empty SECTION and EOF; the converted page is only required to
            // mention the source file name.
            File.WriteAllText(f.Path("plan.dxf"), "0\nSECTION\n0\nEOF\n");
            Assert.Equal(0, imp.ConvertCADToPdf(f.Path("plan.dxf"), f.Path("cad.pdf")));
            Assert.Contains("plan.dxf", PageText(new PdfReader(f.Path("cad.pdf")), 1));

            // Every converter reports a missing input file as -1.
            Assert.Equal(-1, imp.ConvertPicToPdf(f.Path("none.png"), f.Path("x.pdf")));
            Assert.Equal(-1, imp.ConvertTifToPdf(f.Path("none.tif"), f.Path("x.pdf")));
            Assert.Equal(-1, imp.ConvertWordToPdf(f.Path("none.docx"), f.Path("x.pdf")));
            Assert.Equal(-1, imp.ConvertWordToPdfByPlugin(f.Path("none.docx"), f.Path("x.pdf")));
            Assert.Equal(-1, imp.ConvertWPSToPdf(f.Path("none.docx"), f.Path("x.pdf")));
            Assert.Equal(-1, imp.ConvertCADToPdf(f.Path("none.dxf"), f.Path("x.pdf")));
        }

        /// <summary>
        /// Gives the page size after the page's rotation is applied, plus the rotation itself, e.g.
        /// 595x842@0 for a portrait A4 page. A join that changed a page's orientation therefore
        /// changes the string.
        /// </summary>
        static string Size(PdfReader reader, int page)
        {
            iTextSharp.text.Rectangle size = reader.GetPageSizeWithRotation(page);
            return size.Width + "x" + size.Height + "@" + size.Rotation;
        }

        /// <summary>The product of the matrices that the page's content sets, in the order it sets them.</summary>
        static string Ctm(PdfReader reader, int page)
        {
            // Starts from the identity and folds in each six-number cm operator found in the
            // content. The new matrix is n × m, the operand times the current matrix, as cm
            // concatenates it. For a single "1 0 0 1 10 20 cm" the result is "1 0 0 1 10 20". q
            // and Q are not tracked, so every cm in the stream counts.
            double[] m = { 1, 0, 0, 1, 0, 0 };
            foreach (Match cm in Regex.Matches(Encoding.ASCII.GetString(reader.GetPageContent(page)), @"(\S+) (\S+) (\S+) (\S+) (\S+) (\S+) cm"))
            {
                double[] n = Enumerable.Range(1, 6).Select(k => double.Parse(cm.Groups[k].Value, CultureInfo.InvariantCulture)).ToArray();
                m = new[] { n[0] * m[0] + n[1] * m[2], n[0] * m[1] + n[1] * m[3], n[2] * m[0] + n[3] * m[2], n[2] * m[1] + n[3] * m[3],
                    n[4] * m[0] + n[5] * m[2] + m[4], n[4] * m[1] + n[5] * m[3] + m[5] };
            }
            // Rounding to three places can leave -0; adding 0.0 turns it into +0, which keeps a
            // minus sign out of the comparison string.
            return string.Join(" ", m.Select(v => Math.Round(v, 3) + 0.0));
        }

        [Fact]
        public void JoinTwoPdfs()
        {
            // turned.pdf gets a landscape A4 first page and a Letter second page, because
            // SetPageSize before NewPage only takes effect on the following page.
            iTextSharp.text.Document doc = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4.Rotate());
            PdfWriter.GetInstance(doc, new FileStream(f.Path("turned.pdf"), FileMode.Create));
            doc.Open();
            doc.Add(new iTextSharp.text.Paragraph("Page 1 of turned.pdf"));
            doc.SetPageSize(iTextSharp.text.PageSize.Letter);
            doc.NewPage();
            doc.Add(new iTextSharp.text.Paragraph("Page 2 of turned.pdf"));
            doc.Close();

            // The joined file must hold two.pdf's pages, then turned.pdf's, and keep each page's
            // size and rotation. Every page must be drawn with an identity matrix, that is,
            // unscaled and unshifted.
            Assert.Equal(0, imp.mergePdfFile(f.Path("two.pdf"), f.Path("turned.pdf"), f.Path("joined.pdf")));
            PdfReader joined = new PdfReader(f.Path("joined.pdf"));
            string[] expected = { "Page 1 of two.pdf", "Page 2 of two.pdf", "Page 1 of turned.pdf", "Page 2 of turned.pdf" };
            Assert.Equal(4, joined.NumberOfPages);
            for (int i = 1; i <= 4; i++)
                Assert.Contains(expected[i - 1], PageText(joined, i));
            PdfReader two = new PdfReader(f.Path("two.pdf")), turned = new PdfReader(f.Path("turned.pdf"));
            Assert.Equal(new[] { Size(two, 1), Size(two, 2), Size(turned, 1), Size(turned, 2) }, Enumerable.Range(1, 4).Select(i => Size(joined, i)));
            Assert.All(Enumerable.Range(1, 4), i => Assert.Equal("1 0 0 1 0 0", Ctm(joined, i)));
            // A missing second input gives -2.
            Assert.Equal(-2, imp.mergePdfFile(f.Path("two.pdf"), f.Path("none.pdf"), f.Path("joined2.pdf")));
        }

        [Fact]
        public void WatermarkGoesUnderEveryPage()
        {
            // setFileStream selects marked.pdf as the output. AddWaterMark takes the image name
            // relative to the start folder, then the x and y where the image goes.
            Assert.Equal(0, imp.setFileStream(f.Path("marked.pdf")));
            Assert.Equal(0, imp.AddWaterMark(f.Path("three.pdf"), f.StartPath, "seal.png", 50, 60));
            PdfReader marked = new PdfReader(f.Path("marked.pdf"));
            for (int i = 1; i <= 3; i++)
            {
                PdfDictionary xobjects = marked.GetPageN(i).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Xobject);
                Assert.Contains(xobjects.Keys, k => PdfName.Image.Equals(xobjects.GetAsStream(k).GetAsName(PdfName.Subtype)));
                string content = PageText(marked, i);
                // The seal is 200 by 200, so the matrix 200 0 0 200 50 60 places it unscaled at
                // (50, 60). Finding that matrix before the first BT means the image is drawn
                // before the page text and so sits underneath it. The lower bound 0 also requires
                // the matrix to be present.
                Assert.InRange(content.IndexOf("200 0 0 200 50 60 cm"), 0, content.IndexOf("BT"));
            }
            // A missing image yields 1 rather than a negative code.
            Assert.Equal(0, imp.setFileStream(f.Path("marked2.pdf")));
            Assert.Equal(1, imp.AddWaterMark(f.Path("three.pdf"), f.StartPath, "none.png", 50, 60));
        }

        [Fact]
        public void TextSealImages()
        {
            // Each image is written to its path prefix followed by textimag.png.
            string dir = f.StartPath + "img-";
            Assert.Equal(0, imp.GeneratImages("合同专用章", "", dir + "a", 20, 255, 0, 0, 1));
            Assert.True(File.Exists(dir + "atextimag.png"));
            // With a wrap width of 150 the call returns the height of the image it wrote, and that
            // image is as wide as the wrap width.
            int height = imp.GeneratImages("Contract seal text that wraps", "", dir + "w", 20, 255, 0, 0, 150);
            using (Bitmap wrapped = new Bitmap(dir + "wtextimag.png"))
            {
                Assert.Equal(height, wrapped.Height);
                Assert.Equal(150, wrapped.Width);
            }
            // GeneratImages2 is run with each of the font indexes 0, 1 and 2.
            for (int font = 0; font < 3; font++)
            {
                Assert.Equal(0, imp.GeneratImages2("合同专用章", dir + font, font, 20, 255, 0, 0, 300, 100));
                Assert.True(File.Exists(dir + font + "textimag.png"));
            }
            // A wrap width of 10 is narrower than one character at size 40. The calls run on a
            // task with a 30-second limit, so a call that never ends fails the test instead of
            // hanging it.
            int one = 0;
            Assert.True(System.Threading.Tasks.Task.Run(() =>
            {
                one = imp.GeneratImages("合", "", dir + "n", 40, 255, 0, 0, 10);
                height = imp.GeneratImages("合同专用章", "", dir + "n", 40, 255, 0, 0, 10);
                Assert.Equal(0, imp.GeneratImages2("合同专用章", dir + "z", 0, 20, 255, 0, 0, 0, 100));
            }).Wait(30000), "a character wider than the wrap width stays on its line");
            // With every character on a line of its own, five characters should give about five
            // times the height of one. For example, with one = 50 the result must lie between 245
            // and 250.
            Assert.InRange(height, 5 * one - 5, 5 * one);
            // A blank or empty text gives 1 from either generator.
            Assert.Equal(1, imp.GeneratImages(" ", "", dir, 20, 0, 0, 0, 1));
            Assert.Equal(1, imp.GeneratImages2("", dir, 0, 20, 0, 0, 0, 300, 100));
            // GetimageWidth returns a width under the limit when the text fits, and 0 when it does
            // not.
            int width = imp.GetimageWidth("abc", 20, 300);
            Assert.InRange(width, 1, 299);
            Assert.Equal(0, imp.GetimageWidth("a much longer text than fits", 20, 30));
        }

        [Fact]
        public void PadSignatureIsSavedAsPng()
        {
            // The pad image is saved as a 300 by 150 PNG; a path in a folder that does not exist
            // gives -1.
            Assert.Equal(0, imp.WacomSign(f.Path("pad.png")));
            using (Bitmap pad = new Bitmap(f.Path("pad.png")))
            {
                Assert.Equal(new Size(300, 150), pad.Size);
                Assert.Equal(ImageFormat.Png.Guid, pad.RawFormat.Guid);
            }
            Assert.Equal(-1, imp.WacomSign(f.Path("no-such-dir/pad.png")));
        }
    }
}
