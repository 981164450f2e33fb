// Stand-in for the paid Aspose.Words renderer (not available here). Document reads a .docx and
// keeps the plain text of its paragraphs; Save(..., SaveFormat.Pdf) writes that text, one
// paragraph per line block, into an A4 PDF through Stubs.TextPdf. It does not keep layout,
// styles, tables as tables, images, headers or footers, and reads no format other than .docx.
using System;
using System.Collections.Generic;

namespace Aspose.Words
{
    public enum SaveFormat { Pdf }

    public class Document
    {
        private readonly List<string> _paragraphs;

        // Throws FileNotFoundException for a missing file, InvalidDataException if it is not a docx.
        public Document(string fileName)
        {
            _paragraphs = Stubs.TextPdf.ReadDocxParagraphs(fileName);
        }

        public void Save(string fileName, SaveFormat format)
        {
            if (format != SaveFormat.Pdf) throw new NotSupportedException("Only SaveFormat.Pdf is supported: " + format);
            Stubs.TextPdf.WriteParagraphs(fileName, _paragraphs);
        }
    }
}
