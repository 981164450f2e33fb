/*
 * Stamps visible signature appearances onto PDFs and produces signed or placeholder signature
 * fields, using iTextSharp-style stamping in append mode. SilenceSign signs in one call with a
 * PKCS#12 file, computing a SHA1 PKCS#7 over the reserved byte ranges itself. AddBarcode and
 * AddBarcodeImg add an image-only signature field (a generated QR code or a bitmap file) whose
 * Contents is filled with a placeholder rather than a real signature. setMutiSignStamperText works
 * on shared fields instead of parameters: it uses reader, chain and the output stream set by
 * setFileStream, leaves the stamper and appearance open, and stores the SHA1 of the document
 * ranges in shaResult for a later step to sign.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using ThoughtWorks.QRCode.Codec;
using PelvivelTextSharp.text;
using PelvivelTextSharp.text.pdf;
using Org.BouncyCastle.Crypto;
using Rectangle = PelvivelTextSharp.text.Rectangle;
using Image = PelvivelTextSharp.text.Image;

namespace WeldaLia
{
    [ComSourceInterfaces(typeof(PdfSignEvents)), ClassInterface(ClassInterfaceType.None)]
    [Guid("11E91BAC-221B-400e-93A4-27FB6B281D6F")]
    public partial class PdfSignImp : PdfSignInterface
    {

        #region Variables
        PdfReader reader = null;//in
        X509Certificate2 card;//cert
        /// <summary>
        /// Shared output stream; setFileStream replaces it, and setMutiSignStamperText writes the
        /// stamped PDF into it.
        /// </summary>
        FileStream fsPdf = null;//out

        /// <summary>
        /// Stamper and appearance created by setMutiSignStamperText and left open after it returns,
        /// so the reserved Contents can still be filled later.
        /// </summary>
        PdfStamper stp = null;
        bool bookMarkFound = false;
        PdfSignatureAppearance sap;
        Org.BouncyCastle.X509.X509CertificateParser cp;
        Org.BouncyCastle.X509.X509Certificate[] chain;
        /// <summary>
        /// SHA1 of the signature byte ranges (20 bytes), set only on success of
        /// setMutiSignStamperText.
        /// </summary>
        byte[] shaResult;
        bool mergePdfInfo = false;

        SignatureInfo signatureInfoTmp = null;


        string strSealInfo = null;

        ArrayList mergeSignInfos = new ArrayList();
        string signResult = null;
        #endregion 

        /// <summary>
        /// Closes any stream opened by an earlier call, ignoring errors from that close, then
        /// creates or truncates tempFileName for writing; it always returns 0, and a failure to
        /// open the new file propagates as an exception.
        /// </summary>
        public int setFileStream(String tempFileName)
        {
            int result = 0;
            try
            {
                if (null != fsPdf)
                {
                    fsPdf.Close();
                }
            }
            catch (Exception e)
            {

            }

            fsPdf = new FileStream(tempFileName, FileMode.Create, FileAccess.Write);
            return result;
        }

        /// <summary>
        /// Signs fileName into tempFileName with the first private-key entry of the PFX, drawing
        /// imageFilePath as a square of side width centred on (x, y); returns 0 on success and -2
        /// on any exception.
        /// </summary>
        public int SilenceSign(String fileName, String tempFileName, String pfxFilePath, String pfxpassword, String imageFilePath, int x, int y, int pageNo,int width)
        {
            int result = -1;
            PdfReader tempReader=null;
            PdfStamper tempStamper = null;
            PdfSignatureAppearance appearance = null;
            byte[] bytePassword = null;

            FileStream fsPdf = null;
            Stream pfxStream = null;

            try
            {
                pfxStream = new FileStream(pfxFilePath, FileMode.Open, FileAccess.Read);

                Org.BouncyCastle.Pkcs.Pkcs12Store pk12=new Org.BouncyCastle.Pkcs.Pkcs12Store(pfxStream,pfxpassword.ToCharArray());

                string alias = null;
                // Picks the first alias that holds a private key; the remaining aliases are not
                // examined.
                foreach (string tAlias in pk12.Aliases)
                {
                    if (pk12.IsKeyEntry(tAlias) && pk12.GetKey(tAlias).Key.IsPrivate)
                    {
                        alias = tAlias;
                        break;
                    }
                }

                Org.BouncyCastle.Crypto.AsymmetricKeyParameter pk=pk12.GetKey(alias).Key;
                Org.BouncyCastle.Pkcs.X509CertificateEntry[] chain=pk12.GetCertificateChain(alias);
                // BouncyCastle certificate entries are unwrapped into plain certificates because
                // both SetCrypto and PdfPKCS7 take that array type.
                Org.BouncyCastle.X509.X509Certificate[] chains=new Org.BouncyCastle.X509.X509Certificate[chain.Length];
                for (int i = 0; i < chain.Length; i++)
                {
                    chains[i] = chain[i].Certificate;
                }

                // bytePassword is never assigned in this method, so the source is opened without a
                // password.
                tempReader = new PdfReader(fileName, bytePassword);

                string _tempPath = System.Environment.GetEnvironmentVariable("TEMP");
                System.IO.DirectoryInfo temppath = new System.IO.DirectoryInfo(_tempPath);
                String _tempPath2 = temppath.FullName;
                fsPdf = new FileStream(tempFileName, FileMode.Create);
                // Append mode keeps the existing revision and any earlier signatures intact; '\0'
                // keeps the source PDF version, and the intermediate file goes to the TEMP
                // directory.
                tempStamper = PdfStamper.CreateSignature(tempReader, fsPdf, '\0', _tempPath2 + "\\tempstampfile.pdf", true);

                appearance = tempStamper.SignatureAppearance;
                // No private key is passed here; the signature bytes are produced below by
                // PdfPKCS7 and inserted manually at Close.
                appearance.SetCrypto(null, chains, null, PdfSignatureAppearance.SELF_SIGNED);
                appearance.SignDate = DateTime.Now;
                appearance.Reason = "SlienceSign";
                // Turns the centre point into the top-left corner of a square. Example: x=300,
                // y=400, width=100 gives x=250, y=450 and a rectangle from (250,350) to (350,450),
                // centred on (300,400).
                x -= width / 2;
                y += width / 2;
                appearance.SetVisibleSignature(new Rectangle(x, y - width, x + width, y), pageNo, null);
                appearance.Acro6Layers = true;
                appearance.Layer2Text = "";
                appearance.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                appearance.SignatureGraphic = Image.GetInstance(imageFilePath);

                PdfSignature dic = new PdfSignature(PdfName.ADOBE_PPKMS, PdfName.ADBE_PKCS7_SHA1);
                dic.Reason = appearance.Reason;
                dic.Date = new PdfDate(appearance.SignDate);
                appearance.CryptoDictionary = dic;

                // Reserves room for an 8000-byte signature: each byte is written as two hex digits
                // plus the two angle brackets, so 8000*2+2 = 16002 characters are excluded from
                // the hash.
                int csize = 8000;
                Hashtable exc = new Hashtable();
                exc[PdfName.CONTENTS] = csize * 2 + 2;
                appearance.PreClose(exc,false,0);

                PdfPKCS7 sgn = new PdfPKCS7(pk, chains, null, "SHA1", false);
                IDigest messageDigest = Org.BouncyCastle.Security.DigestUtilities.GetDigest("SHA1");
                // RangeStream yields the whole output except the reserved Contents hole, so this
                // digest covers exactly the bytes the signature protects.
                Stream data = appearance.RangeStream;

                byte[] buf = new byte[8192];
                int n;
                while ((n = data.Read(buf, 0, buf.Length)) > 0)
                {
                    messageDigest.BlockUpdate(buf, 0, n);
                }

                byte[] hash = new byte[messageDigest.GetDigestSize()];
                messageDigest.DoFinal(hash, 0);
                DateTime cal = appearance.SignDate;
                // The signed attributes embed the document hash and the signing time; feeding them
                // to Update makes the PKCS#7 signature cover these attributes rather than the raw
                // hash.
                byte[] ss = sgn.GetAuthenticatedAttributeBytes(hash, cal, null);
                sgn.Update(ss, 0, ss.Length);


                // The encoding is copied into a zero-filled buffer of exactly the reserved size so
                // its hex form fills the 16002-character hole; an encoding longer than 8000 bytes
                // makes Array.Copy throw, which the catch turns into -2.
                byte[] paddedSig = new byte[csize];
                byte[] encodedSig = sgn.GetEncodedPKCS7(hash,cal);
                System.Array.Copy(encodedSig, 0, paddedSig, 0, encodedSig.Length);
                PdfDictionary dic2 = new PdfDictionary();
                dic2.Put(PdfName.CONTENTS, new PdfString(paddedSig).SetHexWriting(true));
                appearance.Close(dic2);
                result = 0;
            }
            catch (Exception e)
            {
                result = -2;
            }
            finally
            {
                // A second Close with a short placeholder Contents is attempted whatever happened
                // above; any exception it raises, including when appearance was never created, is
                // discarded.
                try
                {
                    PdfDictionary dic = new PdfDictionary();
                    dic.Put(PdfName.CONTENTS, new PdfString("123456").SetHexWriting(true));
                    appearance.Close(dic);
                }
                catch (Exception)
                {

                }
                if (null != pfxStream)
                {
                    pfxStream.Close();
                }
                if (null != fsPdf)
                {
                    fsPdf.Close();
                }
                if (null != tempReader)
                {
                    tempReader.Close();
                }
            }

            return result;
        }

        //打印QR图片（为PDF添加QRCode）
        public int AddBarcodeImg(String fileName, String tempFileName, String password, String imgPath, int x, int y, int pageNo, int xrefId)
        {
            // Returns 0 on success, -2 when the document is encrypted and not opened with full
            // permissions, and -4 on any exception.
            int result = -1;
            PdfReader tempReader = null;
            PdfStamper tempStamper = null;
            PdfSignatureAppearance appearance = null;
            byte[] bytePassword = null;

            // The password is converted with the system default ANSI code page before being handed
            // to the reader.
            if (null != password && "" != password)
            {
                bytePassword = System.Text.Encoding.Default.GetBytes(password);
            }

            FileStream fsPdf = null;
            try
            {
                tempReader = new PdfReader(fileName, bytePassword);
                AcroFields fields = tempReader.AcroFields;
                ArrayList signaturesNames = fields.GetSignatureNames();

                // This early return still runs the finally block, where appearance is null and the
                // Close attempt fails inside its empty catch.
                if (tempReader.IsEncrypted() && !tempReader.IsOpenedWithFullPermissions)
                {
                    result = -2;
                    return result;
                }

                ArrayList fieldList = tempReader.AcroForm.Fields;

                string fileNameStr = null;

                // Finds the form field whose object number equals xrefId. A name containing "_QF_"
                // is cut to the text before its first underscore, so "Sig1_QF_2" becomes "Sig1",
                // and the result is kept only if it is an existing signature name. With no match
                // fileNameStr stays null, and the names built below start with "_QRCode_".
                for (int i = 0; i < fieldList.Count; i++)
                {
                    PRAcroForm.FieldInformation fInfo = (PRAcroForm.FieldInformation)fieldList[i];
                    int reference = fInfo.Ref.Number;
                    string filenamestr = fInfo.Name;

                    if (reference == xrefId)
                    {
                        if (filenamestr.Contains("_QF_"))
                        {
                            filenamestr = filenamestr.Split('_')[0];
                        }
                        if (signaturesNames.Contains(filenamestr))
                        {
                            fileNameStr = filenamestr;
                        }
                    }
                }

                string _tempPath = System.Environment.GetEnvironmentVariable("TEMP");
                System.IO.DirectoryInfo temppath = new System.IO.DirectoryInfo(_tempPath);
                String _tempPath2 = temppath.FullName;
                fsPdf = new FileStream(tempFileName, FileMode.Create);
                tempStamper = PdfStamper.CreateSignature(tempReader, fsPdf, '\0', _tempPath2 + "\\tempstampfile.pdf", true);
                appearance = tempStamper.SignatureAppearance;

                Bitmap bmpimg = new Bitmap(imgPath);
                // Only the bitmap width is used, so the field is a square of that side centred on
                // (x, y), whatever the image height.
                x -= bmpimg.Width / 2;
                y += bmpimg.Width / 2;
                Rectangle rect = new Rectangle(x, y - bmpimg.Width, x + bmpimg.Width, y);
                String sigName = fileNameStr + "_QRCode_";

                // Yields "Sig1_QRCode_", then "Sig1_QRCode_1", "Sig1_QRCode_2" and so on until the
                // name is not among the signature names read before stamping.
                int next = 1;
                while (signaturesNames.Contains(sigName))
                {
                    sigName = fileNameStr + "_QRCode_" + next;
                    next++;
                }

                // 设定文本框和文字内容
                appearance.SetVisibleSignature(rect, pageNo, sigName);
                appearance.Acro6Layers = true;
                appearance.Layer2Text = "";
                appearance.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                appearance.SignatureGraphic = Image.GetInstance(bmpimg, ImageFormat.Jpeg);
                bmpimg.Dispose();

                PdfSignature dic = new PdfSignature(PdfName.ADOBE_PPKMS, PdfName.ADBE_PKCS7_SHA1);
                appearance.CryptoDictionary = dic;

                // Reserves only 202 characters because this field never receives a real signature;
                // the finally block closes it with the short placeholder Contents.
                int csize = 100;
                Hashtable exc = new Hashtable();
                exc[PdfName.CONTENTS] = csize * 2 + 2;
                appearance.PreClose(exc, false, 0);

                result = 0;
            }
            catch (Exception e)
            {
                result = -4;
            }
            finally
            {
                #region
                try
                {
                    PdfDictionary dic = new PdfDictionary();
                    dic.Put(PdfName.CONTENTS, new PdfString("123456").SetHexWriting(true));
                    appearance.Close(dic);
                }
                catch (Exception)
                {
                }
                #endregion

                if (null != tempReader)
                {
                    tempReader.Close();
                }
            }

            return result;
        }
    
        /// <summary>
        /// Encodes msg as a QR code and stamps it as an image-only signature field centred on (x,
        /// y); returns 0 on success, -2 for an encrypted document without full permissions, -3 for
        /// a null or empty msg, and -4 on any exception.
        /// </summary>
        public int AddBarcode(String fileName, String tempFileName, String password, String msg, int x, int y, int pageNo)
        {
            int result = -1;
            PdfReader tempReader = null;
            PdfStamper tempStamper = null;
            PdfSignatureAppearance appearance = null;
            byte[] bytePassword = null;

            if (null != password && "" != password)
            {
                bytePassword = System.Text.Encoding.Default.GetBytes(password);
            }

            FileStream fsPdf = null;
            try
            {
                tempReader = new PdfReader(fileName, bytePassword);
                AcroFields fields = tempReader.AcroFields;
                ArrayList signaturesNames = fields.GetSignatureNames();

                if (tempReader.IsEncrypted() && !tempReader.IsOpenedWithFullPermissions)
                {
                    result = -2;
                    return result;
                }

                string _tempPath = System.Environment.GetEnvironmentVariable("TEMP");
                System.IO.DirectoryInfo temppath = new System.IO.DirectoryInfo(_tempPath);
                String _tempPath2 = temppath.FullName;
                fsPdf = new FileStream(tempFileName, FileMode.Create);
                tempStamper = PdfStamper.CreateSignature(tempReader, fsPdf, '\0', _tempPath2 + "\\tempstampfile.pdf", true);
                appearance = tempStamper.SignatureAppearance;

                if (null != msg && !"".Equals(msg))
                {
                    // 二维码生成类
                    QRCodeEncoder _encoder = new QRCodeEncoder();
                    //二维码的编码模式
                    _encoder.QRCodeEncodeMode = ThoughtWorks.QRCode.Codec.QRCodeEncoder.ENCODE_MODE.BYTE;
                    // Each QR module is drawn 3 pixels wide, so the bitmap width, and therefore
                    // the field size in PDF units, grows with the length of msg.
                    _encoder.QRCodeScale = 3;
                    //二维码的版本号
                    _encoder.QRCodeVersion = 0;
                    //二维码的纠错等级
                    _encoder.QRCodeErrorCorrect = ThoughtWorks.QRCode.Codec.QRCodeEncoder.ERROR_CORRECTION.M;
                    //执行生成，返回Bitmap对象
                    Bitmap _image = _encoder.Encode(msg);

                    // Same centre-to-corner conversion as in SilenceSign, using the square side of
                    // the QR bitmap.
                    x -= _image.Width / 2;
                    y += _image.Width / 2;
                    Rectangle rect = new Rectangle(x, y - _image.Width, x + _image.Width, y);
                    // The base name comes from the appearance's field name as it stands before
                    // SetVisibleSignature assigns the new one; numbered suffixes are appended
                    // until the name is not an existing signature name.
                    string sigName = appearance.FieldName + "_QRCode";

                    int next = 1;
                    while (signaturesNames.Contains(sigName))
                    {
                        sigName = appearance.FieldName + "_QRCode" + next;
                        next++;
                    }

                    // 设定文本框和文字内容
                    appearance.SetVisibleSignature(rect, pageNo, sigName);
                    appearance.Acro6Layers = true;
                    appearance.Layer2Text = "";
                    appearance.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                    appearance.SignatureGraphic = Image.GetInstance(_image, ImageFormat.Jpeg);

                    PdfSignature dic = new PdfSignature(PdfName.ADOBE_PPKMS, PdfName.ADBE_PKCS7_SHA1);
                    appearance.CryptoDictionary = dic;

                    int csize = 100;
                    Hashtable exc = new Hashtable();
                    exc[PdfName.CONTENTS] = csize * 2 + 2;
                    appearance.PreClose(exc,false, 0);

                    result = 0;
                }
                else
                {
                    result = -3;
                }
            }
            catch (Exception e)
            {
                result = -4;
            }
            finally
            {
                #region
                try
                {
                    PdfDictionary dic = new PdfDictionary();
                    dic.Put(PdfName.CONTENTS, new PdfString("123456").SetHexWriting(true));
                    appearance.Close(dic);
                }
                catch (Exception)
                {
                }
                #endregion

                if (null != tempReader)
                {
                    tempReader.Close();
                }
            }

            return result;
        }

        #region 多签带文字水印

        /// <summary>
        /// Builds one signature appearance that is shown at several positions, reserves space for
        /// an 8000-byte signature and stores the document hash in shaResult. coordinate is
        /// "x,y,page" entries separated by ';', where x,y is the top-left corner. Returns 0 on
        /// success and 1 on failure.
        /// </summary>
        public int setMutiSignStamperText(String startPath, String imgFileName, int width, String signId, String textContent, int red, int green, int blue, String coordinate)
        {
            int result = 0;
            try
            {
                String _tempPath = System.Environment.GetEnvironmentVariable("TEMP");
                DateTime dTime = DateTime.Now;
                String currentTime = dTime.ToString("yyyyMMddHHmmss");
                // Adding a second-resolution timestamp gives each call its own intermediate file
                // name instead of the fixed name used by the other methods.
                String _tempPath2 = _tempPath + "\\tempstampfile" + currentTime + ".pdf";

                stp = PdfStamper.CreateSignature(reader, fsPdf, '\0', _tempPath2, true);
                sap = stp.SignatureAppearance;

                // 设定签章位置
                String[] arr = null;
                String[] tmpArr = null;
                int coordinateX = 0;
                int coordinateY = 0;
                int signPage = 0;
                Rectangle rect = null;
                // The first entry places the main signature field. Example: "100,700,1;100,700,3"
                // with width 120 puts it at (100,580)-(220,700) on page 1, and the loop further
                // down adds one extra widget on page 3.
                arr = coordinate.Split(';');
                tmpArr = arr[0].Split(',');
                coordinateX = int.Parse(tmpArr[0]);
                coordinateY = int.Parse(tmpArr[1]);
                signPage = int.Parse(tmpArr[2]);
                Rectangle rectangle = new Rectangle(coordinateX, coordinateY - width, coordinateX + width, coordinateY);
                sap.SetVisibleSignature(rectangle, signPage, sap.FieldName);
                //设置签名时间
                sap.SignDate = DateTime.Now;

                string headImgPath = startPath + imgFileName;
                System.Drawing.Image image = System.Drawing.Image.FromFile(headImgPath, true);

                // 获得真实的手写签名图片
                Bitmap bmp = new Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp);

                g.Clear(System.Drawing.Color.White);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
                g.DrawImage(image, new System.Drawing.Rectangle(0, 0, image.Width, image.Height), new System.Drawing.Rectangle(0, 0, image.Width, image.Height), GraphicsUnit.Pixel);

                if (textContent != "")
                {
                    // Tries sizes from largest to smallest and keeps the first font whose measured
                    // width, truncated to an integer, is below the image width; if none fits, the
                    // loop ends with size 4 anyway.
                    int[] sizes = { 90, 80, 70, 60, 50, 48, 46, 44, 42, 40, 38, 36, 34, 32, 30, 28, 26, 24, 22, 20, 18, 16, 14, 12, 10, 8, 6, 4 };
                    System.Drawing.Font font = null;
                    SizeF size = new SizeF();

                    for (int i = 0; i < sizes.Length; i++)
                    {
                        if (font != null)
                            font.Dispose();
                        font = new System.Drawing.Font("Arial Black", sizes[i], FontStyle.Bold);
                        size = g.MeasureString(textContent, font);
                        if ((ushort)size.Width < (ushort)image.Width)
                        {
                            break;
                        }
                    }
                    // An alpha of 30 out of 255 makes the text a faint watermark, drawn centred
                    // both horizontally and vertically.
                    Brush bsh = new SolidBrush(System.Drawing.Color.FromArgb(30, red, green, blue));
                    g.DrawString(textContent, font, bsh, (image.Width - size.Width) / 2, image.Height / 2 - (size.Height / 2), StringFormat.GenericDefault);
                    font.Dispose();
                    bsh.Dispose();
                }
                g.Dispose();
                image.Dispose();

                // White, including the background added above, becomes transparent in the PNG, so
                // only the strokes and the text cover the page.
                bmp.MakeTransparent(System.Drawing.Color.White);
                Image img = Image.GetInstance(bmp, ImageFormat.Png);
                bmp.Dispose();

                // 设定签名
                sap.SetCrypto(null, chain, null, null);
                sap.Reason = signId;
                sap.Acro6Layers = true;
                sap.Layer2Text = "";
                sap.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                sap.SignatureGraphic = img;

                PdfWriter writer = stp.Writer;
                PdfIndirectReference sigRef = writer.PdfIndirectReference;
                // Each further coordinate entry gets its own printable, locked signature widget
                // named after the main field plus "_QF_" and its index. Every one of them points
                // its V at the same indirect reference taken from the writer and reuses the main
                // appearance, so all positions show the same image.
                for (int i = 1; i < arr.Length; i++)
                {
                    tmpArr = arr[i].Split(',');
                    coordinateX = int.Parse(tmpArr[0]);
                    coordinateY = int.Parse(tmpArr[1]);
                    signPage = int.Parse(tmpArr[2]);

                    PdfFormField sg1 = PdfFormField.CreateSignature(writer);
                    sg1.Flags = PdfAnnotation.FLAGS_PRINT | PdfAnnotation.FLAGS_LOCKED;
                    sg1.FieldName = sap.FieldName + "_QF_" + i;
                    sg1.Put(PdfName.V, sigRef);
                    sg1.Page = signPage;
                    rect = new Rectangle(coordinateX, coordinateY - width, coordinateX + width, coordinateY);
                    sg1.SetWidget(rect, null);
                    sg1.SetAppearance(PdfAnnotation.APPEARANCE_NORMAL, sap.GetAppearance());
                    stp.AddAnnotation(sg1, signPage);
                }

                // 添加和签名相关的信息
                PdfSignature dic = new PdfSignature(PdfName.ADOBE_PPKMS, PdfName.ADBE_PKCS7_SHA1);
                dic.Date = new PdfDate(sap.SignDate);
                // The signer name is the CN of the first certificate in chain, so chain must hold
                // at least one certificate.
                dic.Name = PdfPKCS7.GetSubjectFields(chain[0]).GetField("CN");
                if (sap.Reason != null)
                    dic.Reason = sap.Reason;
                if (sap.Location != null)
                    dic.Location = sap.Location;
                sap.CryptoDictionary = dic;

                // 设定签名长度
                int csize = 8000;
                Hashtable exc = new Hashtable();
                exc[PdfName.CONTENTS] = csize * 2 + 2;
                sap.PreClose(exc, false, 0);

                // 获得签名的HASH值
                SHA1 sha = new SHA1CryptoServiceProvider();
                Stream data = sap.RangeStream;
                int pbytes = 0;
                int tbytes = 10240000;
                byte[] pMeg = new byte[tbytes];
                // 分块更新hash
                while ((pbytes = data.Read(pMeg, 0, tbytes)) > 0)
                {
                    sha.TransformBlock(pMeg, 0, pbytes, pMeg, 0);
                }
                sha.TransformFinalBlock(pMeg, 0, 0);

                shaResult = sha.Hash;
                GC.Collect();
            }
            catch (Exception e)
            {
                // Failure closes the shared reader and output stream, so both must be set up again
                // before another attempt.
                reader.Close();
                fsPdf.Close();
                GC.Collect();
                result = 1;
            }

            return result;
        }
        #endregion
    }
}
