// Stand-in for the Wacom signature pad SDK (Florentis: SigCtl, DynamicCapture, SigObj), which needs
// the pad device. Capture shows no dialog and reads no pad: it always succeeds and stores in the
// SigCtl's SigObj a pen path made up from `who` (deterministic, one stroke per word plus an
// underline) with who/why/time. SigObj.RenderBitmap really draws that path with System.Drawing
// (works under Mono with libgdiplus) into the given box minus padding, in the given 0xRRGGBB
// colours, ink width in mm at 96 dpi. With RenderOutputFilename it writes the file and returns its
// name, else it returns the encoded image bytes. RenderEncodeData adds the who/why/time as a PNG
// iTXt chunk (PNG only), not Wacom's own signature data format. No biometric data, no SigText.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;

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
        private readonly SigObj _signature = new SigObj();

        public object Signature
        {
            get { return _signature; }
        }

        internal SigObj SigObj
        {
            get { return _signature; }
        }
    }

    public class DynamicCapture
    {
        public DynamicCaptureResult Capture(SigCtl ctl, string who, string why, object whatHash, object key)
        {
            if (ctl == null) return DynamicCaptureResult.DynCaptError;
            ctl.SigObj.Set(who ?? "", why ?? "", DateTime.Now, Scribble(who ?? ""));
            return DynamicCaptureResult.DynCaptOK;
        }

        // A made-up handwriting path in pad units (x right, y down): loops for the letters of each word.
        private static List<PointF[]> Scribble(string who)
        {
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(who)) hash = (hash ^ b) * 16777619;
            var random = new Random((int)(hash & 0x7fffffff));

            var strokes = new List<PointF[]>();
            var words = who.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) words = new[] { "x" };
            float x = 0, baseline = 300;
            foreach (var word in words)
            {
                var points = new List<PointF>();
                foreach (char c in word)
                {
                    float w = 40 + random.Next(35), h = 60 + random.Next(110);
                    for (int i = 0; i <= 16; i++)
                    {
                        double t = i / 16.0;
                        float px = x + (float)(t * w - 0.35 * w * Math.Sin(2 * Math.PI * t));
                        float py = baseline - (float)(h * (0.5 - 0.5 * Math.Cos(2 * Math.PI * t)));
                        points.Add(new PointF(px + (baseline - py) * 0.3f, py)); // slanted to the right
                    }
                    x += w * 0.8f;
                }
                strokes.Add(points.ToArray());
                x += 50;
            }
            strokes.Add(new[] { new PointF(0, baseline + 30), new PointF(x * 0.5f, baseline + 38), new PointF(x - 40, baseline + 26) });
            return strokes;
        }
    }

    public class SigObj
    {
        private List<PointF[]> _strokes;

        public string Who { get; private set; }
        public string Why { get; private set; }
        public DateTime When { get; private set; }

        public bool IsCaptured
        {
            get { return _strokes != null; }
        }

        internal void Set(string who, string why, DateTime when, List<PointF[]> strokes)
        {
            Who = who;
            Why = why;
            When = when;
            _strokes = strokes;
        }

        public object RenderBitmap(string outputFile, int width, int height, string mimeType, float inkWidth,
            int inkColor, int backgroundColor, float paddingX, float paddingY, RBFlags flags)
        {
            if (!IsCaptured) throw new InvalidOperationException("No signature has been captured.");
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException("width", "width and height must be positive");
            ImageFormat format = FormatOf(mimeType);
            bool toFile = (flags & RBFlags.RenderOutputFilename) != 0;
            if (toFile && string.IsNullOrEmpty(outputFile)) throw new ArgumentException("outputFile is required with RenderOutputFilename");

            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (var stroke in _strokes)
                foreach (var p in stroke)
                {
                    minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                    minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
                }
            float boxW = Math.Max(1, width - 2 * paddingX), boxH = Math.Max(1, height - 2 * paddingY);
            float scale = Math.Min(boxW / Math.Max(1, maxX - minX), boxH / Math.Max(1, maxY - minY));
            float offX = paddingX + (boxW - (maxX - minX) * scale) / 2, offY = paddingY + (boxH - (maxY - minY) * scale) / 2;

            var pixelFormat = (flags & RBFlags.RenderColor32BPP) != 0 ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb;
            byte[] bytes;
            using (var bitmap = new Bitmap(width, height, pixelFormat))
            {
                using (var g = Graphics.FromImage(bitmap))
                using (var pen = new Pen(ColorOf(inkColor), Math.Max(1f, inkWidth * 96f / 25.4f)))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    pen.LineJoin = LineJoin.Round;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(ColorOf(backgroundColor));
                    foreach (var stroke in _strokes)
                    {
                        var points = new PointF[stroke.Length];
                        for (int i = 0; i < stroke.Length; i++)
                            points[i] = new PointF(offX + (stroke[i].X - minX) * scale, offY + (stroke[i].Y - minY) * scale);
                        if (points.Length > 1) g.DrawLines(pen, points);
                    }
                }
                using (var ms = new MemoryStream())
                {
                    bitmap.Save(ms, format);
                    bytes = ms.ToArray();
                }
            }
            if ((flags & RBFlags.RenderEncodeData) != 0 && format.Guid == ImageFormat.Png.Guid)
                bytes = AddPngText(bytes, "Signature", "who=" + Who + "; why=" + Why + "; when=" + When.ToString("o", CultureInfo.InvariantCulture));

            if (!toFile) return bytes;
            File.WriteAllBytes(outputFile, bytes);
            return outputFile;
        }

        private static ImageFormat FormatOf(string mimeType)
        {
            switch ((mimeType ?? "").ToLowerInvariant())
            {
                case "image/png": return ImageFormat.Png;
                case "image/bmp": return ImageFormat.Bmp;
                case "image/jpeg": return ImageFormat.Jpeg;
                case "image/gif": return ImageFormat.Gif;
                case "image/tiff": return ImageFormat.Tiff;
                default: throw new ArgumentException("Unsupported mime type: " + mimeType, "mimeType");
            }
        }

        private static Color ColorOf(int rgb)
        {
            return Color.FromArgb(255, (rgb >> 16) & 0xff, (rgb >> 8) & 0xff, rgb & 0xff);
        }

        // Inserts an iTXt chunk (UTF-8 text) right after the PNG's IHDR chunk.
        private static byte[] AddPngText(byte[] png, string keyword, string text)
        {
            var data = new List<byte>(Encoding.ASCII.GetBytes(keyword));
            data.AddRange(new byte[] { 0, 0, 0, 0, 0 }); // end of keyword, no compression, method, no language, no translation
            data.AddRange(Encoding.UTF8.GetBytes(text));
            var chunk = new List<byte>();
            chunk.AddRange(BigEndian(data.Count));
            chunk.AddRange(Encoding.ASCII.GetBytes("iTXt"));
            chunk.AddRange(data);
            chunk.AddRange(BigEndian((int)Crc32(chunk, 4, chunk.Count - 4)));

            const int afterIhdr = 8 + 4 + 4 + 13 + 4;
            var result = new byte[png.Length + chunk.Count];
            Array.Copy(png, result, afterIhdr);
            chunk.CopyTo(result, afterIhdr);
            Array.Copy(png, afterIhdr, result, afterIhdr + chunk.Count, png.Length - afterIhdr);
            return result;
        }

        private static byte[] BigEndian(int value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private static uint Crc32(List<byte> bytes, int start, int count)
        {
            uint crc = 0xffffffff;
            for (int i = start; i < start + count; i++)
            {
                crc ^= bytes[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xedb88320 : crc >> 1;
            }
            return ~crc;
        }
    }
}
