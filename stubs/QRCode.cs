// Facade for the ThoughtWorks.QRCode encoder (not available here), handing the encoding on to
// QRCoder. It offers the members the project calls (mode, scale, version, error correction, Encode)
// and draws the bitmap itself from QRCoder's module matrix: black modules on white, QRCodeScale
// pixels each, with the 4-module quiet zone QRCoder puts around the symbol.
// BYTE mode encodes the UTF-8 bytes of the text; NUMERIC/ALPHA_NUMERIC let QRCoder pick the
// smallest segment mode for the text (QRCoder has no way to force them). No decoding.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using QRCoder;

namespace ThoughtWorks.QRCode.Codec
{
    public class QRCodeEncoder
    {
        public enum ENCODE_MODE { ALPHA_NUMERIC, NUMERIC, BYTE }

        public enum ERROR_CORRECTION { L, M, Q, H }


        public QRCodeEncoder()
        {
            QRCodeEncodeMode = ENCODE_MODE.BYTE;
            QRCodeErrorCorrect = ERROR_CORRECTION.M;
            QRCodeScale = 4;
            QRCodeVersion = 7;
        }

        public ENCODE_MODE QRCodeEncodeMode { get; set; }

        public ERROR_CORRECTION QRCodeErrorCorrect { get; set; }

        // pixels per module
        public int QRCodeScale { get; set; }

        // 0 = the smallest version that holds the content, else 1..40
        public int QRCodeVersion { get; set; }

        public Bitmap Encode(string content)
        {

            QRCodeGenerator.ECCLevel ecc;
            switch (QRCodeErrorCorrect)
            {
                case ERROR_CORRECTION.L: ecc = QRCodeGenerator.ECCLevel.L; break;
                case ERROR_CORRECTION.Q: ecc = QRCodeGenerator.ECCLevel.Q; break;
                case ERROR_CORRECTION.H: ecc = QRCodeGenerator.ECCLevel.H; break;
                default: ecc = QRCodeGenerator.ECCLevel.M; break;
            }
            bool utf8 = QRCodeEncodeMode == ENCODE_MODE.BYTE;
            int version = QRCodeVersion == 0 ? -1 : QRCodeVersion;

            Bitmap bitmap;
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(content, ecc, utf8, false, QRCodeGenerator.EciMode.Default, version))
            {
                var matrix = data.ModuleMatrix;
                int size = matrix.Count;
                bitmap = new Bitmap(size * QRCodeScale, size * QRCodeScale, PixelFormat.Format24bppRgb);
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                    for (int y = 0; y < size; y++)
                    {
                        var row = matrix[y];
                        for (int x = 0; x < size; x++)
                        {
                            if (row[x]) g.FillRectangle(Brushes.Black, x * QRCodeScale, y * QRCodeScale, QRCodeScale, QRCodeScale);
                        }
                    }
                }
            }
            return bitmap;
        }
    }
}
