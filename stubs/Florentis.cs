// Stand-in for the Wacom signature pad SDK (Florentis: SigCtl, DynamicCapture, SigObj), which needs
// the pad device. Capture shows no dialog and reads no pad: it succeeds and stores in the SigCtl's
// SigObj a pen path made up from `who` (the same for the same name). SigObj.RenderBitmap really
// draws that path with System.Drawing into the given box, less the padding, in the given 0xRRGGBB
// colours, and saves it as a PNG. No biometric data is kept.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;

namespace Florentis
{
    public enum DynamicCaptureResult { DynCaptOK, DynCaptCancel, DynCaptPadError, DynCaptError }

    [Flags]
    public enum RBFlags
    {
        RenderOutputFilename = 0x1000,
        RenderColor32BPP = 0x200000,
        RenderEncodeData = 0x400000,
    }

    public class SigCtl
    {
        internal readonly SigObj SigObj = new SigObj();

        public object Signature
        {
            get { return SigObj; }
        }
    }

    public class DynamicCapture
    {
        public DynamicCaptureResult Capture(SigCtl ctl, string who, string why, object whatHash, object key)
        {
            Random random = new Random((who ?? "").Aggregate(17, (h, c) => h * 31 + c));
            List<PointF[]> strokes = new List<PointF[]>();
            float x = 0;
            for (int letter = 0; letter < Math.Max(3, (who ?? "").Length); letter++)
            {
                float w = 40 + random.Next(35), h = 60 + random.Next(110);
                strokes.Add(Enumerable.Range(0, 17).Select(i => i / 16.0).Select(t => new PointF(
                    x + (float)(t * w - 0.35 * w * Math.Sin(2 * Math.PI * t)),
                    300 - (float)(h * (0.5 - 0.5 * Math.Cos(2 * Math.PI * t))))).ToArray());
                x += w * 0.8f;
            }
            strokes.Add(new[] { new PointF(0, 330), new PointF(x / 2, 338), new PointF(x, 326) });
            ctl.SigObj.Strokes = strokes;
            return DynamicCaptureResult.DynCaptOK;
        }
    }

    public class SigObj
    {
        internal List<PointF[]> Strokes;

        /// <summary>Draws the captured path and saves it as a PNG at outputFile; returns the file name.</summary>
        public object RenderBitmap(string outputFile, int width, int height, string mimeType, float inkWidth,
            int inkColor, int backgroundColor, float paddingX, float paddingY, RBFlags flags)
        {
            if (Strokes == null)
                throw new InvalidOperationException("No signature has been captured.");
            if (mimeType != "image/png" || (flags & RBFlags.RenderOutputFilename) == 0)
                throw new NotSupportedException("Only PNG output to a file is rendered here.");
            PointF[] all = Strokes.SelectMany(s => s).ToArray();
            float minX = all.Min(p => p.X), minY = all.Min(p => p.Y);
            float spanX = Math.Max(1, all.Max(p => p.X) - minX), spanY = Math.Max(1, all.Max(p => p.Y) - minY);
            float scale = Math.Min((width - 2 * paddingX) / spanX, (height - 2 * paddingY) / spanY);
            PixelFormat format = (flags & RBFlags.RenderColor32BPP) != 0 ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb;
            using (Bitmap bitmap = new Bitmap(width, height, format))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                using (Pen pen = new Pen(ColorOf(inkColor), Math.Max(1f, inkWidth * 96f / 25.4f)))
                {
                    pen.LineJoin = LineJoin.Round;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(ColorOf(backgroundColor));
                    foreach (PointF[] stroke in Strokes)
                        g.DrawLines(pen, stroke.Select(p => new PointF(paddingX + (p.X - minX) * scale, paddingY + (p.Y - minY) * scale)).ToArray());
                }
                bitmap.Save(outputFile, ImageFormat.Png);
            }
            return outputFile;
        }

        static Color ColorOf(int rgb)
        {
            return Color.FromArgb(255, (rgb >> 16) & 0xff, (rgb >> 8) & 0xff, rgb & 0xff);
        }
    }
}
