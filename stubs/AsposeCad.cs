// Stand-in for the paid Aspose.CAD renderer (not available here). Image.Load only checks that the
// drawing file exists and remembers its name and size; Save writes a one-page A4 PDF through
// Stubs.TextPdf whose text names the drawing ("Drawing: <file name>"). It does not parse or draw
// DWG/DXF geometry.
using System;
using System.Collections.Generic;
using System.IO;

namespace Aspose.CAD.ImageOptions
{
    public class PdfOptions
    {
    }
}

namespace Aspose.CAD
{
    public class Image : IDisposable
    {
        private readonly string _path;
        private readonly long _length;

        private Image(string path, long length)
        {
            _path = path;
            _length = length;
        }

        // Throws FileNotFoundException for a missing file.
        public static Image Load(string filePath)
        {
            var info = new FileInfo(filePath);
            if (!info.Exists) throw new FileNotFoundException("Drawing not found: " + filePath, filePath);
            return new Image(info.FullName, info.Length);
        }

        public void Save(string filePath, Aspose.CAD.ImageOptions.PdfOptions options)
        {
            Stubs.TextPdf.WriteParagraphs(filePath, new List<string>
            {
                "Drawing: " + Path.GetFileName(_path),
                "Size: " + _length + " bytes",
            });
        }

        public void Dispose()
        {
        }
    }
}
