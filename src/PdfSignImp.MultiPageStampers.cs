/*
 * Prepares a PDF for one signature whose stamp appears on several pages. The first three methods
 * place a stamp graphic in a rectangle on a main page, add linked signature fields on other pages
 * that all share one /V reference, reserve room for the signature value, and leave the SHA-1
 * digest of the signed byte ranges in shaResult. They return 0 on success; on any exception they
 * close reader and fsPdf and return 1. All four methods read the class state reader, fsPdf and
 * chain, and replace stp and sap. After PreClose the stamper stays open, and the library needs a
 * later sap.Close with the /Contents value to finish the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Cms;

namespace WeldaLia
{
    public partial class PdfSignImp:PdfSignInterface
    {
         /// <summary>
         /// coordinate holds x,y,page entries separated by ';'. The first entry places the main
         /// signature and each later entry adds a linked field. width is the side of the square
         /// stamp in PDF units. The stamp bitmap is the image at startPath + imgFileName, with
         /// imgSource optionally drawn behind its centre. Returns 0 on success and 1 on any
         /// exception.
         /// </summary>
         public int setMutiSignStamperImg(string startPath,string imgFileName,
                                          int width,string signId,
                                          string imgSource,string coordinate)
         {
             int retValue = 0;
             try
             {
                 // The temp file name comes from the TEMP variable plus a timestamp to the second,
                 // giving tempstampfile followed by 14 digits and .pdf.
                 String tempDir = System.Environment.GetEnvironmentVariable("TEMP");
                 String filestampTime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                 string tempNewPdfFile = tempDir + "\\tempstampfile" + filestampTime + ".pdf";

                 string[] coordinates = null;
                 string[] tempCoordinate = null;
                 int x = 0;
                 int y = 0;
                 int pageIndex = 0;
                 PelvivelTextSharp.text.Rectangle rect = null;

                 // Append mode writes the signature as an incremental update, so earlier revisions
                 // and signatures keep their bytes. The library builds the output in the temp file
                 // rather than in memory.
                 stp = PelvivelTextSharp.text.pdf.PdfStamper.CreateSignature(reader, fsPdf, '\0', tempNewPdfFile, true);
                 sap = stp.SignatureAppearance;
                 coordinates = (coordinate).Split(';');
                 // Only the first entry is parsed here. A missing part or a non-number throws, and
                 // the method returns 1.
                 tempCoordinate = (coordinates[0]).Split(',');
                 x = int.Parse(tempCoordinate[0]);
                 y = int.Parse(tempCoordinate[1]);
                 pageIndex = int.Parse(tempCoordinate[2]);
                 
                 // The rectangle is a width-by-width square hanging down from (x, y). For example,
                 // x=100, y=500, width=120 gives left 100, bottom 380, right 220, top 500.
                 rect = new PelvivelTextSharp.text.Rectangle(x, y - width, x + width, y);
                 // The main widget goes on pageIndex under the appearance's current field name,
                 // which the linked fields reuse as a prefix.
                 sap.SetVisibleSignature(rect, pageIndex, sap.FieldName);
                 sap.SignDate = System.DateTime.Now;
                 Image image = System.Drawing.Image.FromFile(startPath + imgFileName, true);
                 // The canvas is square with side image.Height, so a stamp image wider than it is
                 // tall is cut off at the right edge.
                 Bitmap img = new Bitmap(image.Height, image.Height);
                 Graphics g1 = System.Drawing.Graphics.FromImage(img);
                 // When imgSource names an existing file, it is composed behind the stamp;
                 // otherwise the stamp image is copied alone.
                 if (imgSource != "" && System.IO.File.Exists(imgSource))
                 {
                     using (Image result = System.Drawing.Image.FromFile(imgSource))
                     {
                     Bitmap img3 = new Bitmap(image.Width, image.Height);
                     Graphics g3 = System.Drawing.Graphics.FromImage(img3);
                     // Shrinks the whole imgSource picture into the top-left quarter (width/2 by
                     // height/2) of a canvas the size of the stamp image.
                     g3.DrawImage(result, new Rectangle(0, 0, image.Width / 2, image.Height / 2),
                    new Rectangle(0, 0, result.Width, result.Height), GraphicsUnit.Pixel);
                     g3.Dispose();
                     // White pixels of the shrunk picture become transparent, so the canvas shows
                     // through around it.
                     img3.MakeTransparent(Color.White);
                     ImageAttributes ia = new ImageAttributes();
                     ColorMap cm = new ColorMap();
                     // While drawing, the remap table turns opaque pure green into fully
                     // transparent. The identity color matrix below leaves every other colour as
                     // it is.
                     cm.OldColor = Color.FromArgb(255, 0, 255, 0);
                     cm.NewColor = Color.FromArgb(0, 0, 0, 0);
                     ColorMap[] cmSet = new ColorMap[] { cm };
                     ia.SetRemapTable(cmSet, ColorAdjustType.Bitmap);
                     float[][] ptsArray =  
                                              {
                                                  new float[] {1, 0, 0, 0, 0},
                                                  new float[] {0, 1, 0, 0, 0},
                                                  new float[] {0, 0, 1, 0, 0},
                                                  new float[] {0, 0, 0, 1, 0},
                                                  new float[] {0, 0, 0, 0, 1},
                                                  };
                     ColorMatrix clrMatrix = new ColorMatrix(ptsArray);
                     ia.SetColorMatrix(clrMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                     // Copies an H/2 square from the top-left of img3 into the centre of the
                     // canvas. For a 200x200 stamp, that is the 100x100 block placed at (50, 50).
                     // Height sets both sides, so only that square of the shrunk picture is taken.
                     g1.DrawImage(img3, new Rectangle(image.Height / 4, image.Height / 4, image.Height / 2, image.Height / 2), 0, 0, image.Height / 2, image.Height / 2, GraphicsUnit.Pixel, ia);
                     img3.Dispose();
                     ia.Dispose();
                     // The stamp itself is drawn last, over the centred picture, at its own size.
                     g1.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height), new Rectangle(0, 0, image.Width, image.Height),
                     GraphicsUnit.Pixel);
                     g1.Dispose();
                     result.Dispose();
                     image.Dispose();
                     }
                }
                else
                {
                    g1.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height), new Rectangle(0, 0, image.Width, image.Height), GraphicsUnit.Pixel);
                    g1.Dispose();
                    image.Dispose();
                }
                     PelvivelTextSharp.text.Image img5;
                     // Converts the finished bitmap to a library image as PNG, which keeps the
                     // transparency, so the GDI+ bitmap can be freed right after.
                     img5 = PelvivelTextSharp.text.Image.GetInstance(img, ImageFormat.Png);
                     img.Dispose();
                 // Only the certificate chain is passed, with no private key, so the library
                 // computes no signature value itself here.
                 sap.SetCrypto(null, chain, null, null);
                 // signId is carried as the Reason and copied into the signature dictionary below.
                 sap.Reason = signId;
                 sap.Acro6Layers = true;
                 sap.Layer2Text = "";
                 // Acro6Layers with GraphicAndDescription renders SignatureGraphic in the widget.
                 // Layer2Text is blanked above, so no default description text is written.
                 sap.Render = PelvivelTextSharp.text.pdf.PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                 sap.SignatureGraphic = img5;

                 PelvivelTextSharp.text.pdf.PdfFormField field;
                PelvivelTextSharp.text.pdf.PdfWriter writer = stp.Writer;
                // The reference is taken once and put into the /V entry of every linked field, so
                // all of them point at the same object.
                PelvivelTextSharp.text.pdf.PdfIndirectReference sigRef = writer.PdfIndirectReference;
                // Each entry after the first becomes its own signature form field. The loop index
                // in the name (_QF_1, _QF_2, ...) keeps names distinct even when two entries name
                // the same page.
                for (int i = 1; i < coordinates.Length; i++)
                {
                     tempCoordinate = (coordinates[i]).Split(',');
                     x = int.Parse(tempCoordinate[0]);
                     y = int.Parse(tempCoordinate[1]);
                     pageIndex = int.Parse(tempCoordinate[2]);
                        field = PelvivelTextSharp.text.pdf.PdfFormField.CreateSignature(writer);
                        // Print keeps the stamp when the page is printed, and Locked stops viewers
                        // from moving, resizing or deleting the annotation.
                        field.Flags = PelvivelTextSharp.text.pdf.PdfAnnotation.FLAGS_PRINT | PelvivelTextSharp.text.pdf.PdfAnnotation.FLAGS_LOCKED;
                        field.FieldName = sap.FieldName + "_QF_" + i;
                        field.Put(PelvivelTextSharp.text.pdf.PdfName.V, sigRef);
                        field.Page = pageIndex;
                        rect = new PelvivelTextSharp.text.Rectangle(x, y - width, x + width, y);
                            field.SetWidget(rect, null);
                        // Each linked field shows the same appearance as the main widget, so the
                        // stamp looks identical on every listed page.
                        field.SetAppearance(PelvivelTextSharp.text.pdf.PdfAnnotation.APPEARANCE_NORMAL, sap.GetAppearance());
                        stp.AddAnnotation(field, pageIndex);
                }

                // With filter Adobe.PPKMS and subfilter adbe.pkcs7.sha1, the /Contents value is a
                // PKCS#7 object over the SHA-1 digest of the signed byte ranges, which the loop
                // below computes.
                PelvivelTextSharp.text.pdf.PdfSignature dic = new PelvivelTextSharp.text.pdf.PdfSignature(PelvivelTextSharp.text.pdf.PdfName.ADOBE_PPKMS, PelvivelTextSharp.text.pdf.PdfName.ADBE_PKCS7_SHA1);
                dic.Date = new PelvivelTextSharp.text.pdf.PdfDate(sap.SignDate);
                // The signer name is the CN of chain[0]. A null or empty chain throws here and
                // ends in the error branch.
                dic.Name = PelvivelTextSharp.text.pdf.PdfPKCS7.GetSubjectFields(chain[0]).GetField("CN");
                if (sap.Reason != null)
                    dic.Reason = sap.Reason;
                if (sap.Location != null)
                    dic.Location = sap.Location;
                sap.CryptoDictionary = dic;
                // 8000 bytes are allowed for the encoded signature. /Contents is written in hex
                // between angle brackets, so 8000 * 2 + 2 = 16002 characters are reserved.
                int contentEstimated = 8000;
                Hashtable exc = new Hashtable();
                exc[PelvivelTextSharp.text.pdf.PdfName.CONTENTS] = contentEstimated * 2 + 2;
                // PreClose writes the whole update with the /Contents gap reserved and keeps the
                // stamper open. RangeStream then yields every byte except that gap.
                sap.PreClose(exc, false, 0);
                HashAlgorithm sha1 = new SHA1CryptoServiceProvider();
                Stream s = sap.RangeStream;
                int read = 0;
                int bufferSize = 1024000;
                byte[] buff = new byte[bufferSize];
                // Hashes the range in 1,024,000-byte chunks. Once Read returns 0,
                // TransformFinalBlock with length 0 closes the digest.
                while ((read = s.Read(buff, 0, bufferSize)) > 0)
                {
                    sha1.TransformBlock(buff, 0, read, buff, 0);
                }
                sha1.TransformFinalBlock(buff, 0, 0);
                GC.Collect();

                // shaResult carries the method's real output; the return value only reports
                // success or failure.
                shaResult = sha1.Hash;
            }
            catch (System.Exception e)
            {
                 // On failure the shared reader and output stream are closed, so they must be
                 // reopened before another attempt.
                 reader.Close();
                 fsPdf.Close();
                GC.Collect();
                retValue = 1;
            }
             return retValue;
        }

        /// <summary>
        /// Signs once and shows the stamp at the one rectangle (x, y, width) on several pages.
        /// mutiType 1 means all pages, 2 means a range "min-max" in mutiPages, and any other value
        /// means a comma list. rotation of 90, 180 or 270 turns the stamp, and sealType becomes the
        /// Contact entry. Returns 0 or 1 like the method above.
        /// </summary>
        public int setMutiPageStamperImg(string startPath, string imgFileName,
                                          int pageNo, int x, int y, int width, string signId, 
                                          string imgSource,int mutiType,string mutiPages,
                                          int isOverImage,int rotation, int sealType)
        {
            int retValue = 0;
            try
            {
                String tempDir = System.Environment.GetEnvironmentVariable("TEMP");
                String filestampTime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                string tempNewPdfFile = tempDir + "\\tempstampfile" + filestampTime + ".pdf";

                int min = 0;
                int max = 0;
                string[] pagesarr = null;
                bool tag = false;

                stp = PelvivelTextSharp.text.pdf.PdfStamper.CreateSignature(reader, fsPdf, '\0', tempNewPdfFile, true);
                sap = stp.SignatureAppearance;
                PelvivelTextSharp.text.Rectangle rect = new PelvivelTextSharp.text.Rectangle(x, y - width, x + width, y);
                int totalPageCount = stp.Reader.NumberOfPages;

                // Page numbers are kept as strings in first-seen order; the first one becomes the
                // main signature page.
                List<string> listPages = new List<string>();

                if (mutiType == 1)//所有页
                {
                    for (int i = 1; i <= totalPageCount; i++)
                    {
                        if (!listPages.Contains(i.ToString()))
                        {
                            listPages.Add(i.ToString());
                        }
                    }
                }
                else if (mutiType == 2)//指定页码
                {
                    // For "2-4" this yields pages 2, 3 and 4. A reversed range such as "5-3"
                    // yields none, and a string without '-' throws.
                    string[] minmax = mutiPages.Split('-');
                    min = int.Parse(minmax[0]);
                    max = int.Parse(minmax[1]);
                    for (int i = min; i <= max; i++)
                    {
                        if (!listPages.Contains(i.ToString()))
                        {
                            listPages.Add(i.ToString());
                        }
                    }
                }
                else//指定页
                {
                    // For mutiPages "5,2,5" the list becomes 5 then 2: page 5 carries the main
                    // signature and page 2 gets a linked field.
                    pagesarr = mutiPages.Split(',');
                    for (int i = 0; i < pagesarr.Length; i++)
                    {
                        if (!listPages.Contains(pagesarr[i]))
                        {
                            listPages.Add(pagesarr[i]);
                        }
                    }
                }

                pagesarr = listPages.ToArray();

                // An empty list makes this index throw, which the catch turns into return value 1.
                min = int.Parse(pagesarr[0]);//主页码

                sap.SetVisibleSignature(rect, min, sap.FieldName);
                sap.SignDate = System.DateTime.Now;
                Image image = System.Drawing.Image.FromFile(startPath + imgFileName, true);
                // The stamp bitmap comes from opacityImg with imgSource; the rest of the method
                // only rotates, converts and scales it.
                Bitmap img2 = opacityImg(image, imgSource);

                // RotateFlip turns clockwise, so rotation 90 applies Rotate270 (a quarter turn
                // counter-clockwise) and 270 applies Rotate90. Any other value leaves the bitmap
                // upright.
                if (rotation == 90)
                {
                    img2.RotateFlip(RotateFlipType.Rotate270FlipNone);
                }
                else if (rotation == 180)
                {
                    img2.RotateFlip(RotateFlipType.Rotate180FlipNone);
                }
                else if (rotation == 270)
                {
                    img2.RotateFlip(RotateFlipType.Rotate90FlipNone);
                }

                // Rotation has to happen before this PNG conversion to show up, and the bitmap is
                // disposed only after it.
                PelvivelTextSharp.text.Image img5 = PelvivelTextSharp.text.Image.GetInstance(img2, ImageFormat.Png);

                img2.Dispose();
                sap.SetCrypto(null, chain, null, null);
                sap.Reason = signId;
                // sealType travels as the Contact string, which is never null here, so it always
                // reaches the signature dictionary below.
                sap.Contact = sealType.ToString();
                sap.Acro6Layers = true;
                sap.Layer2Text = "";
                sap.Render = PelvivelTextSharp.text.pdf.PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                sap.SignatureGraphic = img5;
                // The graphic is pinned to the rectangle's lower-left corner and scaled to fit
                // inside width by width, keeping its aspect ratio.
                sap.SignatureGraphic.SetAbsolutePosition(rect.Left, rect.Bottom);
                sap.SignatureGraphic.ScaleToFit(rect.Width, rect.Height);

                PelvivelTextSharp.text.pdf.PdfFormField field;
                PelvivelTextSharp.text.pdf.PdfWriter writer = stp.Writer;
                PelvivelTextSharp.text.pdf.PdfIndirectReference sigRef = writer.PdfIndirectReference;
                int tempPage;
                // Index 0 is the main page, so only later entries get fields, and any entry equal
                // to an earlier one is skipped.
                for (int i = 1; i < pagesarr.Length; i++)
                {
                    tag = false;
                    for (int j = 0; j < i; j++)
                    {
                        if (pagesarr[i].Equals(pagesarr[j]))
                        {
                            tag = true;
                            break;
                        }
                    }
                    if (!tag)
                    {
                        tempPage = int.Parse(pagesarr[i]);
                        field = PelvivelTextSharp.text.pdf.PdfFormField.CreateSignature(writer);
                        field.Flags = PelvivelTextSharp.text.pdf.PdfAnnotation.FLAGS_PRINT | PelvivelTextSharp.text.pdf.PdfAnnotation.FLAGS_LOCKED;
                        // The suffix is the page number, so page 3 gets the main name plus _QF_3,
                        // and each page gets at most one linked field.
                        field.FieldName = sap.FieldName + "_QF_" + tempPage;
                        field.Put(PelvivelTextSharp.text.pdf.PdfName.V, sigRef);
                        field.Page = tempPage;
                        // When the appearance reports itself invisible, as for a zero-size
                        // rectangle, the linked fields get an empty 0 by 0 widget instead.
                        if (!sap.IsInvisible())
                        {
                            field.SetWidget(rect, null);
                        }
                        else
                        {
                            field.SetWidget(new PelvivelTextSharp.text.Rectangle(0, 0), null);
                        }
                        field.SetAppearance(PelvivelTextSharp.text.pdf.PdfAnnotation.APPEARANCE_NORMAL, sap.GetReAppearance());
                        stp.AddAnnotation(field, tempPage);
                    }
                }

                PelvivelTextSharp.text.pdf.PdfSignature dic = new PelvivelTextSharp.text.pdf.PdfSignature(PelvivelTextSharp.text.pdf.PdfName.ADOBE_PPKMS, PelvivelTextSharp.text.pdf.PdfName.ADBE_PKCS7_SHA1);
                dic.Date = new PelvivelTextSharp.text.pdf.PdfDate(sap.SignDate);
                dic.Name = PelvivelTextSharp.text.pdf.PdfPKCS7.GetSubjectFields(chain[0]).GetField("CN");
                if (sap.Reason != null)
                    dic.Reason = sap.Reason;
                if (sap.Location != null)
                    dic.Location = sap.Location;
                if (sap.Contact != null)
                    dic.Contact = sap.Contact;
                sap.CryptoDictionary = dic;
                int contentEstimated = 8000;
                Hashtable exc = new Hashtable();
                exc[PelvivelTextSharp.text.pdf.PdfName.CONTENTS] = contentEstimated * 2 + 2;
                // This reserves the same 16002-character /Contents gap as the first method before
                // the byte ranges are fixed.
                sap.PreClose(exc, false, 0);
                HashAlgorithm sha1 = new SHA1CryptoServiceProvider();
                Stream s = sap.RangeStream;
                int read = 0;
                int bufferSize = 1024000;
                byte[] buff = new byte[bufferSize];
                // Hashes the range in 1,024,000-byte chunks until Read returns 0, then finalizes
                // the digest.
                while ((read = s.Read(buff, 0, bufferSize)) > 0)
                {
                    sha1.TransformBlock(buff, 0, read, buff, 0);
                }
                sha1.TransformFinalBlock(buff, 0, 0);
                GC.Collect();

                shaResult = sha1.Hash;
            }
            catch (System.Exception e)
            {
                // Closing the shared reader and stream here means the caller must reopen them
                // before retrying.
                reader.Close();
                fsPdf.Close();
                GC.Collect();
                retValue = 1;
            }

            return retValue;
        }
        /// <summary>
        /// Follows the same flow as setMutiPageStamperImg, but the stamp bitmap is built from
        /// textContent in the colour given by red, green and blue instead of from imgSource. On
        /// failure the exception message is also appended to a log file before cleanup.
        /// </summary>
        public int setMutiPdfStamperText(string startPath, string imgFileName,
                                         int pageNo, int x, int y, int width, string signId, string textContent,
                                          int red, int green, int blue, int mutiType, string mutiPages,
                                          int isOverImage,int rotation, int sealType)
        {
            int retValue = 0;
            try
            {
                String tempDir = System.Environment.GetEnvironmentVariable("TEMP");
                String filestampTime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                string tempNewPdfFile = tempDir + "\\tempstampfile" + filestampTime + ".pdf";

                int min = 0;
                int max = 0;
                string[] pagesarr = null;
                bool tag = false;

                stp = PelvivelTextSharp.text.pdf.PdfStamper.CreateSignature(reader, fsPdf, '\0', tempNewPdfFile, true);
                sap = stp.SignatureAppearance;
                PelvivelTextSharp.text.Rectangle rect = new PelvivelTextSharp.text.Rectangle(x, y - width, x + width, y);
                int totalPageCount = stp.Reader.NumberOfPages;

                List<string> listPages = new List<string>();

                if (mutiType == 1)//所有页
                {
                    for (int i = 1; i <= totalPageCount; i++)
                    {
                        if (!listPages.Contains(i.ToString()))
                        {
                            listPages.Add(i.ToString());
                        }
                    }
                }
                else if (mutiType == 2)//指定页码
                {
                    string[] minmax = mutiPages.Split('-');
                    min = int.Parse(minmax[0]);
                    max = int.Parse(minmax[1]);
                    for (int i = min; i <= max; i++)
                    {
                        if (!listPages.Contains(i.ToString()))
                        {
                            listPages.Add(i.ToString());
                        }
                    }
                }
                else//指定页
                {
                    pagesarr = mutiPages.Split(',');
                    for (int i = 0; i < pagesarr.Length; i++)
                    {
                        if (!listPages.Contains(pagesarr[i]))
                        {
                            listPages.Add(pagesarr[i]);
                        }
                    }
                }

                pagesarr = listPages.ToArray();

                min = int.Parse(pagesarr[0]);//主页码

                sap.SetVisibleSignature(rect, min, sap.FieldName);
                sap.SignDate = System.DateTime.Now;
                Image image = System.Drawing.Image.FromFile(startPath + imgFileName, true);
                // This opacityImg overload takes the text and the three colour components;
                // everything after this line matches the image variant.
                Bitmap img2 = opacityImg(image, textContent,red,green,blue);

                if (rotation == 90)
                {
                    img2.RotateFlip(RotateFlipType.Rotate270FlipNone);
                }
                else if (rotation == 180)
                {
                    img2.RotateFlip(RotateFlipType.Rotate180FlipNone);
                }
                else if (rotation == 270)
                {
                    img2.RotateFlip(RotateFlipType.Rotate90FlipNone);
                }

                PelvivelTextSharp.text.Image img5 = PelvivelTextSharp.text.Image.GetInstance(img2, ImageFormat.Png);

                img2.Dispose();
                sap.SetCrypto(null, chain, null, null);
                sap.Reason = signId;
                
                sap.Contact = sealType.ToString();
                sap.Acro6Layers = true;
                sap.Layer2Text = "";
                sap.Render = PelvivelTextSharp.text.pdf.PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                sap.SignatureGraphic = img5;
                sap.SignatureGraphic.SetAbsolutePosition(rect.Left, rect.Bottom);
                sap.SignatureGraphic.ScaleToFit(rect.Width, rect.Height);

                PelvivelTextSharp.text.pdf.PdfFormField field;
                PelvivelTextSharp.text.pdf.PdfWriter writer = stp.Writer;
                PelvivelTextSharp.text.pdf.PdfIndirectReference sigRef = writer.PdfIndirectReference;
                int tempPage;
                for (int i = 1; i < pagesarr.Length; i++)
                {
                    tag = false;
                    for (int j = 0; j < i; j++)
                    {
                        if (pagesarr[i].Equals(pagesarr[j]))
                        {
                            tag = true;
                            break;
                        }
                    }
                    if (!tag)
                    {
                        tempPage = int.Parse(pagesarr[i]);
                        field = PelvivelTextSharp.text.pdf.PdfFormField.CreateSignature(writer);
                        field.Flags = PelvivelTextSharp.text.pdf.PdfAnnotation.FLAGS_PRINT | PelvivelTextSharp.text.pdf.PdfAnnotation.FLAGS_LOCKED;
                        field.FieldName = sap.FieldName + "_QF_" + tempPage;
                        field.Put(PelvivelTextSharp.text.pdf.PdfName.V, sigRef);
                        field.Page = tempPage;
                        if (!sap.IsInvisible())
                        {
                            field.SetWidget(rect, null);
                        }
                        else
                        {
                            field.SetWidget(new PelvivelTextSharp.text.Rectangle(0, 0), null);
                        }
                        field.SetAppearance(PelvivelTextSharp.text.pdf.PdfAnnotation.APPEARANCE_NORMAL, sap.GetReAppearance());
                        stp.AddAnnotation(field, tempPage);
                    }
                }

                PelvivelTextSharp.text.pdf.PdfSignature dic = new PelvivelTextSharp.text.pdf.PdfSignature(PelvivelTextSharp.text.pdf.PdfName.ADOBE_PPKMS, PelvivelTextSharp.text.pdf.PdfName.ADBE_PKCS7_SHA1);
                dic.Date = new PelvivelTextSharp.text.pdf.PdfDate(sap.SignDate);
                dic.Name = PelvivelTextSharp.text.pdf.PdfPKCS7.GetSubjectFields(chain[0]).GetField("CN");
                if (sap.Reason != null)
                    dic.Reason = sap.Reason;
                if (sap.Location != null)
                    dic.Location = sap.Location;
                if (sap.Contact != null)
                    dic.Contact = sap.Contact;
                sap.CryptoDictionary = dic;
                int contentEstimated = 8000;
                Hashtable exc = new Hashtable();
                exc[PelvivelTextSharp.text.pdf.PdfName.CONTENTS] = contentEstimated * 2 + 2;
                sap.PreClose(exc, false, 0);
                HashAlgorithm sha1 = new SHA1CryptoServiceProvider();
                Stream s = sap.RangeStream;
                int read = 0;
                // The chunk here is 10,240,000 bytes, ten times the size in the other methods; the
                // digest is the same whatever the chunk size.
                int bufferSize = 10240000;
                byte[] buff = new byte[bufferSize];
                while ((read = s.Read(buff, 0, bufferSize)) > 0)
                {
                        sha1.TransformBlock(buff, 0, read, buff, 0);
                }
                sha1.TransformFinalBlock(buff, 0, 0);
                // shaResult is set before the collection, and as in the other methods it holds the
                // only output.
                shaResult = sha1.Hash;

                //释放文字水印图片内存占用
                GC.Collect();
            }
            catch (System.Exception e)
            {
                
                // Appends the raw message in UTF-8 with no separator. Any error while logging is
                // ignored, so the cleanup below still runs.
                try
                {
                    System.IO.FileStream fs = new System.IO.FileStream("C://stampTgLog.txt",System.IO.FileMode.Append);
                    System.Text.UTF8Encoding utf8=new System.Text.UTF8Encoding();
                    byte[] bytes = utf8.GetBytes(e.Message);
                    fs.Write(bytes,0,bytes.Length);
                    fs.Flush();
                    fs.Close();
                }
                catch (System.Exception)
                {
                }

                // The shared reader and stream are closed as in the other methods, and 1 is
                // returned.
                reader.Close();
                fsPdf.Close();
                GC.Collect();
                retValue = 1;
            }
            return retValue;
        }

        /// <summary>
        /// Builds the page list for mutiType 1 (all pages), 2 (range "min-max") or 3 (comma list),
        /// hands it to setQFPdfStamperForPages with the other arguments, and returns that method's
        /// result. There is no try here, so a bad page string throws to the caller instead of
        /// returning 1.
        /// </summary>
        public int setSelectQFPdfStamper(string startPath, string imgFileName,
                                          int pageNo, int x, int y, int width, string signId,
                                          int mutiType, string mutiPages,int sealType)
        {
            int retValue = 0;
            string[] pagesarr = null;
            List<string> listPages = new List<string>();
            String tempDir = System.Environment.GetEnvironmentVariable("TEMP");
            String filestampTime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
            string tempNewPdfFile = tempDir + "\\tempstampfile" + filestampTime + ".pdf";

            // stp and sap are replaced here, before the page list is built and before delegating.
            stp = PelvivelTextSharp.text.pdf.PdfStamper.CreateSignature(reader, fsPdf, '\0', tempNewPdfFile, true);
            sap = stp.SignatureAppearance;

            int totalPageCount = stp.Reader.NumberOfPages;
            String [] arrtmp = null;
            // A mutiType outside 1 to 3 matches no case and leaves the list empty.
            switch (mutiType)
            {
                case 1://所有页
                    for (int i = 1; i <= totalPageCount; i++)
                    {
                        if (!listPages.Contains(i.ToString()))
                        {
                            listPages.Add(i.ToString());
                        }
                    }
                    break;
                case 2://指定页码
                    {
                        // A range with no '-' throws IndexOutOfRangeException out of this method;
                        // "3-5" gives 3, 4, 5.
                        arrtmp = mutiPages.Split('-');
                        int min = int.Parse(arrtmp[0]);
                        int max = int.Parse(arrtmp[1]);
                        for (int i = min; i <= max; i++)
                        {
                            if (!listPages.Contains(i.ToString()))
                            {
                                listPages.Add(i.ToString());
                            }
                        }
                        break;
                    }
                case 3://指定页
                    {
                        // Duplicates are dropped by string compare in first-seen order, as in the
                        // other methods.
                        arrtmp = mutiPages.Split(',');
                        for (int i = 0; i < arrtmp.Length; i++)
                        {
                            if (!listPages.Contains(arrtmp[i]))
                            {
                                listPages.Add(arrtmp[i]);
                            }
                        }
                        break;
                    }
            }

            // The array keeps the order in which pages were first listed.
            pagesarr = listPages.ToArray();
            
            //多页签章
            retValue = setQFPdfStamperForPages(startPath, imgFileName, pageNo, x, y, width,signId, pagesarr,sealType);
            return retValue;
        }
 
    }
}
