using System;
using iTextSharp.text.pdf;
using Xunit;

namespace WeldaLia.Tests
{
    [Collection("pdf")]
    public class SealTests
    {
        readonly Fixture f;
        public SealTests(Fixture f) { this.f = f; }

        [Fact]
        public void TextSealSignsAndVerifies()
        {
            PdfSignImp imp = f.Ready("one.pdf", "text.pdf");
            Assert.Equal(0, imp.setPdfStamperWithText(f.StartPath, "seal.png", 1, 100, 400, 120, "SEAL-1", "TEST", 255, 0, 0, 0, 0, 5));
            Assert.Equal(0, imp.SignPdf(0, ""));
            Assert.Equal(0, imp.VerifyPdf(f.Path("text.pdf"), ""));
            PdfReader reader = new PdfReader(f.Path("text.pdf"));
            PdfDictionary sig = reader.AcroFields.GetSignatureDictionary(reader.AcroFields.GetSignatureNames()[0]);
            Assert.Equal("SEAL-1", sig.GetAsString(PdfName.Reason).ToString());
            Assert.Equal("5", sig.GetAsString(PdfName.Contactinfo).ToString());
            Assert.Equal(Convert.ToBase64String(sig.GetAsString(PdfName.Contents).GetOriginalBytes()).TrimEnd('A', '='), imp.GetSignResult().TrimEnd('A', '='));
            reader.Close();
        }
    }
}
