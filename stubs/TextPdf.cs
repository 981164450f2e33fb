// Helper shared by the stand-ins for outside document renderers (Aspose.Words, Word/WPS interop,
// Aspose.CAD). It reads the paragraph text of a .docx and writes plain text paragraphs into an A4
// PDF through the iTextSharp port. It keeps no layout, styles, images or tables: text only.
// Fonts are the PDF built-ins (Helvetica, STSong-Light for text outside Latin-1); no font files.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Stubs
{
    internal static class TextPdf
    {
        private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        // The text of each w:p of word/document.xml (the w:t texts of that paragraph, joined).
        // Throws FileNotFoundException for a missing file, InvalidDataException for anything that is not a docx.
        public static List<string> ReadDocxParagraphs(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("File not found: " + path, path);

            XDocument xml;
            using (var stream = File.OpenRead(path))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read)) // InvalidDataException when not a zip
            {
                var entry = zip.GetEntry("word/document.xml");
                if (entry == null) throw new InvalidDataException("Not a Word document (no word/document.xml): " + path);
                try
                {
                    using (var s = entry.Open()) xml = XDocument.Load(s);
                }
                catch (XmlException e)
                {
                    throw new InvalidDataException("Broken word/document.xml in " + path + ": " + e.Message, e);
                }
            }
            if (xml.Root == null || xml.Root.Name != W + "document")
                throw new InvalidDataException("Not a Word document (no w:document root): " + path);

            var result = new List<string>();
            foreach (var p in xml.Root.Descendants(W + "p"))
            {
                var sb = new StringBuilder();
                foreach (var t in p.Descendants(W + "t"))
                {
                    // a w:t inside a nested paragraph (e.g. a text box) belongs to that paragraph
                    if (t.Ancestors(W + "p").First() == p) sb.Append(t.Value);
                }
                result.Add(sb.ToString());
            }
            return result;
        }

        // Writes an A4 PDF with one paragraph per text.
        public static void WriteParagraphs(string pdfPath, IEnumerable<string> paragraphs)
        {
            var latin = FontFactory.GetFont(FontFactory.HELVETICA, 11f);
            Font cjk = null;

            using (var fs = new FileStream(pdfPath, FileMode.Create, FileAccess.Write))
            {
                var doc = new Document(PageSize.A4, 56f, 56f, 56f, 56f);
                var writer = PdfWriter.GetInstance(doc, fs);
                doc.Open();
                writer.PageEmpty = false; // an empty input still gives one (blank) page
                foreach (var text in paragraphs)
                {
                    var font = latin;
                    if (text != null && text.Any(c => c > '\u00ff'))
                    {
                        if (cjk == null)
                            cjk = new Font(BaseFont.CreateFont("STSong-Light", "UniGB-UCS2-H", BaseFont.NOT_EMBEDDED), 11f);
                        font = cjk;
                    }
                    doc.Add(new Paragraph(string.IsNullOrEmpty(text) ? " " : text, font));
                }
                doc.Close();
            }
        }
    }
}
