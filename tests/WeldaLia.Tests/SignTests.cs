/*
 * Exercises PdfSignImp's three signing paths against files in the shared Fixture: an external
 * signer that signs the hash the library hands out, silent signing from a PFX, and two signatures
 * made on separate copies that are merged back onto the original. Outside signing follows a fixed
 * order: set up the stamper, read the hash, sign it with SignOutside, then hand the encoded
 * signature back. The "pdf" collection keeps these tests from running in parallel with the other
 * classes that share the same files.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using iTextSharp.text.pdf;
using Xunit;

namespace WeldaLia.Tests
{
    /// <summary>An outside signer, silent signing with a PFX, merging signatures.</summary>
    [Collection("pdf")]
    public class SignTests
    {
        readonly Fixture f;
        public SignTests(Fixture f) { this.f = f; }

        /// <summary>What SignMsg makes: a PKCS#7 holding the hash, signed with the test key.</summary>
        byte[] SignOutside(byte[] hash)
        {
            // Passing false for detached embeds the hash bytes as the signed content rather than
            // leaving them outside the message.
            SignedCms cms = new SignedCms(new ContentInfo(hash), false);
            // EndCertOnly puts only the signer's certificate in the message, not the chain above
            // it.
            cms.ComputeSignature(new CmsSigner(f.Cert) { IncludeOption = X509IncludeOption.EndCertOnly }, false);
            return cms.Encode();
        }

        [Fact]
        public void OutsideSignatureOverTheHashVerifies()
        {
            PdfSignImp imp = f.Ready("one.pdf", "outside.pdf");
            Assert.Equal(0, imp.setPdfStamperWithText(f.StartPath, "seal.png", 1, 100, 400, 120, "EXT", "", 0, 0, 0, 0, 0, 5));
            byte[] signature = SignOutside(Convert.FromBase64String(imp.getHashContent()));
            Assert.Equal(0, imp.AddSignData(0, "", Convert.ToBase64String(signature)));
            Assert.Equal(0, imp.VerifyPdf(f.Path("outside.pdf"), ""));
            // GetSignResult hands back exactly the base64 signature that AddSignData received.
            Assert.Equal(Convert.ToBase64String(signature), imp.GetSignResult());

            imp = f.Ready("one.pdf", "outside2.pdf");
            Assert.Equal(0, imp.setPdfStamperWithText(f.StartPath, "seal.png", 1, 100, 400, 120, "EXT", "", 0, 0, 0, 0, 0, 5));
            // A signature that is not base64 is refused with code 2.
            Assert.Equal(2, imp.AddSignData(0, "", "not base64!"));
            // Opening with FileShare.None throws if any handle is still open, so this checks that
            // the failed attempt released its output file.
            using (File.Open(f.Path("outside2.pdf"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        }

        [Fact]
        public void SilenceSignSignsWithThePfx()
        {
            PdfSignImp imp = new PdfSignImp();
            Assert.Equal(0, imp.SilenceSign(f.Path("one.pdf"), f.Path("silent.pdf"), f.PfxPath, Fixture.Password, f.Path("seal.png"), 200, 300, 1, 100));
            Assert.Equal(0, imp.VerifyPdf(f.Path("silent.pdf"), ""));
            PdfReader reader = new PdfReader(f.Path("silent.pdf"));
            PdfPkcs7 pk = reader.AcroFields.VerifySignature(reader.AcroFields.GetSignatureNames().Single());
            // The certificate embedded in the signature must be the fixture's own certificate,
            // byte for byte.
            Assert.Equal(f.Cert.RawData, pk.SigningCertificate.GetEncoded());
            // A wrong PFX password gives -2.
            Assert.Equal(-2, imp.SilenceSign(f.Path("one.pdf"), f.Path("silent2.pdf"), f.PfxPath, "wrong", f.Path("seal.png"), 200, 300, 1, 100));
        }

        [Fact]
        public void MergedSignaturesVerifyOverTheOriginal()
        {
            PdfSignImp imp = f.Ready("two.pdf", "copyA.pdf");
            Assert.Equal(0, imp.setPdfStamperWithText(f.StartPath, "seal.png", 1, 100, 400, 100, "A", "", 255, 0, 0, 0, 0, 5));
            Assert.Equal(0, imp.SignPdf(0, ""));
            // The second signature starts again from the untouched two.pdf and writes copyB.pdf,
            // so neither copy builds on the other.
            Assert.Equal(0, imp.setReader(f.Path("two.pdf"), ""));
            Assert.Equal(0, imp.setFileStream(f.Path("copyB.pdf")));
            Assert.Equal(0, imp.setSignCard(f.CertB64));
            Assert.Equal(0, imp.setPdfStamperWithImg(f.StartPath, "seal.png", 2, 300, 600, 100, "B", "", 0, 0, 5));
            byte[] outside = SignOutside(Convert.FromBase64String(imp.getMergeHashContent()));
            Assert.Equal(0, imp.addMergeSignData(Convert.ToBase64String(outside)));
            Assert.Equal(0, imp.SignPdf(0, ""));

            // The merge info XML has one signature node per copy signed, in order, and the second
            // carries the outside signature's base64.
            string info = imp.getMergeInfo();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(info);
            Assert.Equal(2, doc.SelectNodes("/SignaturePdf/signature").Count);
            Assert.Equal(Convert.ToBase64String(outside), doc.SelectSingleNode("/SignaturePdf/signature[2]/signContent").InnerText);

            // A fresh instance given text that is not XML returns 5.
            Assert.Equal(5, new PdfSignImp().mergePdf(f.Path("two.pdf"), "", "not xml", f.Path("merged.pdf")));
            Assert.Equal(0, imp.mergePdf(f.Path("two.pdf"), "", info, f.Path("merged.pdf")));
            byte[] original = File.ReadAllBytes(f.Path("two.pdf"));
            PdfReader merged = new PdfReader(f.Path("merged.pdf"));
            Assert.Equal(2, merged.AcroFields.GetSignatureNames().Count);
            foreach (string name in merged.AcroFields.GetSignatureNames())
            {
                int[] range = merged.AcroFields.GetSignatureDictionary(name).GetAsArray(PdfName.Byterange).ArrayList.Select(n => ((PdfNumber)n).IntValue).ToArray();
                // Both signatures cover the same span of the original: for a file of N bytes the
                // range is [0, N-9, N-9, 0], e.g. N = 1000 gives [0, 991, 991, 0].
                Assert.Equal(new[] { 0, original.Length - 9, original.Length - 9, 0 }, range);
                Assert.True(merged.AcroFields.VerifySignature(name).Verify(), name);
            }
            Assert.Equal(0, imp.cleanMergeInfo());
            // After cleanMergeInfo the XML is an empty root again.
            Assert.Equal("<SignaturePdf></SignaturePdf>", imp.getMergeInfo());
        }
    }
}
