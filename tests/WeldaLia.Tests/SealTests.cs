/*
 * Covers each seal placement of PdfSignImp followed by SignPdf, then reads the signed files back
 * to check fields, appearances and signature dictionaries. Most tests get a PdfSignImp from
 * Fixture.Ready or Fixture.Signed. The usual call order is therefore reader, output stream, signer
 * card, one stamper, then SignPdf, and a VerifyPdf result of 0 is the common check that the output
 * still verifies. The helpers dig into AcroFields: the single signature dictionary, the pages of
 * the _QF_ widgets that spread one seal over further pages, and the seal graphic inside a widget's
 * appearance.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Cms;
using Xunit;

namespace WeldaLia.Tests
{
    /// <summary>The stampers, then SignPdf.</summary>
    [Collection("pdf")]
    public class SealTests
    {
        readonly Fixture f;
        public SealTests(Fixture f) { this.f = f; }

        /// <summary>
        /// Single makes this helper fail unless the file holds exactly one signature.
        /// </summary>
        static PdfDictionary OnlySignature(PdfReader reader)
        {
            return reader.AcroFields.GetSignatureDictionary(reader.AcroFields.GetSignatureNames().Single());
        }

        [Fact]
        public void TextSealSignsAndVerifies()
        {
            PdfSignImp imp = f.Ready("one.pdf", "text.pdf");
            Assert.Equal(0, imp.setPdfStamperWithText(f.StartPath, "seal.png", 1, 100, 400, 120, "SEAL-1", "TEST", 255, 0, 0, 0, 0, 5));
            Assert.Equal(0, imp.SignPdf(0, ""));
            Assert.Equal(0, imp.VerifyPdf(f.Path("text.pdf"), ""));
            PdfReader reader = new PdfReader(f.Path("text.pdf"));
            PdfDictionary sig = OnlySignature(reader);
            // The seal text lands in the signature's Reason, and the stamper's last argument, here
            // 5, lands in its Contactinfo as a string.
            Assert.Equal("SEAL-1", sig.GetAsString(PdfName.Reason).ToString());
            Assert.Equal("5", sig.GetAsString(PdfName.Contactinfo).ToString());
            // GetSignResult returns the PKCS#7 as base64. The Contents entry must begin with those
            // bytes, and Take leaves out the reserved space after them.
            byte[] pkcs7 = Convert.FromBase64String(imp.GetSignResult());
            Assert.Equal(pkcs7, sig.GetAsString(PdfName.Contents).GetOriginalBytes().Take(pkcs7.Length));
            reader.Close();
        }

        [Fact]
        public void TimestampUrlPutsTheServersTokenIntoThePkcs7()
        {
            // The listener on port 18318 answers timestamp requests. It is stopped in the finally
            // block, so the port is freed even when an assertion fails.
            System.Net.HttpListener tsa = TsaServer.Start(18318);
            try
            {
                PdfSignImp imp = f.Ready("one.pdf", "stamped.pdf");
                Assert.Equal(0, imp.setPdfStamperWithText2(f.StartPath, "seal.png", 1, 100, 400, 120, 80, "SEAL-2", "T", 0, 0, 255, 0, 90, 3));
                // With 1 and a URL, SignPdf fetches a timestamp. The signer info must then carry
                // the unsigned attribute 1.2.840.113549.1.9.16.2.14, the CMS timestamp-token
                // attribute.
                Assert.Equal(0, imp.SignPdf(1, "http://127.0.0.1:18318/"));
                Assert.Equal(0, imp.VerifyPdf(f.Path("stamped.pdf"), ""));
                SignerInformation signer = new CmsSignedData(Convert.FromBase64String(imp.GetSignResult())).GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
                Assert.NotNull(signer.UnsignedAttributes[new Org.BouncyCastle.Asn1.DerObjectIdentifier("1.2.840.113549.1.9.16.2.14")]);

                imp = f.Ready("one.pdf", "nostamp.pdf");
                Assert.Equal(0, imp.setPdfStamperWithText2(f.StartPath, "seal.png", 1, 100, 400, 120, 80, "SEAL-2", "T", 0, 0, 255, 0, 0, 3));
                // Nothing is expected to answer on port 1, so asking it for a timestamp makes
                // SignPdf return 5.
                Assert.Equal(5, imp.SignPdf(1, "http://127.0.0.1:1/"));
            }
            finally
            {
                tsa.Stop();
            }
        }

        [Fact]
        public void ReaderAndStamperErrorsGiveTheirCodes()
        {
            // This is an encrypted copy with separate user and owner passwords. A wrong password
            // gives 1, the user password gives 2, and only the owner password gives 0.
            using (FileStream os = new FileStream(f.Path("locked.pdf"), FileMode.Create))
                PdfEncryptor.Encrypt(new PdfReader(f.Path("one.pdf")), os, true, "user", "owner", PdfWriter.ALLOW_PRINTING);
            PdfSignImp imp = new PdfSignImp();
            Assert.Equal(1, imp.setReader(f.Path("locked.pdf"), "wrong"));
            Assert.Equal(2, imp.setReader(f.Path("locked.pdf"), "user"));
            Assert.Equal(0, imp.setReader(f.Path("locked.pdf"), "owner"));

            imp = f.Ready("one.pdf", "missing.pdf");
            // The log is deleted first, so finding it afterwards shows that the failed stamper
            // wrote it, inside the C: folder the fixture creates.
            File.Delete("C:/pelvivelTgLog.txt");
            Assert.Equal(1, imp.setPdfStamperWithText(f.StartPath, "no-such.png", 1, 100, 400, 120, "S", "", 0, 0, 0, 0, 0, 5));
            Assert.True(File.Exists("C:/pelvivelTgLog.txt"));

            // The error codes still come back when the error logs can't be written.
            File.Delete("C:/pelvivelTgLog.txt");
            // Folders created at the two log paths make writing either log fail. The finally block
            // removes them so later tests can log again.
            Directory.CreateDirectory("C:/pelvivelTgLog.txt");
            Directory.CreateDirectory("C:/stampTgLog.txt");
            try
            {
                Assert.Equal(1, f.Ready("one.pdf", "nolog1.pdf").setPdfStamperWithText2(f.StartPath, "no-such.png", 1, 100, 400, 120, 60, "S", "", 0, 0, 0, 0, 0, 5));
                Assert.Equal(1, f.Ready("one.pdf", "nolog2.pdf").setMutiPdfStamperText(f.StartPath, "no-such.png", 1, 100, 400, 120, "S", "", 0, 0, 0, 1, "", 0, 0, 5));
                Assert.Equal(1, f.Ready("one.pdf", "nolog3.pdf").setQFPdfStamper(f.StartPath, "no-such.png", 1, 100, 400, 120, "S"));
            }
            finally
            {
                Directory.Delete("C:/pelvivelTgLog.txt");
                Directory.Delete("C:/stampTgLog.txt");
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData("watermark.png")]
        public void ImageSealSignsWithAndWithoutWatermark(string watermark)
        {
            // The theory's value only decides the output name and whether the seal file is also
            // passed as the watermark.
            string mark = watermark == "" ? "" : f.Path("seal.png");
            PdfReader reader = f.Signed("img" + watermark + ".pdf", imp => imp.setPdfStamperWithImg(f.StartPath, "seal.png", 1, 100, 400, 120, "SEAL-3", mark, 0, 180, 2));
            // Contactinfo mirrors the stamper's last argument, 2.
            Assert.Equal("2", OnlySignature(reader).GetAsString(PdfName.Contactinfo).ToString());
            Assert.Equal(0, new PdfSignImp().VerifyPdf(f.Path("img" + watermark + ".pdf"), ""));
        }

        [Fact]
        public void Base64SealIsWrittenUnderTempAndSigned()
        {
            // The seal goes in as base64 text rather than as a path; text that is not base64 gives
            // 1.
            string b64 = Convert.ToBase64String(File.ReadAllBytes(f.Path("seal.png")));
            PdfReader reader = f.Signed("plugin.pdf", imp => imp.setPluginPdfStamper(b64, 1, 200, 500, 100, "SEAL-4", 1));
            Assert.Equal("SEAL-4", OnlySignature(reader).GetAsString(PdfName.Reason).ToString());
            Assert.Equal(0, new PdfSignImp().VerifyPdf(f.Path("plugin.pdf"), ""));
            Assert.Equal(1, f.Ready("one.pdf", "bad64.pdf").setPluginPdfStamper("not base64!", 1, 200, 500, 100, "S", 1));
        }

        /// <summary>Pages of the signature's _QF_ widgets, by field name.</summary>
        static int[] CrossPages(PdfReader reader)
        {
            // GetFieldPositions gives page, left, bottom, right and top for each widget, so index
            // 0 is the page of the field's first widget. The pages come back sorted.
            return reader.AcroFields.Fields.Keys.Where(n => n.Contains("_QF_")).Select(n => (int)reader.AcroFields.GetFieldPositions(n)[0]).OrderBy(p => p).ToArray();
        }

        [Fact]
        public void OneSealOnSeveralPages()
        {
            string b64 = Convert.ToBase64String(File.ReadAllBytes(f.Path("seal.png")));
            // From page 1, with 1 and an empty page list, the widgets go on pages 2 and 3. The
            // range 2-3 keeps the signature on page 2 with a widget on page 3. The list 1,3 leaves
            // a widget on page 3 only.
            PdfReader all = f.Signed("all.pdf", imp => imp.setMutiPdfStamperText(f.StartPath, "seal.png", 1, 100, 400, 100, "M1", "ALL", 255, 0, 0, 1, "", 0, 0, 1), "three.pdf");
            PdfReader range = f.Signed("range.pdf", imp => imp.setMutiPageStamperImg(f.StartPath, "seal.png", 1, 100, 400, 100, "M2", "", 2, "2-3", 0, 0, 1), "three.pdf");
            PdfReader list = f.Signed("list.pdf", imp => imp.setPluginMutiPdfStamper(b64, "1,3", 100, 400, 100, "M3", 1, 0), "three.pdf");
            Assert.Equal(new[] { 2, 3 }, CrossPages(all));
            Assert.Equal(new[] { 3 }, CrossPages(range));
            Assert.Equal(2, (int)range.AcroFields.GetFieldPositions(range.AcroFields.GetSignatureNames().Single())[0]);
            Assert.Equal(new[] { 3 }, CrossPages(list));
            foreach (string name in new[] { "all.pdf", "range.pdf", "list.pdf" })
                Assert.Equal(0, new PdfSignImp().VerifyPdf(f.Path(name), ""));
        }

        [Fact]
        public void OneSealAtSeveralPositions()
        {
            // Positions are x,y,page triples separated by semicolons. The first triple holds the
            // signature, and each later one gets a _QF_ widget, numbered from 1 in order.
            PdfReader text = f.Signed("pos.pdf", imp => imp.setMutiSignStamperText(f.StartPath, "seal.png", 100, "P1", "POS", 255, 0, 0, "100,400,1;300,600,2;200,200,3"), "three.pdf");
            PdfReader img = f.Signed("posimg.pdf", imp => imp.setMutiSignStamperImg(f.StartPath, "seal.png", 80, "P2", "", "100,400,1;300,600,2"), "three.pdf");
            // A watermark path that does not exist still signs, and the seal image stream must
            // still hold data other than zero bytes.
            PdfReader noMark = f.Signed("posnomark.pdf", imp => imp.setMutiSignStamperImg(f.StartPath, "seal.png", 80, "P3", f.Path("no-such.png"), "100,400,1"), "three.pdf");
            Assert.Contains(PdfReader.GetStreamBytes(SealImage(noMark, noMark.AcroFields.GetSignatureNames().Single())), b => b != 0);
            Assert.Equal(new[] { 2, 3 }, CrossPages(text));
            float[] second = text.AcroFields.GetFieldPositions(text.AcroFields.Fields.Keys.Single(n => n.EndsWith("_QF_1")));
            // The second triple 300,600,2 with size 100 gives a rectangle on page 2 from (300,
            // 500) to (400, 600). y is the top edge, and the seal extends right and down from the
            // given point.
            Assert.Equal(new float[] { 2, 300, 500, 400, 600 }, second);
            Assert.Equal(new[] { 2 }, CrossPages(img));
            Assert.Equal(0, new PdfSignImp().VerifyPdf(f.Path("posimg.pdf"), ""));
        }

        /// <summary>The layer of a widget's appearance that holds its seal graphic.</summary>
        static PrStream SealLayer(PdfReader reader, string field)
        {
            // The widget's normal appearance holds a form named FRM, and FRM's own resources hold
            // the n2 layer that draws the seal, following iText's layered signature appearance.
            PdfDictionary ap = reader.AcroFields.GetFieldItem(field).GetMerged(0).GetAsDict(PdfName.Ap);
            PdfStream frm = ap.GetAsStream(PdfName.N).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Xobject).GetAsStream(new PdfName("FRM"));
            return (PrStream)frm.GetAsDict(PdfName.Resources).GetAsDict(PdfName.Xobject).GetAsStream(new PdfName("n2"));
        }

        static PrStream SealImage(PdfReader reader, string field)
        {
            PrStream n2 = SealLayer(reader, field);
            // The first XObject name drawn right after a cm in n2 is taken as the seal image.
            string name = Regex.Match(Encoding.ASCII.GetString(PdfReader.GetStreamBytes(n2)), @"cm /(\S+) Do").Groups[1].Value;
            return (PrStream)n2.GetAsDict(PdfName.Resources).GetAsDict(PdfName.Xobject).GetAsStream(new PdfName(name));
        }

        /// <summary>Where a widget's seal graphic is drawn on its page: left, right and width.</summary>
        static float[] Drawn(PdfReader reader, string field)
        {
            // The regex reads the image matrix a 0 0 d e f, where e is the x offset inside the
            // widget and a is the drawn width. For a widget at left 400 with "30 0 0 120 5 0 cm
            // /img", the result is [405, 435, 30].
            float[] at = reader.AcroFields.GetFieldPositions(field);
            PrStream n2 = SealLayer(reader, field);
            Match m = Regex.Match(Encoding.ASCII.GetString(PdfReader.GetStreamBytes(n2)), @"([\d.]+) 0 0 [\d.]+ ([\d.]+) [\d.]+ cm /img");
            float left = at[1] + float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            float width = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            return new[] { left, left + width, width };
        }

        [Fact]
        public void CrossPageSealSlicesTheImageAtTheRightEdge()
        {
            // Four- and five-page files join the fixture's two-page file, so the slicing is tried
            // for 2, 4 and 5 pages.
            f.MakePdf("four.pdf", 4);
            f.MakePdf("five.pdf", 5);
            foreach (string source in new[] { "two.pdf", "four.pdf", "five.pdf" })
            {
                PdfReader qf = f.Signed("qf" + source, imp => imp.setQFPdfStamper(f.StartPath, "seal.png", 1, 0, 500, 120, "QF1"), source);
                // Pages 2 to n get widgets. Every field, the signature included, must show a slice
                // 120/n points wide (60, 30 and 24 here), and its right side must sit 2 points
                // inside the page's right edge.
                Assert.Equal(Enumerable.Range(2, qf.NumberOfPages - 1), CrossPages(qf));
                foreach (string name in qf.AcroFields.Fields.Keys)
                {
                    float[] slice = Drawn(qf, name);
                    Assert.Equal(120f / qf.NumberOfPages, slice[2], 3);
                    Assert.Equal(qf.GetPageSize((int)qf.AcroFields.GetFieldPositions(name)[0]).Right - 2, slice[1], 3);
                }
                Assert.Equal(0, new PdfSignImp().VerifyPdf(f.Path("qf" + source), ""));
            }
            // With the list 1,3, only page 3 gets a widget.
            PdfReader select = f.Signed("qfsel.pdf", imp => imp.setSelectQFPdfStamper(f.StartPath, "seal.png", 1, 0, 500, 120, "QF2", 3, "1,3", 1), "three.pdf");
            Assert.Equal(new[] { 3 }, CrossPages(select));
            Assert.Equal(0, new PdfSignImp().VerifyPdf(f.Path("qfsel.pdf"), ""));
        }

        [Fact]
        public void SealsWithoutSignatureAreViewFieldsThatVerifyLeavesOut()
        {
            PdfSignImp imp = f.Ready("two.pdf", "nosign.pdf");
            // The same object is pointed at its own output to add a second seal of this kind on
            // page 2.
            Assert.Equal(0, imp.setPdfStamperNoSign(f.StartPath, "seal.png", 1, 100, 400, 100, "NS", 4));
            Assert.Equal(0, imp.setReader(f.Path("nosign.pdf"), ""));
            Assert.Equal(0, imp.setFileStream(f.Path("nosign2.pdf")));
            Assert.Equal(0, imp.setPdfStamperNoSign(f.StartPath, "seal.png", 2, 100, 400, 100, "NS", 4));
            PdfReader reader = new PdfReader(f.Path("nosign2.pdf"));
            foreach (string name in reader.AcroFields.GetSignatureNames())
            {
                // Each such field's Contents starts with the bytes of "123456" instead of
                // signature data, yet the field has an appearance, so it still shows on the page.
                Assert.Equal(System.Text.Encoding.ASCII.GetBytes("123456"), reader.AcroFields.GetSignatureDictionary(name).GetAsString(PdfName.Contents).GetOriginalBytes().Take(6));
                Assert.NotNull(reader.AcroFields.GetFieldItem(name).GetMerged(0).GetAsDict(PdfName.Ap));
            }
            // With only such fields, VerifyPdf returns 1 and IsSignature gives -7 for each one.
            Assert.Equal(1, imp.VerifyPdf(f.Path("nosign2.pdf"), ""));
            Assert.Equal(new[] { -7, -7 }, new[] { 0, 1 }.Select(i => imp.IsSignature(f.Path("nosign2.pdf"), imp.getXerf(f.Path("nosign2.pdf"), "", i), "")));

            // Once a real signature is added on top, verification passes, and the XML listing
            // shows that signature alone, identified by its seal text.
            reader = f.Signed("nosign3.pdf", s => s.setPdfStamperWithImg(f.StartPath, "seal.png", 1, 300, 600, 100, "AFTER", "", 0, 0, 5), "nosign2.pdf");
            Assert.Equal(0, imp.VerifyPdf(f.Path("nosign3.pdf"), ""));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(imp.GetAllSignaturesXML(f.Path("nosign3.pdf"), "", false));
            Assert.Equal("AFTER", doc.SelectSingleNode("/SignaturePdf/signature/signId").InnerText);
            Assert.Equal(1, doc.SelectNodes("/SignaturePdf/signature").Count);
        }

        [Fact]
        public void SealDataIsCheckedByPdfSignatureInfo()
        {
            // The digest is the base64 SHA-1 of the data's UTF-8 bytes. The first two cases pair
            // data, including non-ASCII text, with its own digest, while AAAA matches nothing.
            Func<string, string> digest = data => Convert.ToBase64String(System.Security.Cryptography.SHA1.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(data)));
            string[][] cases = { new[] { "acme-7", digest("acme-7"), "1" }, new[] { "印章-7", digest("印章-7"), "1" }, new[] { "印章-7", "AAAA", "0" } };
            for (int i = 0; i < cases.Length; i++)
            {
                PdfSignImp imp = f.Ready("one.pdf", "seal" + i + ".pdf");
                Assert.Equal(0, imp.setSealData(cases[i][0], cases[i][1]));
                Assert.Equal(0, imp.setPdfStamperWithText(f.StartPath, "seal.png", 1, 100, 400, 120, "SD", "", 255, 0, 0, 0, 0, 5));
                Assert.Equal(0, imp.SignPdf(0, ""));
                string file = f.Path("seal" + i + ".pdf");
                // GetLastSignId gives the reference of the newest signature. PdfSignatureInfo must
                // end with the seal text and 1 for a matching digest or 0 otherwise, and it must
                // write the signer certificate to seal.cer.
                int xref = imp.GetLastSignId(file, "");
                string info = imp.PdfSignatureInfo(file, xref, "", f.Path("seal.cer"), true);
                Assert.EndsWith(";SD;" + cases[i][2], info);
                Assert.Equal(f.Cert.RawData, File.ReadAllBytes(f.Path("seal.cer")));
            }
        }
    }
}
