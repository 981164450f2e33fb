using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

namespace WeldaLia.Tests
{
    /// <summary>
    /// One scratch folder for every test: TEMP, the Mono certificate store (XDG_CONFIG_HOME) holding
    /// the test signer in My and Root, a "C:" folder for the error logs, and input files.
    /// </summary>
    public class Fixture
    {
        public const string Password = "secret";
        public readonly string Dir;
        public readonly string PfxPath;
        public readonly string CertB64;
        public readonly X509Certificate2 Cert;

        public Fixture()
        {
            Dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "weldalia-tests-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(Dir);
            Directory.CreateDirectory("C:");
            Environment.SetEnvironmentVariable("TEMP", Dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", System.IO.Path.Combine(Dir, "config"));
            PfxPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "signer.pfx");
            Cert = new X509Certificate2(PfxPath, Password);
            CertB64 = Convert.ToBase64String(Cert.RawData);
            File.WriteAllBytes(System.IO.Path.Combine(Dir, "signer.cer"), Cert.RawData);
            CertMgr("-add -c My " + System.IO.Path.Combine(Dir, "signer.cer"));
            CertMgr("-add -c Root " + System.IO.Path.Combine(Dir, "signer.cer"));
            CertMgr("-importKey -c -p " + Password + " My " + PfxPath);
            MakePdf("one.pdf", 1);
            MakePdf("two.pdf", 2);
            MakePdf("three.pdf", 3);
            using (Bitmap seal = new Bitmap(200, 200))
            using (Graphics g = Graphics.FromImage(seal))
            {
                g.Clear(Color.White);
                g.DrawEllipse(new Pen(Color.Red, 12), 10, 10, 180, 180);
                g.FillRectangle(Brushes.Red, 70, 70, 60, 60);
                seal.Save(Path("seal.png"), ImageFormat.Png);
            }
        }

        public string Path(string name) { return System.IO.Path.Combine(Dir, name); }

        /// <summary>The folder with a separator, as the stampers' startPath.</summary>
        public string StartPath { get { return Dir + System.IO.Path.DirectorySeparatorChar; } }

        static void CertMgr(string arguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo("certmgr", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
        }

        /// <summary>The output of one seal and SignPdf through PdfSignImp, as a page's script does it.</summary>
        public PdfReader Signed(string dest, Func<PdfSignImp, int> stamper, string source = "one.pdf")
        {
            PdfSignImp imp = Ready(source, dest);
            Assert.Equal(0, stamper(imp));
            Assert.Equal(0, imp.SignPdf(0, ""));
            return new PdfReader(Path(dest));
        }

        bool twiceSigned;

        /// <summary>once.pdf: one.pdf sealed with type 5 on page 1; twice.pdf: once.pdf sealed again with type 7 on page 2.</summary>
        public void MakeTwiceSigned()
        {
            if (twiceSigned)
                return;
            Signed("once.pdf", imp => imp.setPdfStamperWithText(StartPath, "seal.png", 1, 100, 400, 100, "ONE", "", 255, 0, 0, 0, 0, 5), "two.pdf").Close();
            Signed("twice.pdf", imp => imp.setPdfStamperWithText(StartPath, "seal.png", 2, 300, 600, 100, "TWO", "", 255, 0, 0, 0, 0, 7), "once.pdf").Close();
            twiceSigned = true;
        }

        public void MakePdf(string name, int pages)
        {
            Document doc = new Document(PageSize.A4);
            PdfWriter.GetInstance(doc, new FileStream(Path(name), FileMode.Create));
            doc.Open();
            for (int i = 1; i <= pages; i++)
            {
                doc.NewPage();
                doc.Add(new Paragraph("Page " + i + " of " + name));
            }
            doc.Close();
        }

        /// <summary>A PdfSignImp ready to seal: reader on source, output stream on dest, signer card set.</summary>
        public PdfSignImp Ready(string source, string dest)
        {
            PdfSignImp imp = new PdfSignImp();
            Assert.Equal(0, imp.setReader(Path(source), ""));
            Assert.Equal(0, imp.setFileStream(Path(dest)));
            Assert.Equal(0, imp.setSignCard(CertB64));
            return imp;
        }
    }

    [CollectionDefinition("pdf")]
    public class PdfCollection : ICollectionFixture<Fixture> { }
}
