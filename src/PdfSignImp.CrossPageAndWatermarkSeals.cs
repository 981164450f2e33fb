/*
 * Prepares a PDF for an externally signed digital signature: each public method opens an
 * append-mode stamper on the shared reader and output stream, adds a visible seal built from an
 * image file, reserves space for the signature contents, and leaves the SHA-1 digest of the signed
 * byte range in the shared shaResult field. setQFPdfStamper cuts one image into vertical strips
 * and spreads them over the right edge of every page, then signs on page 1. setPdfStamperWithText2
 * places one seal, made partly transparent and text-watermarked by the opacityImg overload, and
 * also records the seal's placement, image and a second digest in signatureInfoTmp. The reader,
 * fsPdf and certificate chain fields must be set before either method runs, and each returns 0 on
 * success.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

using PelvivelTextSharp.text;
using PelvivelTextSharp.text.pdf;
using Florentis;
using Org.BouncyCastle;

using Image = PelvivelTextSharp.text.Image;
using Rectangle = PelvivelTextSharp.text.Rectangle;


namespace WeldaLia
{
    public partial class PdfSignImp : PdfSignInterface
    {
        #region PdfSignInterface 成员
        /// <summary>
        /// 启动指定路径的PDF文件进行签名盖印，印章图像是二维码防伪码
        /// </summary>
        /// <param name="startPath">pdf文件路径</param>
        /// <param name="imgFileName">QR(2维码）图像文件名</param>
        /// <param name="pageNo">签名盖印的页码(0表示第一页)</param>
        /// <param name="x">签名盖印位置的X坐标</param>
        /// <param name="y">签名盖印位置的Y坐标</param>
        /// <param name="width">签名盖印区域的宽度(高度为宽度一半)</param>
        /// <param name="signId">统一标识(用于验证PDF内容是否变化）</param>
        /// <returns>出错返回非0</returns>
        public int setQFPdfStamper(string startPath, string imgFileName, int pageNo, int x, int y, int width, string signId)
        {
            // Stays 0 unless the catch block runs, which sets 1.
            int rtnValue = 0;
            string TEMP = System.Environment.GetEnvironmentVariable("TEMP");
            string dStr = DateTime.Now.ToString("yyyyMMddHHmmss");
            // The output is routed through a temp file named after the TEMP folder and the current
            // time to the second.
            string tempstampfile = TEMP + "\\tempstampfile" + dStr + ".pdf";
            System.Drawing.Image imgQf = null;
            // The stamper is created with '\0' so the PDF version is kept and with append true, so
            // the seal and signature are added as an incremental revision.
            try
            {
                //创建用于签名的PdfStamper
                stp = PdfStamper.CreateSignature(reader, fsPdf, '\0', tempstampfile, true);
                // This one appearance object is reused for every page's widget below; each loop
                // pass overwrites its rectangle and graphic, and the page-1 settings made last are
                // the ones the signature keeps.
                sap = stp.SignatureAppearance;

                //修改签名域
                PdfWriter writer = stp.Writer;
                // Every extra page widget puts this one indirect reference in its /V entry, so all
                // the per-page fields point at the same value.
                PdfIndirectReference iref = writer.PdfIndirectReference;

                int docPageNum = stp.Reader.NumberOfPages;
                // Integer division happens before the float conversion: 29 pages give 0 and 75
                // pages give 2, so only documents of 30 or more pages take the grouped branch.
                float pageNumF = docPageNum / 30;
                // The path is plain concatenation, so startPath needs its own trailing separator.
                imgQf = System.Drawing.Image.FromFile(startPath + imgFileName, true);


                // Under 30 pages the image is cut into as many strips as the document has pages.
                if (pageNumF < 1)
                {
                    // Page 1 is skipped here because it gets the real signature after the loop.
                    for (int pn = 2; pn <= docPageNum; pn++)
                    {
                        Rectangle tmpRect = stp.Reader.GetPageSize(pn);
                        // The width division is integer: width 100 over 4 pages gives 25, so on a
                        // page whose right edge is 595 the widget starts at 595 - 25 - 2 = 568.
                        float xx = tmpRect.Right - width / docPageNum - 2;
                        // Strip width in pixels: a 400-pixel image over 4 pages gives 100-pixel
                        // strips.
                        Bitmap bitmap = new Bitmap(imgQf.Width / docPageNum, imgQf.Height);
                        Graphics g = Graphics.FromImage(bitmap);
                        // Page pn takes the pn-th strip: with 100-pixel strips page 2 copies
                        // pixels 100–199 and page 4 copies 300–399, while page 1 gets 0–99 below,
                        // so the pages laid side by side rebuild the whole image.
                        g.DrawImage(imgQf, new System.Drawing.Rectangle(0, 0, imgQf.Width / docPageNum, imgQf.Height), new System.Drawing.Rectangle(imgQf.Width / docPageNum * (pn - 1), 0, imgQf.Width / docPageNum, imgQf.Height), GraphicsUnit.Pixel);
                        g.Dispose();
                        PdfFormField signature = PdfFormField.CreateSignature(writer);
                        // Each widget is printable and locked.
                        signature.Flags = PdfAnnotation.FLAGS_PRINT | PdfAnnotation.FLAGS_LOCKED;
                        // The page-number suffix keeps each page's field name distinct from the
                        // main signature field and from the others.
                        signature.FieldName = sap.FieldName + "_QF_" + pn;
                        signature.Put(PdfName.V, iref);
                        signature.Page = pn;
                        Rectangle rect = new Rectangle(xx, y - width, xx + width, y);
                        // show signature in other pages
                        rect.Normalize();
                        signature.SetWidget(rect, null);
                        // Pointing sap at this page and rectangle lets GetReAppearance below draw
                        // an appearance sized for this widget.
                        sap.SetVisibleSignature(rect, pn, null);
                        sap.Acro6Layers = true;
                        // An empty Layer2Text means the description part of GraphicAndDescription
                        // has no text.
                        sap.Layer2Text = "";
                        sap.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                        sap.SignatureGraphic = Image.GetInstance(bitmap, System.Drawing.Imaging.ImageFormat.Png);
                        // The freshly rendered appearance becomes this widget's normal appearance,
                        // so the strip stays on the page after sap moves on.
                        signature.SetAppearance(PdfAnnotation.APPEARANCE_NORMAL, sap.GetReAppearance());
                        stp.AddAnnotation(signature, pn);
                        // Image.GetInstance has already read the bitmap, so it can be freed before
                        // the next page.
                        bitmap.Dispose();
                    }

                    //画第一页的签名
                    Rectangle firstpageRect = stp.Reader.GetPageSize(1);
                    // Same right-edge formula as for the other pages.
                    float firstpageX = firstpageRect.Right - width / docPageNum - 2;
                    Bitmap firstBitmap = new Bitmap(imgQf.Width / docPageNum, imgQf.Height);
                    Graphics firstGraphics = Graphics.FromImage(firstBitmap);
                    firstGraphics.DrawImage(imgQf, new System.Drawing.Rectangle(0, 0, imgQf.Width / docPageNum, imgQf.Height), new System.Drawing.Rectangle(0, 0, imgQf.Width / docPageNum, imgQf.Height), GraphicsUnit.Pixel);
                    firstGraphics.Dispose();

                    // Unlike the other pages' full-width widgets, the page-1 rectangle is only
                    // width / 2 wide: width 100 gives a 50-point box.
                    Rectangle rect1 = new Rectangle(firstpageX, y - width, firstpageX + width / 2, y);
                    // This last SetVisibleSignature call decides where the real signature field
                    // sits.
                    sap.SetVisibleSignature(rect1, 1, null);
                    sap.SignDate = System.DateTime.Now;
                    // Only the certificate chain is given, with no private key, so iText does not
                    // sign; the digest computed below is what has to be signed.
                    sap.SetCrypto(null, chain, null, null);
                    // signId is carried as the signature Reason and copied into the dictionary
                    // below.
                    sap.Reason = signId;
                    sap.Acro6Layers = true;
                    sap.Layer2Text = "";
                    sap.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                    sap.SignatureGraphic = Image.GetInstance(firstBitmap, System.Drawing.Imaging.ImageFormat.Png);
                    firstBitmap.Dispose();

                    // The Adobe.PPKMS filter with the adbe.pkcs7.sha1 subfilter means the Contents
                    // entry is to hold a PKCS#7 object over a SHA-1 digest of the byte range.
                    PdfSignature dic = new PdfSignature(PdfName.ADOBE_PPKMS, PdfName.ADBE_PKCS7_SHA1);
                    dic.Date = new PdfDate(sap.SignDate);
                    // The signer name is the CN of the first certificate, so chain must hold at
                    // least one certificate.
                    dic.Name = PdfPKCS7.GetSubjectFields(chain[0]).GetField("CN");
                    if (sap.Reason != null)
                        dic.Reason = sap.Reason;
                    if (sap.Location != null)
                        dic.Location = sap.Location;

                    sap.CryptoDictionary = dic;

                    int contentEstimated = 8000;
                    Hashtable exc = new Hashtable();
                    // Contents is written as hex with angle brackets, so 8000 bytes of signature
                    // need 8000 * 2 + 2 = 16002 characters; a larger PKCS#7 will not fit.
                    exc[PdfName.CONTENTS] = contentEstimated * 2 + 2;

                    // PreClose writes the whole revision except the Contents placeholder and fixes
                    // the byte range; the stamper stays open until a Close call supplies the
                    // Contents value.
                    sap.PreClose(exc, false, 0);

                    // The byte range is read and hashed in 200 KB blocks.
                    HashAlgorithm sha = new SHA1CryptoServiceProvider();
                    Stream s = sap.RangeStream;
                    int read = 0;
                    int rdblockSize = 204800;
                    byte[] buff = new byte[rdblockSize];
                    while ((read = s.Read(buff, 0, rdblockSize)) > 0)
                    {
                        sha.TransformBlock(buff, 0, read, buff, 0);
                    }

                    // A zero-length final block finishes the hash so sha.Hash can be read.
                    sha.TransformFinalBlock(buff, 0, 0);
                    System.GC.Collect();
                    shaResult = sha.Hash;
                    // False here, true in setPdfStamperWithText2, which also fills the merge data
                    // in signatureInfoTmp.
                    mergePdfInfo = false;

                }
                else
                {
                    // One group per 30 pages plus one: 75 pages give 2 + 1 = 3 groups.
                    int pageNums = (int)pageNumF + 1;
                    // Pages per group by integer division: 75 / 3 = 25.
                    int pagePerImg = docPageNum / pageNums;
                    // For 75 pages, 75 - 25 * 2 = 25 is not over 30, so the count stays at 3.
                    if (docPageNum - pagePerImg * pageNumF > 30)
                        pageNums++;

                    // Strip width for a full group: a 500-pixel image over 25 pages gives 20
                    // pixels.
                    int QfWidth = imgQf.Width / pagePerImg;
                    // Holds the first group's strips in page order; index 0 is page 1's strip, and
                    // middle groups reuse the list, so the bitmaps stay alive until after page 1
                    // is set.
                    ArrayList imgStr = new ArrayList();
                    Bitmap bitmap = new Bitmap(QfWidth, imgQf.Height);
                    Graphics g = Graphics.FromImage(bitmap);
                    g.DrawImage(imgQf, new System.Drawing.Rectangle(0, 0, QfWidth, imgQf.Height), new System.Drawing.Rectangle(0, 0, QfWidth, imgQf.Height), GraphicsUnit.Pixel);
                    g.Dispose();
                    imgStr.Add(bitmap);
                    // Group 1 cuts new strips for pages 2 onward, the last group cuts its own
                    // strips for however many pages remain, and every middle group reuses group
                    // 1's strips.
                    for (int i = 1; i <= pageNums; i++)
                    {
                        if (i == 1)
                        {
                            // These strips go into imgStr and are not freed here because middle
                            // groups draw them again.
                            for (int pn = 2; pn <= pagePerImg; pn++)
                            {
                                Rectangle tmpRect = stp.Reader.GetPageSize(pn);
                                int xWidth = imgQf.Width / pagePerImg;
                                float xx = tmpRect.Right - width / pagePerImg - 2;
                                bitmap = new Bitmap(xWidth, imgQf.Height);
                                g = Graphics.FromImage(bitmap);
                                g.DrawImage(imgQf, new System.Drawing.Rectangle(0, 0, xWidth, imgQf.Height), new System.Drawing.Rectangle(xWidth * (pn - 1), 0, xWidth, imgQf.Height), GraphicsUnit.Pixel);
                                g.Dispose();
                                imgStr.Add(bitmap);

                                PdfFormField signature = PdfFormField.CreateSignature(writer);
                                signature.Flags = PdfAnnotation.FLAGS_PRINT | PdfAnnotation.FLAGS_LOCKED;
                                signature.FieldName = sap.FieldName + "_QF_" + pn;
                                signature.Put(PdfName.V, iref);
                                signature.Page = pn;
                                Rectangle rect = new Rectangle(xx, y - width, xx + width, y);
                                // show signature in other pages
                                rect.Normalize();
                                signature.SetWidget(rect, null);
                                sap.SetVisibleSignature(rect, pn, null);
                                sap.Acro6Layers = true;
                                sap.Layer2Text = "";
                                sap.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                                sap.SignatureGraphic = Image.GetInstance(bitmap, System.Drawing.Imaging.ImageFormat.Png);
                                signature.SetAppearance(PdfAnnotation.APPEARANCE_NORMAL, sap.GetReAppearance());
                                stp.AddAnnotation(signature, pn);
                            }

                        }
                        else if (i == pageNums)
                        {
                            // For 75 pages and groups of 25, the last group holds 75 - 25 * 2 = 25
                            // pages, starting after page 50.
                            int endPageNum = docPageNum - pagePerImg * (i - 1);
                            int pagenumStart = pagePerImg * (i - 1);

                            for (int pn = 1; pn <= endPageNum; pn++)
                            {

                                int endPageN = pagenumStart + pn;
                                // The last group's strip width comes from its own page count, so
                                // the whole image is spread across just those pages.
                                int xWidth = imgQf.Width / endPageNum;
                                Rectangle tmpRect = stp.Reader.GetPageSize(endPageN);
                                float xx = tmpRect.Right - width / endPageNum - 2;
                                bitmap = new Bitmap(xWidth, imgQf.Height);
                                g = Graphics.FromImage(bitmap);
                                g.DrawImage(imgQf, new System.Drawing.Rectangle(0, 0, xWidth, imgQf.Height), new System.Drawing.Rectangle(xWidth * (pn - 1), 0, xWidth, imgQf.Height), GraphicsUnit.Pixel);
                                g.Dispose();

                                PdfFormField signature = PdfFormField.CreateSignature(writer);
                                signature.Flags = PdfAnnotation.FLAGS_PRINT | PdfAnnotation.FLAGS_LOCKED;
                                signature.FieldName = sap.FieldName + "_QF_" + endPageN;
                                signature.Put(PdfName.V, iref);
                                signature.Page = endPageN;
                                Rectangle rect = new Rectangle(xx, y - width, xx + width, y);
                                // show signature in other pages
                                rect.Normalize();
                                signature.SetWidget(rect, null);
                                sap.SetVisibleSignature(rect, endPageN, null);
                                sap.Acro6Layers = true;
                                sap.Layer2Text = "";
                                sap.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                                sap.SignatureGraphic = Image.GetInstance(bitmap, System.Drawing.Imaging.ImageFormat.Png);
                                signature.SetAppearance(PdfAnnotation.APPEARANCE_NORMAL, sap.GetReAppearance());
                                stp.AddAnnotation(signature, endPageN);
                                // Last-group strips are not reused, so each is freed at once.
                                bitmap.Dispose();

                            }
                        }
                        else
                        {
                            // For group 2 with 25 pages per group this is 25, covering pages
                            // 26–50.
                            int startPageN = pagePerImg * (i - 1);

                            for (int pn = 1; pn <= pagePerImg; pn++)
                            {
                                int tmpPN = startPageN + pn;

                                Rectangle tmpRect = stp.Reader.GetPageSize(tmpPN);
                                float xx = tmpRect.Right - width / pagePerImg - 2;

                                PdfFormField signature = PdfFormField.CreateSignature(writer);
                                signature.Flags = PdfAnnotation.FLAGS_PRINT | PdfAnnotation.FLAGS_LOCKED;
                                signature.FieldName = sap.FieldName + "_QF_" + tmpPN;
                                signature.Put(PdfName.V, iref);
                                signature.Page = tmpPN;
                                Rectangle rect = new Rectangle(xx, y - width, xx + width, y);
                                // show signature in other pages
                                rect.Normalize();
                                signature.SetWidget(rect, null);
                                sap.SetVisibleSignature(rect, tmpPN, null);
                                sap.Acro6Layers = true;
                                sap.Layer2Text = "";
                                sap.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                                // A middle-group page shows the same slice as the page in the same
                                // position of group 1.
                                sap.SignatureGraphic = Image.GetInstance((Bitmap)imgStr[pn - 1], System.Drawing.Imaging.ImageFormat.Png);
                                signature.SetAppearance(PdfAnnotation.APPEARANCE_NORMAL, sap.GetReAppearance());
                                stp.AddAnnotation(signature, tmpPN);
                            }
                        }
                    }

                    //画第一页的签名
                    Rectangle firstpageRect = stp.Reader.GetPageSize(1);
                    // Page 1 uses the group strip width rather than the whole page count.
                    float firstpageX = firstpageRect.Right - width / pagePerImg - 2;
                    Rectangle rect1 = new Rectangle(firstpageX, y - width, firstpageX + width / 2, y);
                    sap.SetVisibleSignature(rect1, 1, null);
                    sap.SignDate = System.DateTime.Now;
                    sap.SetCrypto(null, chain, null, null);
                    sap.Reason = signId;
                    sap.Acro6Layers = true;
                    sap.Layer2Text = "";
                    sap.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                    // Page 1 gets the first strip from the list.
                    sap.SignatureGraphic = Image.GetInstance((Bitmap)imgStr[0], System.Drawing.Imaging.ImageFormat.Png);
                    // The last read of the strips was just above, so the whole list can now be
                    // freed.
                    foreach (Bitmap imgSlice in imgStr)
                        imgSlice.Dispose();

                    PdfSignature dic = new PdfSignature(PdfName.ADOBE_PPKMS, PdfName.ADBE_PKCS7_SHA1);
                    dic.Date = new PdfDate(sap.SignDate);
                    dic.Name = PdfPKCS7.GetSubjectFields(chain[0]).GetField("CN");
                    if (sap.Reason != null)
                        dic.Reason = sap.Reason;
                    if (sap.Location != null)
                        dic.Location = sap.Location;

                    sap.CryptoDictionary = dic;

                   

                    int contentEstimated = 8000;
                    Hashtable exc = new Hashtable();
                    exc[PdfName.CONTENTS] = contentEstimated * 2 + 2;
                    // Same reserve and PreClose as the short-document branch.
                    sap.PreClose(exc, false, 0);

                    HashAlgorithm sha = new SHA1CryptoServiceProvider();
                    Stream s = sap.RangeStream;
                    int read = 0;
                    int rdblockSize = 204800;
                    byte[] buff = new byte[rdblockSize];
                    while ((read = s.Read(buff, 0, rdblockSize)) > 0)
                    {
                        sha.TransformBlock(buff, 0, read, buff, 0);
                    }

                    // Finishes the digest of the byte range, which becomes shaResult.
                    sha.TransformFinalBlock(buff, 0, 0);
                    System.GC.Collect();
                    shaResult = sha.Hash;
                }
            }
            catch (Exception ex)
            {
                // The reader and the PDF stream are closed on any failure; the stamper is closed
                // inside its own try because it may not have been created.
                reader.Close();
                fsPdf.Close();
                try { stp.Close(); } catch (Exception) { }
                System.GC.Collect();
                rtnValue = 1;
            }
            finally
            {
                // Runs on both success and failure, so the source image is always released.
                if (imgQf != null)
                    imgQf.Dispose();
            }
            return rtnValue;
        }

        /// <summary>
        /// 给图像设置透明度（不带图片水印）
        /// </summary>
        /// <param name="image"></param>
        /// <param name="textContent"></param>
        /// <returns></returns>
        private Bitmap opacityImg(System.Drawing.Image image, string textContent, int red, int green, int blue)
        {
            // Identity colour matrix apart from alpha, which is scaled by 0.7: a fully opaque
            // pixel (255) is drawn at about 178.
            float[][] colorMatrixElements = { 
                 new float[]{1,  0,  0,  0,  0},
                 new float[]{0,  1,  0,  0,  0},     
                 new float[]{0,  0,  1,  0,  0},
                 new float[]{0,  0,  0,   0.7f,  0},
                 new float[]{0,  0,  0,  0,  1}
              };

            ColorMatrix colorMatrix = new ColorMatrix(colorMatrixElements);
            ImageAttributes imageAttributes = new ImageAttributes();
            imageAttributes.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default,
                ColorAdjustType.Bitmap);
            // A 32-bit ARGB target keeps the reduced alpha instead of flattening it.
            Bitmap bp = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
            Graphics g = Graphics.FromImage(bp);

            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.High;
            g.DrawImage(image, new System.Drawing.Rectangle(0, 0, image.Width, image.Height), 0, 0,
                image.Width, image.Height, GraphicsUnit.Pixel, imageAttributes);

            // With empty text only the faded copy is returned.
            if (textContent != "")
            {
                // Candidate font sizes from largest to smallest; the first that fits wins.
                int[] sizes = new int[] { 90, 80, 70, 60, 50, 48, 46, 44, 42, 40, 38, 36, 34, 32, 30, 28, 26, 24, 22, 20, 18, 16, 14, 12, 10, 8, 6, 4 };
                System.Drawing.Font crFont = null;
                SizeF crSize = new SizeF();

                // Each pass frees the previous font; if no size fits, the loop ends with the
                // 4-point font still selected.
                for (int i = 0; i < sizes.Length; i++)
                {
                    if (crFont != null)
                        crFont.Dispose();
                    crFont = new System.Drawing.Font("Arial Black", sizes[i], FontStyle.Bold);
                    crSize = g.MeasureString(textContent, crFont);
                    // Widths are compared after truncation to whole numbers, and the text must be
                    // strictly narrower than the image.
                    if ((ushort)crSize.Width < (ushort)image.Width)
                        break;
                }

                // Alpha 50 out of 255 makes the text faint in the caller's colour.
                Brush brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(50, red, green, blue));
                // Centred both ways: a 300-pixel image with 200-pixel text starts the text at x =
                // 50.
                g.DrawString(textContent, crFont, brush, ((image.Width - crSize.Width) / 2), image.Height / 2 - crSize.Height / 2, StringFormat.GenericDefault);
                crFont.Dispose();
                brush.Dispose();
            }



            g.Dispose();

            // The caller owns the returned bitmap, and this overload leaves the input image
            // undisposed.
            return bp;
        }

        /// <summary>
        /// 给图像设置透明度及浮层图章
        /// </summary>
        /// <param name="image"></param>
        /// <param name="imgSource"></param>
        /// <returns></returns>
        private Bitmap opacityImg(System.Drawing.Image image, string imgSource)
        {
            float[][] colorMatrixElements = { 
                 new float[]{1,  0,  0,  0,  0},
                 new float[]{0,  1,  0,  0,  0},     
                 new float[]{0,  0,  1,  0,  0},
                 new float[]{0,  0,  0,   0.7f,  0},
                 new float[]{0,  0,  0,  0,  1}
              };

            ColorMatrix colorMatrix = new ColorMatrix(colorMatrixElements);
            ImageAttributes imageAttributes = new ImageAttributes();
            imageAttributes.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default,
                ColorAdjustType.Bitmap);
            Bitmap bp = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
            Graphics g = Graphics.FromImage(bp);

            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.High;

            // The watermark is drawn only when the path is non-empty and the file exists;
            // otherwise just the faded image is drawn.
            if (imgSource != "" && File.Exists(imgSource))
            {
                using (System.Drawing.Image imgWaterMark1 = System.Drawing.Image.FromFile(imgSource))
                {
                    // The watermark is scaled into the top-left quarter of a canvas the size of
                    // the main image.
                    Bitmap bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
                    Graphics water = Graphics.FromImage(bitmap);
                    water.DrawImage(imgWaterMark1, new System.Drawing.Rectangle(0, 0, image.Width / 2, image.Height / 2), new System.Drawing.Rectangle(0, 0, imgWaterMark1.Width, imgWaterMark1.Height), GraphicsUnit.Pixel);
                    water.Dispose();
                    // White areas of the scaled watermark become fully transparent.
                    bitmap.MakeTransparent(System.Drawing.Color.White);
                    // A square of side Height / 2 is copied from the canvas origin to (Height / 4,
                    // Height / 4): a 200 × 200 image gets a 100 × 100 mark at (50, 50), centred
                    // only when the image is square.
                    g.DrawImage(bitmap, new System.Drawing.Rectangle(image.Height / 4, image.Height / 4, image.Height / 2, image.Height / 2), 0, 0,
                                image.Height / 2, image.Height / 2, GraphicsUnit.Pixel, imageAttributes);
                    bitmap.Dispose();

                    // The main image is drawn over the watermark with the same 0.7 alpha.
                    g.DrawImage(image, new System.Drawing.Rectangle(0, 0, image.Width, image.Height), 0, 0,
                           image.Width, image.Height, GraphicsUnit.Pixel, imageAttributes);

                    imgWaterMark1.Dispose();
                    // This overload disposes the caller's image on both branches, so the caller
                    // must not use it afterwards.
                    image.Dispose();
                }

            }
            else
            {
                g.DrawImage(image, new System.Drawing.Rectangle(0, 0, image.Width, image.Height), 0, 0,
                           image.Width, image.Height, GraphicsUnit.Pixel, imageAttributes);
                image.Dispose();
            }

           
            g.Dispose();

            return bp;
        }

        /// <summary>
        /// 启动指定路径的PDF文件进行签名盖印，印章图像起水印作用
        /// </summary>
        /// <param name="startPath">pdf文件路径</param>
        /// <param name="imgFileName">QR(2维码）图像文件名</param>
        /// <param name="pageNo">签名盖印的页码(1表示第一页)</param>
        /// <param name="x">签名盖印位置的X坐标</param>
        /// <param name="y">签名盖印位置的Y坐标</param>
        /// <param name="width">签名盖印区域的宽度</param>
        /// <param name="height">签名盖印区域的高度</param>
        /// <param name="signId">统一标识(用于验证PDF内容是否变化）</param>
        /// <param name="textContent">签名盖印印章图像文本水印内容</param>
        /// <param name="red">签名盖印印章颜色中的红颜色分量</param>
        /// <param name="green">签名盖印印章颜色中的绿颜色分量</param>
        /// <param name="blue">签名盖印印章颜色中的蓝颜色分量</param>
        /// <param name="isOverImage">该参数无用，固定值为0</param>
        /// <param name="rotation">印章图像旋转角度</param>
        /// <returns>出错返回非0</returns>
        public int setPdfStamperWithText2(string startPath, string imgFileName, int pageNo, int x, int y, int width, int height, string signId, string textContent, int red, int green, int blue, int isOverImage, int rotation, int sealType)
        {
            // 0 on success, 3 for the append-mode recovery error, 1 for any other failure.
            int rtnValue = 0;
            string TEMP = System.Environment.GetEnvironmentVariable("TEMP");
            string dStr = DateTime.Now.ToString("yyyyMMddHHmmss");
            string tempstampfile = TEMP + "\\tempstampfile" + dStr + ".pdf";
            try
            {
                //创建用于签名的PdfStamper
                stp = PdfStamper.CreateSignature(reader, fsPdf, '\0', tempstampfile, true);
                sap = stp.SignatureAppearance;

                //修改签名域
                Rectangle rect = new Rectangle(x, y, x + width, y - height);
                // The rectangle runs from (x, y) to (x + width, y - height), so y is the top edge:
                // x 100, y 700, width 150 and height 150 cover 100–250 across and 550–700 up.
                sap.SetVisibleSignature(rect, pageNo, sap.FieldName);
                sap.SignDate = System.DateTime.Now;

                // These values describe the seal for later use with signatureInfoTmp.
                signatureInfoTmp.x = x;
                signatureInfoTmp.y = y;
                signatureInfoTmp.width = width;
                signatureInfoTmp.pageNo = pageNo;
                signatureInfoTmp.fieldName = sap.FieldName;
                signatureInfoTmp.dateTime = sap.SignDate.ToString();
                signatureInfoTmp.signId = signId;

                // When earlier entries exist, their first mergeRange is reused so all entries
                // share one range; otherwise it is worked out from the reader's file length.
                if (mergeSignInfos.Count > 0)
                {
                    signatureInfoTmp.mergeRange = ((SignatureInfo)mergeSignInfos[0]).mergeRange;
                }
                else
                    signatureInfoTmp.mergeRange = reader.FileLength - 9;

                System.Drawing.Image imgQf = System.Drawing.Image.FromFile(startPath + imgFileName, true);

                //加水印
                Bitmap bp = opacityImg(imgQf, textContent, red, green, blue);
                imgQf.Dispose();

                MemoryStream ms = new MemoryStream();
                // RotateFlipType turns clockwise, so a rotation of 90 is a 270-degree clockwise
                // turn, that is 90 degrees counterclockwise; any value other than 90, 180 or 270
                // leaves the image unturned.
                if (rotation == 90)
                    bp.RotateFlip(RotateFlipType.Rotate270FlipNone);
                else if (rotation == 180)
                    bp.RotateFlip(RotateFlipType.Rotate180FlipNone);
                else if (rotation == 270)
                    bp.RotateFlip(RotateFlipType.Rotate90FlipNone);

                // The PNG bytes are kept as Base64 in imageContent, and sealImg is built before
                // the bitmap is freed.
                bp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                byte[] imgStr = ms.ToArray();
                Image sealImg = Image.GetInstance(bp, System.Drawing.Imaging.ImageFormat.Png);
                bp.Dispose();
                signatureInfoTmp.imageContent = Convert.ToBase64String(imgStr);

                sap.SetCrypto(null, chain, null, null);
                sap.Reason = signId;
                // Contact holds strSealInfo when set, otherwise the seal type number as text.
                if (strSealInfo != null)
                    sap.Contact = strSealInfo;
                else
                    sap.Contact = sealType.ToString();
                sap.Acro6Layers = true;
                sap.Layer2Text = "";
                sap.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                sap.SignatureGraphic = sealImg;

                PdfSignature dic = new PdfSignature(PdfName.ADOBE_PPKMS, PdfName.ADBE_PKCS7_SHA1);
                dic.Date = new PdfDate(sap.SignDate);
                dic.Name = PdfPKCS7.GetSubjectFields(chain[0]).GetField("CN");
                if (sap.Reason != null)
                    dic.Reason = sap.Reason;
                if (sap.Location != null)
                    dic.Location = sap.Location;
                // Unlike setQFPdfStamper, this dictionary also carries Contact.
                if (sap.Contact != null)
                    dic.Contact = sap.Contact;

                sap.CryptoDictionary = dic;

                int contentEstimated = 8000;
                Hashtable exc = new Hashtable();
                exc[PdfName.CONTENTS] = contentEstimated * 2 + 2;

                sap.PreClose(exc, false, 0);

                HashAlgorithm sha = new SHA1CryptoServiceProvider();
                Stream s = sap.RangeStream;
                int read = 0;
                // Blocks here are 10,240,000 bytes, and a second buffer of that size is made for
                // the merge digest.
                int rdblockSize = 10240000;
                byte[] buff = new byte[rdblockSize];
                while ((read = s.Read(buff, 0, rdblockSize)) > 0)
                {
                    sha.TransformBlock(buff, 0, read, buff, 0);
                }
                sha.TransformFinalBlock(buff, 0, 0);
                System.GC.Collect();
                shaResult = sha.Hash;

                HashAlgorithm shaMrg = new SHA1CryptoServiceProvider();
                // mergeRangeInfo must be set before MergeRangeStream is read, since that range is
                // what the second digest covers.
                sap.mergeRangeInfo = signatureInfoTmp.mergeRange;
                Stream sMrg = sap.MergeRangeStream;
                read = 0;
                byte[] buffMrg = new byte[rdblockSize];
                while ((read = sMrg.Read(buffMrg, 0, rdblockSize)) > 0)
                {
                    shaMrg.TransformBlock(buffMrg, 0, read, buffMrg, 0);
                }
                shaMrg.TransformFinalBlock(buffMrg, 0, 0);
                System.GC.Collect();
                byte[] mrgResult = shaMrg.Hash;
                // The merge digest is stored as Base64 beside the image.
                signatureInfoTmp.hashContent = Convert.ToBase64String(mrgResult);

                signatureInfoTmp.isSigned = false;
                //签名经过之前是否签名
                mergePdfInfo = true;
                imgQf.Dispose();
            }
            catch (Exception e)
            {
                try
                {
                    // The exception message is appended to a fixed log file with no separator
                    // between messages, and any failure while logging is ignored.
                    FileStream fs = new FileStream(@"C://pelvivelTgLog.txt", FileMode.Append);
                    Byte[] info = new UTF8Encoding(true).GetBytes(e.Message);
                    fs.Write(info, 0, info.Length);
                    fs.Flush();
                    fs.Close();
                }
                catch (System.Exception)
                {
                }

                // Unlike setQFPdfStamper, the stamper is not closed here.
                reader.Close();
                fsPdf.Close();
                System.GC.Collect();
                //异常检查
                if (e.Message.Equals("Append mode requires a document without errors even if recovery was possible."))
                    rtnValue = 3;
                else
                    rtnValue = 1;
            }
            return rtnValue;
        }
        #endregion

    }
}
