// Stand-in for the object model of the Word program (Microsoft.Office.Interop.Word), which needs
// Word and COM and is not available here; plain classes, no COM. Documents.Open reads a .docx and
// keeps the plain text of its paragraphs; Document.ExportAsFixedFormat(..., wdExportFormatPDF)
// writes that text into an A4 PDF through Stubs.TextPdf. No layout, styles, images, XPS export,
// or formats other than .docx.
// Stubs.WpsApplication stands in for the WPS Office program, which exposes the same object model
// under the ProgId "KWps.Application". Mono's Microsoft.VisualBasic Interaction.CreateObject finds it
// by that ProgId: it scans the *.dll/*.exe files next to the calling assembly and in the
// application base directory for a public non-abstract class with a matching [ProgId], so
// Stubs.dll must be in one of those directories (no registration needed).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    public enum WdExportFormat
    {
        wdExportFormatPDF = 17,
        wdExportFormatXPS = 18,
    }

    public class Application
    {
        private readonly Documents _documents;

        public Application()
        {
            _documents = new Documents();
        }

        public Documents Documents
        {
            get { return _documents; }
        }

        public virtual void Quit()
        {
        }
    }

    public class Documents
    {
        internal Documents()
        {
        }

        // Throws FileNotFoundException for a missing file, InvalidDataException if it is not a docx.
        public Document Open(string FileName)
        {
            return new Document(Stubs.TextPdf.ReadDocxParagraphs(FileName));
        }
    }

    public class Document
    {
        private readonly List<string> _paragraphs;

        internal Document(List<string> paragraphs)
        {
            _paragraphs = paragraphs;
        }

        public void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat)
        {
            if (ExportFormat != WdExportFormat.wdExportFormatPDF)
                throw new NotSupportedException("Only wdExportFormatPDF is supported: " + ExportFormat);
            Stubs.TextPdf.WriteParagraphs(OutputFileName, _paragraphs);
        }

        public void Close()
        {
        }
    }
}

namespace Stubs
{
    [ProgId("KWps.Application")]
    [ComVisible(true)]
    public class WpsApplication : Microsoft.Office.Interop.Word.Application
    {
    }
}
