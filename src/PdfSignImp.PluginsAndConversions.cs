/*
 * Handles the work around signing rather than the signing itself. It passes a prepared hash to an
 * outside signer and takes the Base64 signature back, builds seal data and checks a signature's
 * ContactInfo against it, and writes seal images that arrive as Base64 to TEMP before the stamping
 * methods place them. It also looks up and lists signatures, and turns pictures, Word, WPS and CAD
 * files, two PDFs or a watermark into a new PDF. The stamping methods work on the instance's
 * reader, fsPdf, stp and sap fields, so a document must be open before them; they close it and
 * clear fsPdf. Many calls catch failures and answer with an int code instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using PelvivelTextSharp.text;
using PelvivelTextSharp.text.pdf;

using Image = PelvivelTextSharp.text.Image;
using Rectangle = PelvivelTextSharp.text.Rectangle;

namespace WeldaLia
{
    public partial class PdfSignImp : PdfSignInterface
    {
        #region 外部签名

        public string GetSignResult()
        {
            return signResult;
        }

        /// <summary>The hash that the last stamper prepared, for a signer outside to sign.</summary>
        public string getHashContent()
        {
            // shaResult must already hold the digest a stamper prepared. Before that,
            // Convert.ToBase64String throws ArgumentNullException on the null array.
            return Convert.ToBase64String(shaResult);
        }

        /// <summary>SignPdf with the caller's Base64 PKCS#7 in place of SignMsg's result.</summary>
        public int AddSignData(int isTimestampEnable, string timestampUrl, string signData)
        {
            return SignPdf(isTimestampEnable, timestampUrl, signData);
        }

        public string getMergeHashContent()
        {
            // Unlike addMergeSignData, there is no null check here: with no pending merge
            // signature this throws NullReferenceException rather than returning a code.
            return signatureInfoTmp.hashContent;
        }

        public int addMergeSignData(string signData)
        {
            // Returns 1 when no merge signature is pending. Otherwise signData is stored as given,
            // without any check, and isSigned is left as it was.
            if (signatureInfoTmp == null)
            {
                return 1;
            }
            signatureInfoTmp.signContent = signData;
            return 0;
        }

        #endregion

        #region 印章数据

        public int setSealData(string sealDataA, string sealDataB)
        {
            // The parts are joined with ';' into the form validSealInfo expects, data first and
            // digest last. That check splits at the last ';', and Base64 never contains ';', so a
            // digest given as sealDataB always stays whole.
            strSealInfo = sealDataA + ";" + sealDataB;
            return 0;
        }

        /// <summary>True when the part after the last ';' is the Base64 SHA-1 of the UTF-8 part before it.</summary>
        private bool validSealInfo(string contactInfo)
        {
            // contactInfo is the raw PDF text string, read here as text
            contactInfo = new PdfString(Encoding.GetEncoding(28591).GetBytes(contactInfo)).ToUnicodeString();
            // LastIndexOf lets the data itself contain ';': for "a;b;XYZ=" the digest of "a;b" is
            // compared with "XYZ=". A string with no ';' is never valid.
            int split = contactInfo.LastIndexOf(';');
            if (split < 0)
            {
                return false;
            }
            // The comparison is exact and case-sensitive, so the stored Base64 must match
            // Convert's output character for character, padding included.
            byte[] digest = new SHA1CryptoServiceProvider().ComputeHash(Encoding.UTF8.GetBytes(contactInfo.Substring(0, split)));
            return Convert.ToBase64String(digest) == contactInfo.Substring(split + 1);
        }

        #endregion

        #region 插件印章

        /// <summary>Writes the Base64 seal image under TEMP and gives its file name there.</summary>
        private string savePluginImage(string imgB64, out string startPath)
        {
            // startPath ends with the separator so callers can simply append the file name. With
            // TEMP unset, it is the separator alone, which points at the root of the current
            // drive.
            startPath = System.Environment.GetEnvironmentVariable("TEMP") + Path.DirectorySeparatorChar;
            // The millisecond timestamp keeps names apart only for calls at least a millisecond
            // apart. Two calls within the same millisecond write the same file.
            string imgFileName = "pluginstamp" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".png";
            // Bad Base64 throws FormatException and a failed write throws an IOException. Both
            // callers turn any exception here into the result 1.
            File.WriteAllBytes(startPath + imgFileName, Convert.FromBase64String(imgB64));
            return imgFileName;
        }

        public int setPluginPdfStamper(string imgB64, int pageNo, int x, int y, int width, string signId, int sealType)
        {
            string startPath;
            string imgFileName;
            try
            {
                imgFileName = savePluginImage(imgB64, out startPath);
            }
            catch (Exception)
            {
                return 1;
            }
            return setPdfStamperWithImg(startPath, imgFileName, pageNo, x, y, width, signId, "", 0, 0, sealType);
        }

        /// <param name="mutiPages">"0" all pages, "a-b" a range, else a comma list</param>
        public int setPluginMutiPdfStamper(string imgB64, string mutiPages, int x, int y, int width, string signId, int sealType, int isOverImage)
        {
            string startPath;
            string imgFileName;
            try
            {
                imgFileName = savePluginImage(imgB64, out startPath);
            }
            catch (Exception)
            {
                return 1;
            }
            // mutiPages "0" gives type 1 and any '-' gives type 2 (e.g. "2-5"). Anything else
            // gives type 3 (e.g. "1,3,6" or a single "4"). The page number passed on is fixed at
            // 1, and the page list travels on in mutiPages.
            int mutiType = mutiPages == "0" ? 1 : (mutiPages.Contains("-") ? 2 : 3);
            return setMutiPageStamperImg(startPath, imgFileName, 1, x, y, width, signId, "", mutiType, mutiPages, isOverImage, 0, sealType);
        }

        /// <summary>The seal image as a signature field that carries no signature.</summary>
        public int setPdfStamperNoSign(string startPath, string imgFileName, int pageNo, int x, int y, int width, string signId, int sealType)
        {
            int iResult = 0;
            string tempstampfile = System.Environment.GetEnvironmentVariable("TEMP") + "\\tempstampfile" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".pdf";
            try
            {
                // Needs reader and fsPdf already open on the document. Append true adds an
                // incremental revision, so earlier signatures keep their byte ranges, and '\0'
                // keeps the document's PDF version.
                stp = PdfStamper.CreateSignature(reader, fsPdf, '\0', tempstampfile, true);
                sap = stp.SignatureAppearance;
                // The new field is named after the base name plus "_VIEW_", numbered when that is
                // taken: with "S_VIEW_" and "S_VIEW_1" present it becomes "S_VIEW_2".
                // GetAllSignaturesXML skips every name containing "_VIEW_", so these fields never
                // appear in its list.
                string sigName = sap.FieldName + "_VIEW_";
                ArrayList names = stp.AcroFields.GetSignatureNames();
                int next = 1;
                while (names.Contains(sigName))
                {
                    sigName = sap.FieldName + "_VIEW_" + next;
                    next++;
                }
                // (x, y) is the top-left corner, and width is the side of a square hanging below
                // it. For example, x 100, y 700 and width 50 give the rectangle from (100, 650) to
                // (150, 700).
                sap.SetVisibleSignature(new Rectangle(x, y - width, x + width, y), pageNo, sigName);
                sap.Acro6Layers = true;
                sap.Layer2Text = "";
                sap.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                using (System.Drawing.Image sealImg = System.Drawing.Image.FromFile(startPath + imgFileName, true))
                {
                    sap.SignatureGraphic = Image.GetInstance(sealImg, ImageFormat.Png);
                }

                // signId goes to the dictionary's Reason and sealType to its ContactInfo.
                // ContactInfo is the entry IsSealOfType compares with a requested seal type.
                PdfSignature dic = new PdfSignature(PdfName.ADOBE_PPKMS, PdfName.ADBE_PKCS7_SHA1);
                dic.Reason = signId;
                dic.Contact = sealType.ToString();
                sap.CryptoDictionary = dic;

                // The reserved /Contents space is csize*2+2 = 202 bytes: 100 bytes written as two
                // hex digits each, plus the two angle brackets.
                int csize = 100;
                Hashtable exc = new Hashtable();
                exc[PdfName.CONTENTS] = csize * 2 + 2;
                sap.PreClose(exc, false, 0);
            }
            catch (Exception)
            {
                iResult = 1;
            }
            finally
            {
                // The document is completed even after a failed preparation. A short placeholder,
                // written as hex, fills /Contents, so the field carries no real signature. A
                // failure in this closing step is swallowed and does not change the result.
                try
                {
                    PdfDictionary dic = new PdfDictionary();
                    dic.Put(PdfName.CONTENTS, new PdfString("123456").SetHexWriting(true));
                    sap.Close(dic);
                }
                catch (Exception)
                {
                }
                // reader and fsPdf are closed and fsPdf is cleared whatever happened, so a new
                // document must be opened before the next stamping call.
                reader.Close();
                fsPdf.Close();
                fsPdf = null;
            }
            return iResult;
        }

        #endregion

        #region 签名查询

        /// <summary>The object number of the field of the document's last signature, 0 when none or unreadable.</summary>
        public int GetLastSignId(string fileName, string password)
        {
            try
            {
                // The password is turned into bytes with Encoding.Default and given as the owner
                // password.
                PdfReader reader = new PdfReader(fileName, System.Text.Encoding.Default.GetBytes(password));
                int xref = 0;
                if (reader.AcroForm != null)
                {
                    AcroFields af = reader.AcroFields;
                    foreach (PRAcroForm.FieldInformation info in reader.AcroForm.Fields)
                    {
                        // The first field that IsLastSignature accepts wins. The result is 0 when
                        // the document has no form, when no field matches, or when anything
                        // throws, such as on a wrong password.
                        if (af.IsLastSignature(info.Name))
                        {
                            xref = info.Ref.Number;
                            break;
                        }
                    }
                }
                reader.Close();
                return xref;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>True when the signature's ContactInfo is sealType (any when "" or "0") and its field stands on a page of mutiPages.</summary>
        private bool IsSealOfType(AcroFields af, string name, string sealType, string mutiPages)
        {
            // The type is trimmed first, so " 3 " matches "3", and an empty or "0" type skips the
            // ContactInfo test. mutiPages is expanded into page numbers: "1-3,5" gives 1, 2, 3 and
            // 5, "4" gives 4, and a reversed range such as "5-3" gives nothing. int.Parse throws
            // on an empty or non-numeric part.
            sealType = sealType.Trim();
            if (sealType.Length > 0 && sealType != "0")
            {
                if (Convert.ToString(af.GetSignatureDictionary(name).GetAsString(PdfName.CONTACTINFO)) != sealType)
                {
                    return false;
                }
            }
            List<string> pages = new List<string>();
            foreach (string s in mutiPages.Split(','))
            {
                string[] val = s.Split('-');
                for (int j = int.Parse(val[0]); j <= int.Parse(val[val.Length - 1]); j++)
                {
                    pages.Add(j.ToString());
                }
            }
            // GetFieldPositions starts with the page number of the field's first widget, so only
            // that widget's page counts. A "0" anywhere in the expanded list matches any page.
            return pages.Contains("0") || pages.Contains(af.GetFieldPositions(name)[0].ToString());
        }

        /// <summary>What PdfSignatureInfo reports for every signature, one signature element each.</summary>
        public string GetAllSignaturesXML(string fileName, string password, bool verifySeal)
        {
            // Unlike GetLastSignId, nothing is caught here, so a wrong password or a damaged file
            // throws to the caller. The reader is closed before the loop, and PdfSignatureInfo
            // receives the file name and password rather than this reader.
            PdfReader pdfReader = new PdfReader(fileName, System.Text.Encoding.Default.GetBytes(password));
            ArrayList names = pdfReader.AcroFields.GetSignatureNames();
            ArrayList fields = pdfReader.AcroForm == null ? new ArrayList() : pdfReader.AcroForm.Fields;
            pdfReader.Close();
            string certPath = Path.GetTempFileName();
            StringBuilder sb = new StringBuilder("<SignaturePdf>");
            foreach (PRAcroForm.FieldInformation info in fields)
            {
                // Only signature fields are listed, and names holding "_QRCode" or "_VIEW_" are
                // left out. This drops the image-only fields that setPdfStamperNoSign makes.
                if (!names.Contains(info.Name) || info.Name.Contains("_QRCode") || info.Name.Contains("_VIEW_"))
                {
                    continue;
                }
                // The result is read as signer;dateTime;signId;valid, so it needs at least four
                // ';'-separated parts or the indexing throws. Signer and signId are XML-escaped,
                // while dateTime and valid are copied raw. One temp file at certPath serves every
                // call and is deleted after the loop.
                string[] parts = PdfSignatureInfo(fileName, info.Ref.Number, password, certPath, verifySeal).Split(';');
                sb.Append("<signature>");
                sb.Append("<xref>").Append(info.Ref.Number).Append("</xref>");
                sb.Append("<signer>").Append(SecurityElement.Escape(parts[0])).Append("</signer>");
                sb.Append("<dateTime>").Append(parts[1]).Append("</dateTime>");
                sb.Append("<signId>").Append(SecurityElement.Escape(parts[2])).Append("</signId>");
                sb.Append("<valid>").Append(parts[3]).Append("</valid>");
                sb.Append("</signature>");
            }
            File.Delete(certPath);
            sb.Append("</SignaturePdf>");
            return sb.ToString();
        }

        public int DeleteSignature(string fileName, int xrefId, string password, string tempFileName)
        {
            return RemoveTheQrCodeImg(fileName, xrefId, password, tempFileName);
        }

        #endregion

        #region 文档处理

        /// <summary>The pages of both files into dstFile, copied page by page as AddOutLine does.</summary>
        public int mergePdfFile(string srcFile1, string srcFile2, string dstFile)
        {
            // Pages go out in order, all of srcFile1 and then all of srcFile2, each at its own
            // size. Both files are opened without a password. The result is 0 on success and -2 on
            // any exception.
            int exitCode = -1;
            List<PdfReader> readers = new List<PdfReader>();
            PelvivelTextSharp.text.Document document = null;
            PdfWriter writer = null;
            try
            {
                readers.Add(new PdfReader(srcFile1, null));
                readers.Add(new PdfReader(srcFile2, null));
                // The document starts at the first page's size, but SetPageSize before each
                // NewPage gives every output page the size of its source page.
                document = new PelvivelTextSharp.text.Document(readers[0].GetPageSizeWithRotation(1));
                writer = PdfWriter.GetInstance(document, new FileStream(dstFile, FileMode.Create));
                document.Open();
                PdfContentByte cb = writer.DirectContent;
                foreach (PdfReader source in readers)
                {
                    for (int i = 1; i <= source.NumberOfPages; i++)
                    {
                        PdfImportedPage page = writer.GetImportedPage(source, i);
                        Rectangle size = source.GetPageSizeWithRotation(i);
                        document.SetPageSize(size);
                        document.NewPage();
                        // The writer turns a rotated page's content with the page: turn it back.
                        switch (size.Rotation)
                        {
                            case 90:
                                // Traced for 90: a 600 by 800 page with /Rotate 90 gives a size of
                                // 800 by 600. The matrix maps (x, y) to (y, 600 - x), so the
                                // source corner (600, 0) lands at (0, 0) and (0, 800) lands at
                                // (800, 600), filling the page.
                                cb.AddTemplate(page, 0, -1, 1, 0, 0, size.Height);
                                break;
                            case 180:
                                cb.AddTemplate(page, -1, 0, 0, -1, size.Width, size.Height);
                                break;
                            case 270:
                                cb.AddTemplate(page, 0, 1, -1, 0, size.Width, 0);
                                break;
                            default:
                                cb.AddTemplate(page, 0, 0);
                                break;
                        }
                    }
                }
                exitCode = 0;
            }
            catch (Exception)
            {
                exitCode = -2;
            }
            finally
            {
                if (document != null)
                    document.Close();
                if (writer != null)
                    writer.Close();
                foreach (PdfReader source in readers)
                    source.Close();
            }
            return exitCode;
        }

        /// <summary>The image under each page's content at (x, y), written to the file setFileStream opened.</summary>
        public int AddWaterMark(string fileName, string startPath, string imgFileName, int x, int y)
        {
            int iResult = 0;
            PdfReader markReader = null;
            try
            {
                // The content comes from fileName, opened anew, while the output goes to fsPdf,
                // which must already be open; the reader field is not used. GetUnderContent puts
                // the image beneath the existing content, so opaque page content covers it. The
                // image is added unscaled with its lower-left corner at (x, y).
                markReader = new PdfReader(fileName, null);
                PdfStamper markStamper = new PdfStamper(markReader, fsPdf);
                Image mark = Image.GetInstance(startPath + imgFileName);
                mark.SetAbsolutePosition(x, y);
                for (int i = 1; i <= markReader.NumberOfPages; i++)
                {
                    markStamper.GetUnderContent(i).AddImage(mark);
                }
                markStamper.Close();
            }
            catch (Exception)
            {
                iResult = 1;
            }
            finally
            {
                if (markReader != null)
                    markReader.Close();
                // fsPdf is closed and cleared even after a failure, as in the stamping methods.
                fsPdf.Close();
                fsPdf = null;
            }
            return iResult;
        }

        #endregion

        #region 格式转换

        public int ConvertPicToPdf(string sourceFilePath, string destFilePath)
        {
            return ConvertImageToPdf(sourceFilePath, destFilePath);
        }

        public int ConvertTifToPdf(string sourceFilePath, string destFilePath)
        {
            return ConvertImageToPdf(sourceFilePath, destFilePath);
        }

        /// <summary>Each page (frame) of the picture as a PDF page of the picture's size.</summary>
        private int ConvertImageToPdf(string sourceFilePath, string destFilePath)
        {
            // ConvertPicToPdf and ConvertTifToPdf both land here, and a multi-page TIFF yields one
            // page per frame. Each page's size in points equals the frame's size in pixels,
            // whatever the image's own resolution, so an 800 by 600 picture gives an 800 by 600
            // point page. Frames are re-encoded as PNG for the PDF. Any exception gives -1.
            int iResult = 0;
            PelvivelTextSharp.text.Document document = null;
            try
            {
                using (System.Drawing.Image picture = System.Drawing.Image.FromFile(sourceFilePath))
                {
                    document = new PelvivelTextSharp.text.Document(new Rectangle(picture.Width, picture.Height));
                    PdfWriter writer = PdfWriter.GetInstance(document, new FileStream(destFilePath, FileMode.Create));
                    document.Open();
                    int frames = picture.GetFrameCount(FrameDimension.Page);
                    for (int i = 0; i < frames; i++)
                    {
                        picture.SelectActiveFrame(FrameDimension.Page, i);
                        // new Bitmap(picture) copies the frame selected just above, so each page
                        // gets its own frame.
                        using (Bitmap frame = new Bitmap(picture))
                        {
                            document.SetPageSize(new Rectangle(frame.Width, frame.Height));
                            document.NewPage();
                            Image page = Image.GetInstance(frame, ImageFormat.Png);
                            // Fitting the image to the frame's own size keeps one point per pixel,
                            // and position (0, 0) makes it fill the page.
                            page.ScaleToFit(frame.Width, frame.Height);
                            page.SetAbsolutePosition(0, 0);
                            writer.DirectContent.AddImage(page);
                        }
                    }
                }
                document.Close();
            }
            catch (Exception)
            {
                iResult = -1;
            }
            return iResult;
        }

        public int ConvertWordToPdf(string sourceFilePath, string destFilePath)
        {
            try
            {
                Aspose.Words.Document doc = new Aspose.Words.Document(sourceFilePath);
                doc.Save(destFilePath, Aspose.Words.SaveFormat.Pdf);
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public int ConvertWordToPdfByPlugin(string sourceFilePath, string destFilePath)
        {
            try
            {
                // If the Word application cannot be created, the result is -1. Once it exists,
                // ConvertByWordModel quits it whether or not the conversion works.
                return ConvertByWordModel(new Microsoft.Office.Interop.Word.Application(), sourceFilePath, destFilePath);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public int ConvertWPSToPdf(string sourceFilePath, string destFilePath)
        {
            try
            {
                // The WPS object is created from its ProgID and used through Word's interop
                // interface. If it cannot be created or cast to that interface, the result is -1.
                object wps = Microsoft.VisualBasic.Interaction.CreateObject("KWps.Application");
                return ConvertByWordModel((Microsoft.Office.Interop.Word.Application)wps, sourceFilePath, destFilePath);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>Opens the document in the word processor and exports it as PDF.</summary>
        private int ConvertByWordModel(Microsoft.Office.Interop.Word.Application app, string sourceFilePath, string destFilePath)
        {
            // There is no catch here: Quit runs in finally even when opening or exporting throws.
            // The exception then reaches the caller's catch, which returns -1. On failure
            // doc.Close is skipped, but the application still ends.
            try
            {
                Microsoft.Office.Interop.Word.Document doc = app.Documents.Open(sourceFilePath);
                doc.ExportAsFixedFormat(destFilePath, Microsoft.Office.Interop.Word.WdExportFormat.wdExportFormatPDF);
                doc.Close();
                return 0;
            }
            finally
            {
                app.Quit();
            }
        }

        public int ConvertCADToPdf(string sourceFilePath, string destFilePath)
        {
            try
            {
                using (Aspose.CAD.Image drawing = Aspose.CAD.Image.Load(sourceFilePath))
                {
                    drawing.Save(destFilePath, new Aspose.CAD.ImageOptions.PdfOptions());
                }
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        #endregion

        #region 手写板

        /// <summary>Captures a signature on the pad and saves it as a PNG at PicPath.</summary>
        public int WacomSign(string PicPath)
        {
            try
            {
                // Capture is called with no signer name, reason, hash or key. Any result other
                // than DynCaptOK, such as a cancelled capture, gives 1, and any exception gives
                // -1.
                Florentis.SigCtl sigCtl = new Florentis.SigCtl();
                Florentis.DynamicCapture dc = new Florentis.DynamicCapture();
                Florentis.DynamicCaptureResult res = dc.Capture(sigCtl, "", "", null, null);
                if (res != Florentis.DynamicCaptureResult.DynCaptOK)
                {
                    return 1;
                }
                Florentis.SigObj sigObj = (Florentis.SigObj)sigCtl.Signature;
                // The signature is rendered at 300 by 150 with ink width 0.5, black ink (0x000000)
                // on white (0xffffff) and 10 units of padding on each side. It is written straight
                // to PicPath in 32-bit colour.
                sigObj.RenderBitmap(PicPath, 300, 150, "image/png", 0.5f, 0x000000, 0xffffff, 10.0f, 10.0f,
                    Florentis.RBFlags.RenderOutputFilename | Florentis.RBFlags.RenderColor32BPP | Florentis.RBFlags.RenderEncodeData);
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        #endregion
    }
}
