// Facade: PelvivelTextSharp is the name under which src/ calls the PDF library. This file and
// Pdf.cs hand on to the served iTextSharp.LGPLv2.Core port (iTextSharp 4.1.6), keeping the
// names and shapes that src/ uses. Only the members that src/ calls are here.
using System.Drawing.Imaging;
using System.IO;

namespace PelvivelTextSharp.text
{
    public class Rectangle : iTextSharp.text.Rectangle
    {
        public Rectangle(float llx, float lly, float urx, float ury) : base(llx, lly, urx, ury) { }
        public Rectangle(float urx, float ury) : base(urx, ury) { }
        internal Rectangle(iTextSharp.text.Rectangle rect) : base(rect) { }
    }

    public class Document : iTextSharp.text.Document
    {
        public Document(Rectangle pageSize) : base(pageSize) { }

        /// <summary>The stream a writer writes this document to; closing the document closes it.</summary>
        internal Stream Output;

        public override void Close()
        {
            base.Close();
            if (Output != null)
                Output.Close();
        }
    }

    public class Image
    {
        internal readonly iTextSharp.text.Image Inner;

        internal Image(iTextSharp.text.Image inner) { Inner = inner; }

        public static Image GetInstance(string filename)
        {
            return new Image(iTextSharp.text.Image.GetInstance(File.ReadAllBytes(filename)));
        }

        /// <summary>The bitmap is saved in the given format and read back by the library.</summary>
        public static Image GetInstance(System.Drawing.Image image, ImageFormat format)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                image.Save(ms, format);
                return new Image(iTextSharp.text.Image.GetInstance(ms.ToArray()));
            }
        }

        public void SetAbsolutePosition(float absoluteX, float absoluteY) { Inner.SetAbsolutePosition(absoluteX, absoluteY); }
        public void ScaleToFit(float fitWidth, float fitHeight) { Inner.ScaleToFit(fitWidth, fitHeight); }
    }
}
