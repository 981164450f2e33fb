/*
 * Checks how PdfSignImp reads existing signatures: the result codes of whole-file verification,
 * the semicolon-separated signer strings, filtering by seal type and page, IsSignature's error
 * codes, the text and XML summaries, counts and field xrefs, and removal of a signature. xUnit
 * builds a new instance for each test, so the constructor calls MakeTwiceSigned before every test
 * and each test gets its own PdfSignImp. Expected xrefs come from SignatureXrefs, which probes the
 * first three field indexes. Where the same file feeds several calls, the tests compare their
 * answers with each other.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace WeldaLia.Tests
{
    /// <summary>Verify, read, count and delete signatures.</summary>
    [Collection("pdf")]
    public class VerifyTests
    {
        readonly Fixture f;
        /// <summary>
        /// One instance per test; the tests call it with a different file each time rather than
        /// setting it up first.
        /// </summary>
        readonly PdfSignImp imp = new PdfSignImp();
        public VerifyTests(Fixture f) { this.f = f; f.MakeTwiceSigned(); }

        int[] SignatureXrefs(string name)
        {
            // getXerf returns 0 when there is no field at that index, so the zeros are dropped;
            // twice.pdf yields two xrefs and two.pdf none.
            return new[] { 0, 1, 2 }.Select(i => imp.getXerf(f.Path(name), "", i)).Where(x => x != 0).ToArray();
        }

        [Fact]
        public void VerifyPdfCodes()
        {
            Assert.Equal(0, imp.VerifyPdf(f.Path("once.pdf"), ""));
            byte[] bytes = File.ReadAllBytes(f.Path("once.pdf"));
            // Flipping one bit at byte 100 makes VerifyPdf return -1; an unsigned file gives 1 and
            // a file that is not a PDF gives 2.
            bytes[100] ^= 0x01;
            File.WriteAllBytes(f.Path("tampered.pdf"), bytes);
            Assert.Equal(-1, imp.VerifyPdf(f.Path("tampered.pdf"), ""));
            Assert.Equal(1, imp.VerifyPdf(f.Path("one.pdf"), ""));
            File.WriteAllText(f.Path("garbage.pdf"), "not a pdf");
            Assert.Equal(2, imp.VerifyPdf(f.Path("garbage.pdf"), ""));
        }

        /// <summary>A PFX of a new key and certificate that no store holds.</summary>
        string StrangerPfx()
        {
            // Builds a 2048-bit RSA key and a self-signed certificate, since issuer and subject
            // are the same name and it is signed with its own key. It is valid from a day ago for
            // thirty days, and is saved to a PKCS#12 file under the password "pw".
            RsaKeyPairGenerator gen = new RsaKeyPairGenerator();
            gen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair pair = gen.GenerateKeyPair();
            X509V3CertificateGenerator cg = new X509V3CertificateGenerator();
            X509Name name = new X509Name("CN=Stranger");
            cg.SetSerialNumber(BigInteger.ValueOf(7));
            cg.SetIssuerDN(name);
            cg.SetSubjectDN(name);
            cg.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            cg.SetNotAfter(DateTime.UtcNow.AddDays(30));
            cg.SetPublicKey(pair.Public);
            X509Certificate cert = cg.Generate(new Asn1SignatureFactory("SHA256WithRSA", pair.Private));
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("stranger", new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(cert) });
            string path = f.Path("stranger.pfx");
            using (FileStream fs = File.Create(path))
                store.Save(fs, "pw".ToCharArray(), new SecureRandom());
            return path;
        }

        [Fact]
        public void VerifyPdfSignatureReportsSignerAndChain()
        {
            // VerifyPdfSignature returns fields split by ';': the signer's common name, the
            // signing time, then two flags that are both "1" for the fixture's certificate.
            int xref = imp.GetLastSignId(f.Path("once.pdf"), "");
            string[] trusted = imp.VerifyPdfSignature(f.Path("once.pdf"), xref, "").Split(';');
            Assert.Equal("Test Signer", trusted[0]);
            Assert.Equal(new[] { "1", "1" }, trusted.Skip(2));
            // once.pdf with its signing time changed to the afternoon, in a string of the same length
            string latin = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(f.Path("once.pdf")));
            // The pattern matches the 14-digit /M date with its offset, and the replacement has
            // the same length, so no byte offset in the file moves. Latin-1 maps each byte to one
            // char and back, so binary streams survive the round trip.
            latin = Regex.Replace(latin, @"/M\(D:\d{14}[+-]\d\d'\d\d'\)", "/M(D:20261214153000+00'00')");
            File.WriteAllBytes(f.Path("afternoon.pdf"), Encoding.GetEncoding(28591).GetBytes(latin));
            string afternoon = PdfDate.Decode("D:20261214153000+00'00'").ToString("yyyy-MM-dd HH:mm:ss");
            // Both VerifyPdfSignature and PdfSignatureInfo put this /M time in field 1, so the
            // time is read from the signature dictionary.
            Assert.Equal(afternoon, imp.VerifyPdfSignature(f.Path("afternoon.pdf"), xref, "").Split(';')[1]);
            Assert.Equal(afternoon, imp.PdfSignatureInfo(f.Path("afternoon.pdf"), xref, "", f.Path("out.cer"), false).Split(';')[1]);

            // The self-signed stranger certificate still signs without error; the checks below
            // show how it is reported.
            Assert.Equal(0, imp.SilenceSign(f.Path("one.pdf"), f.Path("stranger.pdf"), StrangerPfx(), "pw", f.Path("seal.png"), 200, 300, 1, 100));
            int strangerXref = imp.GetLastSignId(f.Path("stranger.pdf"), "");
            string[] stranger = imp.VerifyPdfSignature(f.Path("stranger.pdf"), strangerXref, "").Split(';');
            string[] info = imp.PdfSignatureInfo(f.Path("stranger.pdf"), strangerXref, "", f.Path("stranger.cer"), true).Split(';');
            // A signature without seal data fails the seal check and is counted when no type is asked for.
            Assert.Equal("0", info[3]);
            Assert.Equal(1, imp.GetSignNumberByType(f.Path("stranger.pdf"), "", "0", "0"));
            Assert.Equal("Stranger", stranger[0]);
            Assert.Equal("1", stranger[2]);
            // For the stranger the fourth field is negative where the fixture's certificate gives
            // "1".
            Assert.True(int.Parse(stranger[3]) < 0);
            // The file was just signed and not altered, yet VerifyPdf returns -1, so whole-file
            // verification also fails on the signer's certificate, not only on changed bytes.
            Assert.Equal(-1, imp.VerifyPdf(f.Path("stranger.pdf"), ""));
        }

        [Fact]
        public void VerifyBySealTypeChecksOnlyThatTypeAndThosePages()
        {
            // The third argument is the seal type and the fourth the pages, with "0" meaning any
            // type or all pages and "1-2" a range. A selection with no matching signature gives 1,
            // as with type 9 or type 7 on page 1, and the type-5 check over pages 1 to 2 gives -1.
            Assert.Equal(0, imp.VerifyPDFBySealType(f.Path("twice.pdf"), "", "7", "0"));
            Assert.Equal(0, imp.VerifyPDFBySealType(f.Path("twice.pdf"), "", "0", "2"));
            Assert.Equal(-1, imp.VerifyPDFBySealType(f.Path("twice.pdf"), "", "5", "1-2"));
            Assert.Equal(1, imp.VerifyPDFBySealType(f.Path("twice.pdf"), "", "9", "0"));
            Assert.Equal(1, imp.VerifyPDFBySealType(f.Path("twice.pdf"), "", "7", "1"));
            // A file this class never creates gives 2.
            Assert.Equal(2, imp.VerifyPDFBySealType(f.Path("garbage-none.pdf"), "", "7", "0"));
        }

        [Fact]
        public void IsSignatureCodes()
        {
            Assert.Equal(0, imp.IsSignature(f.Path("once.pdf"), imp.GetLastSignId(f.Path("once.pdf"), ""), ""));
            Assert.Equal(0, imp.AddBarcode(f.Path("once.pdf"), f.Path("qr-field.pdf"), "", "hello", 400, 700, 1));
            // The field that AddBarcode adds is the last one SignatureXrefs finds, and IsSignature
            // reports it with -3.
            Assert.Equal(-3, imp.IsSignature(f.Path("qr-field.pdf"), SignatureXrefs("qr-field.pdf").Last(), ""));
            using (FileStream os = File.Create(f.Path("form.pdf")))
            {
                // This stamper is not in append mode and adds a plain text field, so the resulting
                // file holds a form field but no signature.
                PdfStamper stamper = new PdfStamper(new PdfReader(f.Path("one.pdf")), os);
                stamper.AddAnnotation(new TextField(stamper.Writer, new iTextSharp.text.Rectangle(100, 100, 200, 120), "name").GetTextField(), 1);
                stamper.Close();
            }
            // getXerf index 0 returns the text field's xref, which shows that it counts fields of
            // any kind; IsSignature answers -5 for it.
            Assert.Equal(-5, imp.IsSignature(f.Path("form.pdf"), imp.getXerf(f.Path("form.pdf"), "", 0), ""));
            // An xref the file does not contain gives -1, and a file that does not exist gives -4.
            Assert.Equal(-1, imp.IsSignature(f.Path("once.pdf"), 9999, ""));
            Assert.Equal(-4, imp.IsSignature(f.Path("no-such.pdf"), 1, ""));
        }

        [Fact]
        public void SignatureInfoReadsEachSignature()
        {
            int[] xrefs = SignatureXrefs("twice.pdf");
            string info = imp.PdfSignatureInfo(f.Path("once.pdf"), imp.GetLastSignId(f.Path("once.pdf"), ""), "", f.Path("out.cer"), false);
            // PdfSignatureInfo gives signer, date and time, signId and a final flag, and writes
            // the signing certificate to the .cer path.
            Assert.Matches("^Test Signer;[0-9-]+ [0-9:]+;ONE;1$", info);
            Assert.Equal(f.Cert.RawData, File.ReadAllBytes(f.Path("out.cer")));

            // GetSerialNumber returns the bytes least significant first, so they are reversed and
            // read as an unsigned big-endian number to get the decimal serial that AllPdfSignInfo
            // prints.
            string serial = new Org.BouncyCastle.Math.BigInteger(1, f.Cert.GetSerialNumber().Reverse().ToArray()).ToString();
            string all = imp.AllPdfSignInfo(f.Path("twice.pdf"), "");
            // Splitting on the serial marker and subtracting one counts its occurrences: two
            // signatures by the same certificate give 2.
            Assert.Equal(2, all.Split(new[] { "serialNum=" + serial + ";" }, StringSplitOptions.None).Length - 1);
            Assert.StartsWith("CN=Test Signer", all);
            using (FileStream os = File.Create(f.Path("once-form.pdf")))
            {
                // Append mode adds the text field without rewriting the bytes the signature
                // covers; the entry written for the document is only the signature's, with nothing
                // for the text field.
                PdfStamper stamper = new PdfStamper(new PdfReader(f.Path("once.pdf")), os, '\0', true);
                stamper.AddAnnotation(new TextField(stamper.Writer, new iTextSharp.text.Rectangle(100, 100, 200, 120), "note").GetTextField(), 1);
                stamper.Close();
            }
            Assert.Equal("CN=Test Signer,O=WeldaLia Test,serialNum=" + serial + ";", imp.AllPdfSignInfo(f.Path("once-form.pdf"), ""));

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(imp.GetAllSignaturesXML(f.Path("twice.pdf"), "", false));
            XmlNodeList signatures = doc.SelectNodes("/SignaturePdf/signature");
            // GetAllSignaturesXML lists the signatures in the same order as their field xrefs,
            // with signId ONE then TWO and valid "0" then "1".
            Assert.Equal(xrefs.Select(x => x.ToString()), signatures.Cast<XmlNode>().Select(n => n["xref"].InnerText));
            Assert.Equal(new[] { "ONE", "TWO" }, signatures.Cast<XmlNode>().Select(n => n["signId"].InnerText));
            Assert.Equal(new[] { "0", "1" }, signatures.Cast<XmlNode>().Select(n => n["valid"].InnerText));
            Assert.Equal("Test Signer", signatures[1]["signer"].InnerText);
        }

        [Fact]
        public void CountsAndPositionsForZeroOneAndTwoSignatures()
        {
            Assert.Equal(3, imp.getPDFPageNumber(f.Path("three.pdf"), ""));
            // A missing file gives -1 for the page count.
            Assert.Equal(-1, imp.getPDFPageNumber(f.Path("no-such.pdf"), ""));
            // hasBeenSigned is a 0 or 1 flag, while getSignatureNumber gives the actual count.
            Assert.Equal(new[] { 0, 1, 1 }, new[] { "two.pdf", "once.pdf", "twice.pdf" }.Select(n => imp.hasBeenSigned(f.Path(n), "")));
            Assert.Equal(new[] { 0, 1, 2 }, new[] { "two.pdf", "once.pdf", "twice.pdf" }.Select(n => imp.getSignatureNumber(f.Path(n), "")));
            Assert.Equal(1, imp.GetSignNumberByType(f.Path("twice.pdf"), "", "7", "0"));
            Assert.Equal(2, imp.GetSignNumberByType(f.Path("twice.pdf"), "", "0", "0"));
            Assert.Equal(1, imp.GetSignNumberByType(f.Path("twice.pdf"), "", "0", "2"));
            Assert.Equal(0, imp.GetSignNumberByType(f.Path("twice.pdf"), "", "5", "2-3"));
            // A page selection that cannot be parsed, such as "x", gives -1.
            Assert.Equal(-1, imp.GetSignNumberByType(f.Path("twice.pdf"), "", "0", "x"));
            int[] xrefs = SignatureXrefs("twice.pdf");
            Assert.Equal(2, xrefs.Length);
            // The single signature of once.pdf has the same xref as the first signature of
            // twice.pdf, and GetLastSignId returns the highest-placed one or 0 when there is none.
            Assert.Equal(xrefs[0], imp.GetLastSignId(f.Path("once.pdf"), ""));
            Assert.Equal(xrefs[1], imp.GetLastSignId(f.Path("twice.pdf"), ""));
            Assert.Equal(0, imp.GetLastSignId(f.Path("two.pdf"), ""));
            Assert.Equal(0, imp.getXerf(f.Path("two.pdf"), "", 0));
        }

        [Fact]
        public void DeletingTheLastSignatureGivesTheRevisionBefore()
        {
            int[] xrefs = SignatureXrefs("twice.pdf");
            // Removing the last signature in any of these three ways gives once.pdf byte for byte,
            // so that signature and everything after it are cut off.
            Assert.Equal(0, imp.RemoveTheQrCodeImg(f.Path("twice.pdf"), xrefs[1], "", f.Path("removed.pdf")));
            Assert.Equal(File.ReadAllBytes(f.Path("once.pdf")), File.ReadAllBytes(f.Path("removed.pdf")));
            Assert.Equal(0, imp.DeleteSignature(f.Path("twice.pdf"), xrefs[1], "", f.Path("deleted.pdf")));
            Assert.Equal(File.ReadAllBytes(f.Path("once.pdf")), File.ReadAllBytes(f.Path("deleted.pdf")));
            Assert.Equal(0, imp.DeleteQrCodeImg(f.Path("twice.pdf"), xrefs[1], "", f.Path("dq.pdf")));
            Assert.Equal(File.ReadAllBytes(f.Path("once.pdf")), File.ReadAllBytes(f.Path("dq.pdf")));
            // An xref that is not a signature in the file gives -2.
            Assert.Equal(-2, imp.RemoveTheQrCodeImg(f.Path("twice.pdf"), 9999, "", f.Path("none.pdf")));
        }

        [Fact]
        public void DeletingAnEarlierSignatureDropsItsField()
        {
            int[] xrefs = SignatureXrefs("twice.pdf");
            // An earlier signature cannot be cut off this way, so its field stays under the name
            // "Signature1delete" while the later "Signature2" is kept.
            Assert.Equal(0, imp.DeleteSignature(f.Path("twice.pdf"), xrefs[0], "", f.Path("dropped.pdf")));
            PdfReader reader = new PdfReader(f.Path("dropped.pdf"));
            Assert.Equal(new[] { "Signature1delete", "Signature2" }, reader.AcroFields.Fields.Keys.OrderBy(n => n));
            reader.Close();
            // DeleteQrCodeImg refuses an earlier signature with 5, and an unknown xref with -2.
            Assert.Equal(5, imp.DeleteQrCodeImg(f.Path("twice.pdf"), xrefs[0], "", f.Path("dq5.pdf")));
            Assert.Equal(-2, imp.DeleteQrCodeImg(f.Path("twice.pdf"), 9999, "", f.Path("dq5.pdf")));
        }
    }
}
