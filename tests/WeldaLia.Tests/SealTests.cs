using System;
using System.IO;
using System.Linq;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Cms;
using Xunit;

namespace WeldaLia.Tests
{
    /// <summary>Jobs 1 to 6, 10 and 11: the stampers, then SignPdf.</summary>
    [Collection("pdf")]
    public class SealTests
    {
        readonly Fixture f;
        public SealTests(Fixture f) { this.f = f; }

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
            Assert.Equal("SEAL-1", sig.GetAsString(PdfName.Reason).ToString());
            Assert.Equal("5", sig.GetAsString(PdfName.Contactinfo).ToString());
            byte[] pkcs7 = Convert.FromBase64String(imp.GetSignResult());
            Assert.Equal(pkcs7, sig.GetAsString(PdfName.Contents).GetOriginalBytes().Take(pkcs7.Length));
            reader.Close();
        }

        [Fact]
        public void TimestampUrlPutsTheServersTokenIntoThePkcs7()
        {
            System.Net.HttpListener tsa = TsaServer.Start(18318);
            try
            {
                PdfSignImp imp = f.Ready("one.pdf", "stamped.pdf");
                Assert.Equal(0, imp.setPdfStamperWithText2(f.StartPath, "seal.png", 1, 100, 400, 120, 80, "SEAL-2", "T", 0, 0, 255, 0, 90, 3));
                Assert.Equal(0, imp.SignPdf(1, "http://127.0.0.1:18318/"));
                Assert.Equal(0, imp.VerifyPdf(f.Path("stamped.pdf"), ""));
                SignerInformation signer = new CmsSignedData(Convert.FromBase64String(imp.GetSignResult())).GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
                Assert.NotNull(signer.UnsignedAttributes[new Org.BouncyCastle.Asn1.DerObjectIdentifier("1.2.840.113549.1.9.16.2.14")]);

                imp = f.Ready("one.pdf", "nostamp.pdf");
                Assert.Equal(0, imp.setPdfStamperWithText2(f.StartPath, "seal.png", 1, 100, 400, 120, 80, "SEAL-2", "T", 0, 0, 255, 0, 0, 3));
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
            using (FileStream os = new FileStream(f.Path("locked.pdf"), FileMode.Create))
                PdfEncryptor.Encrypt(new PdfReader(f.Path("one.pdf")), os, true, "user", "owner", PdfWriter.ALLOW_PRINTING);
            PdfSignImp imp = new PdfSignImp();
            Assert.Equal(1, imp.setReader(f.Path("locked.pdf"), "wrong"));
            Assert.Equal(2, imp.setReader(f.Path("locked.pdf"), "user"));
            Assert.Equal(0, imp.setReader(f.Path("locked.pdf"), "owner"));

            imp = f.Ready("one.pdf", "missing.pdf");
            File.Delete("C:/pelvivelTgLog.txt");
            Assert.Equal(1, imp.setPdfStamperWithText(f.StartPath, "no-such.png", 1, 100, 400, 120, "S", "", 0, 0, 0, 0, 0, 5));
            Assert.True(File.Exists("C:/pelvivelTgLog.txt"));
        }

        [Theory]
        [InlineData("")]
        [InlineData("watermark.png")]
        public void ImageSealSignsWithAndWithoutWatermark(string watermark)
        {
            string mark = watermark == "" ? "" : f.Path("seal.png");
            PdfReader reader = f.Signed("img" + watermark + ".pdf", imp => imp.setPdfStamperWithImg(f.StartPath, "seal.png", 1, 100, 400, 120, "SEAL-3", mark, 0, 180, 2));
            Assert.Equal("2", OnlySignature(reader).GetAsString(PdfName.Contactinfo).ToString());
            Assert.Equal(0, new PdfSignImp().VerifyPdf(f.Path("img" + watermark + ".pdf"), ""));
        }

        [Fact]
        public void Base64SealIsWrittenUnderTempAndSigned()
        {
            string b64 = Convert.ToBase64String(File.ReadAllBytes(f.Path("seal.png")));
            PdfReader reader = f.Signed("plugin.pdf", imp => imp.setPluginPdfStamper(b64, 1, 200, 500, 100, "SEAL-4", 1));
            Assert.Equal("SEAL-4", OnlySignature(reader).GetAsString(PdfName.Reason).ToString());
            Assert.Equal(0, new PdfSignImp().VerifyPdf(f.Path("plugin.pdf"), ""));
            Assert.Equal(1, f.Ready("one.pdf", "bad64.pdf").setPluginPdfStamper("not base64!", 1, 200, 500, 100, "S", 1));
        }

        /// <summary>Pages of the signature's _QF_ widgets, by field name.</summary>
        static int[] CrossPages(PdfReader reader)
        {
            return reader.AcroFields.Fields.Keys.Where(n => n.Contains("_QF_")).Select(n => (int)reader.AcroFields.GetFieldPositions(n)[0]).OrderBy(p => p).ToArray();
        }

        [Fact]
        public void OneSealOnSeveralPages()
        {
            string b64 = Convert.ToBase64String(File.ReadAllBytes(f.Path("seal.png")));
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
            PdfReader text = f.Signed("pos.pdf", imp => imp.setMutiSignStamperText(f.StartPath, "seal.png", 100, "P1", "POS", 255, 0, 0, "100,400,1;300,600,2;200,200,3"), "three.pdf");
            PdfReader img = f.Signed("posimg.pdf", imp => imp.setMutiSignStamperImg(f.StartPath, "seal.png", 80, "P2", "", "100,400,1;300,600,2"), "three.pdf");
            Assert.Equal(new[] { 2, 3 }, CrossPages(text));
            float[] second = text.AcroFields.GetFieldPositions(text.AcroFields.Fields.Keys.Single(n => n.EndsWith("_QF_1")));
            Assert.Equal(new float[] { 2, 300, 500, 400, 600 }, second);
            Assert.Equal(new[] { 2 }, CrossPages(img));
            Assert.Equal(0, new PdfSignImp().VerifyPdf(f.Path("posimg.pdf"), ""));
        }

        [Fact]
        public void CrossPageSealSlicesTheImageAtTheRightEdge()
        {
            PdfReader qf = f.Signed("qf.pdf", imp => imp.setQFPdfStamper(f.StartPath, "seal.png", 1, 0, 500, 120, "QF1"), "three.pdf");
            PdfReader select = f.Signed("qfsel.pdf", imp => imp.setSelectQFPdfStamper(f.StartPath, "seal.png", 1, 0, 500, 120, "QF2", 3, "1,3", 1), "three.pdf");
            Assert.Equal(new[] { 2, 3 }, CrossPages(qf));
            foreach (string name in qf.AcroFields.Fields.Keys)
            {
                float[] at = qf.AcroFields.GetFieldPositions(name);
                Assert.True(at[3] > qf.GetPageSize((int)at[0]).Right - 60, name + " stands at the right edge");
            }
            Assert.Equal(new[] { 3 }, CrossPages(select));
            Assert.Equal(0, new PdfSignImp().VerifyPdf(f.Path("qf.pdf"), ""));
            Assert.Equal(0, new PdfSignImp().VerifyPdf(f.Path("qfsel.pdf"), ""));
        }

        [Fact]
        public void SealWithoutSignatureLeavesAFieldWithPlaceholderContents()
        {
            PdfSignImp imp = f.Ready("one.pdf", "nosign.pdf");
            Assert.Equal(0, imp.setPdfStamperNoSign(f.StartPath, "seal.png", 1, 100, 400, 100, "NS", 4));
            PdfReader reader = new PdfReader(f.Path("nosign.pdf"));
            PdfDictionary sig = OnlySignature(reader);
            Assert.Equal(System.Text.Encoding.ASCII.GetBytes("123456"), sig.GetAsString(PdfName.Contents).GetOriginalBytes().Take(6));
            Assert.NotNull(reader.AcroFields.GetFieldItem(reader.AcroFields.GetSignatureNames().Single()).GetMerged(0).GetAsDict(PdfName.Ap));
            Assert.Equal(2, imp.VerifyPdf(f.Path("nosign.pdf"), ""));
        }

        [Fact]
        public void SealDataIsCheckedByPdfSignatureInfo()
        {
            string digest = Convert.ToBase64String(System.Security.Cryptography.SHA1.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes("acme-7")));
            foreach (string check in new[] { digest, "AAAA" })
            {
                PdfSignImp imp = f.Ready("one.pdf", "seal" + check.Length + ".pdf");
                Assert.Equal(0, imp.setSealData("acme-7", check));
                Assert.Equal(0, imp.setPdfStamperWithText(f.StartPath, "seal.png", 1, 100, 400, 120, "SD", "", 255, 0, 0, 0, 0, 5));
                Assert.Equal(0, imp.SignPdf(0, ""));
                string file = f.Path("seal" + check.Length + ".pdf");
                int xref = imp.GetLastSignId(file, "");
                string info = imp.PdfSignatureInfo(file, xref, "", f.Path("seal.cer"), true);
                Assert.EndsWith(check == digest ? ";SD;1" : ";SD;0", info);
                Assert.Equal(f.Cert.RawData, File.ReadAllBytes(f.Path("seal.cer")));
            }
        }
    }
}
