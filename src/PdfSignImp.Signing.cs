/*
 * Adds a visible seal to a PDF through PelvivelTextSharp and fills its signature with a PKCS#7
 * blob built from the Windows certificate store, with an optional RFC 3161 time stamp. The methods
 * share instance state and must be called in order: setReader opens `reader`, setSignCard sets
 * `card`, `chain` and a fresh `signatureInfoTmp`, and one of the setPdfStamperWith methods draws
 * the seal, reserves the signature gap and leaves its SHA-1 in `shaResult`. SignPdf then signs
 * that hash, writes it into the gap, closes `reader` and `fsPdf`, and adds the seal record to
 * `mergeSignInfos`. VerifyPdfSignature and DeleteOutLine work on their own readers and do not
 * touch this state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Cms;
using PelvivelTextSharp.text.pdf;
using PelvivelTextSharp.text;
using Org.BouncyCastle.Pkix;
using System.Collections;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Utilities;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Drawing;
using System.Drawing.Imaging;


namespace WeldaLia
{
    public partial class PdfSignImp : PdfSignInterface
    {
        /// <summary>
        /// 带透明度的印章签章
        /// </summary>
        /// <param name="startPath">印章图片临时文件地址</param>
        /// <param name="imgFileName">印章图片文件名</param>
        /// <param name="pageNo">签章页码</param>
        /// <param name="x">印章坐标X</param>
        /// <param name="y">印章坐标Y</param>
        /// <param name="width">印章宽度</param>
        /// <param name="signId">印章Id</param>
        /// <param name="textContent">文本内容</param>
        /// <param name="red">透明度 - Red</param>
        /// <param name="green">透明度 - Green</param>
        /// <param name="blue">透明度 - Blue</param>
        /// <param name="isOverImage">印章图片是否覆盖文本，0表示不覆盖，1表示覆盖</param>
        /// <param name="rotation">印章图片转向， 0表示不用转， 90表示顺时针旋转90度，以此类推</param>
        /// <param name="sealType">印章类型 0：普通印章 1：骑缝章 2：KSSL印章 3: 薄膜型印章, 4: 分区域可编辑印章 5: 文本印章</param>
        /// <returns>返回操作结果，0表示没有错误，1表示异常操作，3表示PDF文档损坏</returns>
        public int setPdfStamperWithText(string startPath, string imgFileName, int pageNo, int x, int y, int width, string signId, string textContent, int red, int green, int blue, int isOverImage, int rotation, int sealType)
        {

            int iResult = 0;
            String TempPath = System.Environment.GetEnvironmentVariable("TEMP"); //Путь к папке с временными файлами
            
            DateTime dt = DateTime.Now;
            String fileSuffix = dt.ToString ("yyyyMMddHHmmss"); //Добавление к имени файла, PDF документа, созданного модулем, даты и времени 
            // The timestamp suffix is precise only to the second, so two calls in the same second
            // build the same output path.
            String stampFile = TempPath + "\\tempstampfile" + fileSuffix + ".pdf"; //полный путь к новому файлу
            System.Drawing.Image bitmapImg = null;
            try
            {
            
                // Opens the stamper in append mode on the shared reader and output stream, so
                // earlier signatures stay in their original bytes. If the document needs repair,
                // the message this raises is the one the catch block maps to code 3.
                stp = PdfStamper.CreateSignature(reader, fsPdf, '\0', stampFile, true);//создание нового файла модулем PelvivelTextSharp
            
                sap = stp.SignatureAppearance;

                // PDF coordinates grow upward, so (x, y) is the top-left corner of a square with
                // side `width`. For example, x=100, y=500, width=120 gives llx=100, lly=380,
                // urx=220, ury=500.
                PelvivelTextSharp.text.Rectangle signRect = new PelvivelTextSharp.text.Rectangle(x, y - width, x + width, y);
                sap.SetVisibleSignature(signRect, pageNo, sap.FieldName);
                sap.SignDate = DateTime.Now;

                // Position, page, field name and date are copied into the pending record that
                // SignPdf appends to `mergeSignInfos`.
                signatureInfoTmp.x = x;
                signatureInfoTmp.y = y;
                signatureInfoTmp.width = width;
                signatureInfoTmp.pageNo = pageNo;
                signatureInfoTmp.fieldName = sap.FieldName;
                signatureInfoTmp.dateTime = sap.SignDate.ToString();
                signatureInfoTmp.signId = signId;
                // Every seal in one merge session reuses the range recorded by the first entry, so
                // each header hash covers the same span.
                if (mergeSignInfos.Count > 0)
                {
                    signatureInfoTmp.mergeRange = ((SignatureInfo)mergeSignInfos[0]).mergeRange;
                }
                else
                {
                    // With no earlier record, the range is the source length minus nine. For
                    // example, a 20000-byte file gives 19991.
                    signatureInfoTmp.mergeRange = reader.FileLength - 9;
                }

	            //获得图片信息，生成iText用的图片bitmap Image数据
                bitmapImg = System.Drawing.Image.FromFile(startPath + imgFileName, true);

                // opacityImg receives the loaded seal image, the text and the three colour values,
                // and returns the bitmap that becomes the visible appearance.
                System.Drawing.Bitmap bitmapImgText=opacityImg(bitmapImg, textContent, red, green, blue);

                MemoryStream msText = new MemoryStream();
                // A requested 90 is applied as a 270° clockwise turn, and a requested 270 as a 90°
                // clockwise turn; 180 is the same either way. Any other value, 0 included, leaves
                // the bitmap as it is.
                if (rotation == 90)
                {
                    bitmapImgText.RotateFlip(RotateFlipType.Rotate270FlipNone);
                }
                else if (rotation == 180)
                {
                    bitmapImgText.RotateFlip(RotateFlipType.Rotate180FlipNone);
                }
                else if (rotation == 270)
                {
                    bitmapImgText.RotateFlip(RotateFlipType.Rotate90FlipNone);
                }

                // The PNG bytes are captured before the bitmap is disposed, because both the iText
                // image below and the Base64 copy in the record are taken from it.
                bitmapImgText.Save(msText, ImageFormat.Png);
                byte[] textMsBuf = msText.ToArray();
                PelvivelTextSharp.text.Image textImg = PelvivelTextSharp.text.Image.GetInstance(bitmapImgText, ImageFormat.Png);
                bitmapImgText.Dispose();
                // The record keeps the final rotated PNG as Base64, not the original file.
                signatureInfoTmp.imageContent = Convert.ToBase64String(textMsBuf);

                // Only the certificate chain is passed and no private key, so the library just
                // reserves space. The actual signing happens later in SignMsg or from externally
                // supplied data in SignPdf.
                sap.SetCrypto(null, chain, null, null);
                // The seal Id goes into the signature's Reason entry, and is copied into the
                // dictionary below whenever it is not null.
                sap.Reason =signId; //сохранение в документе id печати

                // A non-null `strSealInfo` takes priority over the seal type. Otherwise the type
                // number is written as text; sealType 1, for example, yields Contact "1".
                if (strSealInfo != null)
                {
                    sap.Contact = strSealInfo;
                }
                else
                {
                    sap.Contact = sealType.ToString();
                }

                // Layer 2 is set to an empty string so that, with GraphicAndDescription rendering,
                // the seal image appears without the default signer text.
                sap.Acro6Layers = true;
                sap.Layer2Text = "";
                sap.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                sap.SignatureGraphic = textImg;

                // The dictionary names the PPKMS filter with the adbe.pkcs7.sha1 sub-filter, which
                // matches the SHA-1 digest computed below and the PKCS#7 blob that SignPdf writes.
                PdfSignature dic = new PdfSignature(PdfName.ADOBE_PPKMS, PdfName.ADBE_PKCS7_SHA1);

                dic.Date = new PdfDate(sap.SignDate);
                // The signer name is the CN of the first and only certificate in `chain`, as set
                // by setSignCard.
                dic.Name = PdfPKCS7.GetSubjectFields(chain[0]).GetField("CN");
                if (sap.Reason != null)
                {
                    dic.Reason = sap.Reason;
                }
                if (sap.Location != null)
                {
                    dic.Location = sap.Location;
                }
                if (sap.Contact != null)
                {
                    dic.Contact = sap.Contact;
                }
                sap.CryptoDictionary = dic;

                // 8000 bytes is the largest signature SignPdf can place. A larger PKCS#7 blob, for
                // example one carrying a big time-stamp token, makes its Array.Copy throw.
                int contentEstimated = 8000;

                //为签名预留空间
                Hashtable exc = new Hashtable();
                // Contents is written as a hex string, two characters per byte plus the two angle
                // brackets, so 8000 bytes reserve 8000*2+2 = 16002 characters.
                exc[PdfName.CONTENTS] = contentEstimated * 2 + 2;
                // After PreClose the file layout is fixed, and RangeStream yields every byte
                // except the reserved Contents gap.
                sap.PreClose(exc, false, 0);

                //创建信息摘要，通过摘要信息验证所有符建章
                HashAlgorithm sha = new SHA1CryptoServiceProvider();
                // This is the digest that SignPdf signs. Any change to the appearance or
                // dictionary after PreClose would invalidate it.
                Stream s = sap.RangeStream;
                int read = 0;
                int BuffSize = 10240000;
                byte[] buff = new byte[BuffSize];
                // The stream is hashed in chunks so large PDFs need no single buffer of their full
                // size; each Read may return fewer bytes than asked.
                while ((read = s.Read(buff, 0, BuffSize)) > 0)
                {
                    sha.TransformBlock(buff, 0, read, buff, 0);
                }
                // A zero-length final block only finalises the hash, because every byte has
                // already gone through TransformBlock.
                sha.TransformFinalBlock(buff, 0, 0);
                GC.Collect();
                // `shaResult` is shared with SignPdf, which signs it when no external signature
                // data is given.
                shaResult = sha.Hash;

                // 生成文件头摘要
                HashAlgorithm shaMerge = new SHA1CryptoServiceProvider();
                // The merge range must be set on the appearance before MergeRangeStream is read,
                // because that stream is built from it.
                sap.mergeRangeInfo = signatureInfoTmp.mergeRange;
                Stream sMerge = sap.MergeRangeStream;
                read = 0;
                byte[] buffMerge = new byte[BuffSize];
                while ((read = sMerge.Read(buffMerge, 0, BuffSize)) > 0)
                {
                    shaMerge.TransformBlock(buffMerge, 0, read, buffMerge, 0);
                }
                shaMerge.TransformFinalBlock(buffMerge, 0, 0);
                GC.Collect();
                byte[] mergeSha = shaMerge.Hash;
                // The Base64 SHA-1 of the merge-range stream is stored with the record, separate
                // from the full-document digest in `shaResult`.
                signatureInfoTmp.hashContent = Convert.ToBase64String(mergeSha);
                // The record is marked unsigned here; SignPdf appends it to `mergeSignInfos`
                // without changing this flag.
                signatureInfoTmp.isSigned = false;

                // 生成过印章，则设置需要合并旧的印章
                mergePdfInfo = true;

                // The source image is disposed only on this success path; the catch block disposes
                // it when an exception comes first.
                bitmapImg.Dispose();
            }
            catch (Exception ex)
            {

                // Logging is best effort. A failure to open or write the log file is swallowed so
                // that the return code is still set.
                try
                {
                    FileStream file = new FileStream("C://pelvivelTgLog.txt", FileMode.Append);
                    byte[] messageBytes = new UTF8Encoding().GetBytes(ex.Message);

                    file.Write(messageBytes, 0, messageBytes.Length);
                    file.Flush();
                    file.Close();
                }
                catch (System.Exception)
                {
                }
                // `bitmapImg` is still null if the failure happened before the image was loaded,
                // so the check avoids a second exception inside the handler.
                if (bitmapImg != null)
                    bitmapImg.Dispose();
                // Closing the shared reader and output stream on failure means setReader and a new
                // output stream are needed before another attempt.
                reader.Close();
                fsPdf.Close();
                GC.Collect();
                //文档只读状态itextsharp的bug
                if (ex.Message.Equals("Append mode requires a document without errors even if recovery was possible."))
                {
                    // Code 3 is returned only when the library message matches this exact text;
                    // every other failure yields 1.
                    iResult = 3;
                }
                else
                {
                    iResult = 1;
                }
            }
            
            return iResult;
        }

        /// <summary>
        /// 使用印章图片签章
        /// </summary>
        /// <param name="startPath">印章图片临时文件地址</param>
        /// <param name="imgFileName">印章图片文件名</param>
        /// <param name="pageNo">签章页码</param>
        /// <param name="x">印章坐标X</param>
        /// <param name="y">印章坐标Y</param>
        /// <param name="width">印章宽度</param>
        /// <param name="signId">印章Id</param>
        /// <param name="imgSource">印章图片数据</param>
        /// <param name="isOverImage">印章图片是否覆盖文本，0表示不覆盖，1表示覆盖</param>
        /// <param name="rotation">印章图片转向， 0表示不用转， 90表示顺时针旋转90度，以此类推</param>
        /// <param name="sealType">印章类型</param>
        /// <returns>返回操作结果，0表示没有错误，1表示异常操作，3表示PDF文档损坏</returns>
        public int setPdfStamperWithImg(string startPath, string imgFileName, int pageNo, int x, int y, int width, string signId, string imgSource, int isOverImage, int rotation, int sealType)
        {
            // Same flow as setPdfStamperWithText, except the appearance comes from the seal image
            // combined with `imgSource`, and the temporary file path is fixed rather than
            // time-stamped.
            int iResult = 0;
            // The temporary file is always the same name under `startPath`, so every call reuses
            // one path.
            String stampFile = startPath + "tempstampfile.pdf";
            try
            {
                // Append-mode stamper on the shared reader and output stream; the catch below maps
                // the library's repair message to code 3.
                stp = PdfStamper.CreateSignature(reader, fsPdf, '\0', stampFile, true);

                sap = stp.SignatureAppearance;

                PelvivelTextSharp.text.Rectangle signRect = new PelvivelTextSharp.text.Rectangle(x, y - width, x + width, y);
                sap.SetVisibleSignature(signRect, pageNo, sap.FieldName);
                sap.SignDate = DateTime.Now;

                signatureInfoTmp.x = x;
                signatureInfoTmp.y = y;
                signatureInfoTmp.width = width;
                signatureInfoTmp.pageNo = pageNo;
                signatureInfoTmp.fieldName = sap.FieldName;
                signatureInfoTmp.dateTime = sap.SignDate.ToString();
                signatureInfoTmp.signId = signId;
                // Reuses the first recorded merge range, so all seals in one session hash the same
                // header span; otherwise file length minus nine is used.
                if (mergeSignInfos.Count > 0)
                {
                    signatureInfoTmp.mergeRange = ((SignatureInfo)mergeSignInfos[0]).mergeRange;
                }
                else
                {
                    signatureInfoTmp.mergeRange = reader.FileLength - 9;
                }

                //获得图片信息，生成iText用的图片bitmap Image数据
                System.Drawing.Image bitmapImg = System.Drawing.Image.FromFile(startPath + imgFileName, true);

                // This opacityImg overload receives the loaded image and `imgSource` and returns
                // the bitmap used as the appearance.
                System.Drawing.Bitmap bitmapImgSeal = opacityImg(bitmapImg, imgSource);

                MemoryStream msSeal = new MemoryStream();
                // As in the text variant, 90 becomes a 270° clockwise turn and 270 becomes a 90°
                // clockwise turn; other values leave the image unrotated.
                if (rotation == 90)
                {
                    bitmapImgSeal.RotateFlip(RotateFlipType.Rotate270FlipNone);
                }
                else if (rotation == 180)
                {
                    bitmapImgSeal.RotateFlip(RotateFlipType.Rotate180FlipNone);
                }
                else if (rotation == 270)
                {
                    bitmapImgSeal.RotateFlip(RotateFlipType.Rotate90FlipNone);
                }

                bitmapImgSeal.Save(msSeal, ImageFormat.Png);
                byte[] sealMsBuf = msSeal.ToArray();
                // The iText image is built before the bitmap is disposed on the next line, and the
                // PNG bytes were already copied for the record.
                PelvivelTextSharp.text.Image sealImg = PelvivelTextSharp.text.Image.GetInstance(bitmapImgSeal, ImageFormat.Png);
                bitmapImgSeal.Dispose();
                signatureInfoTmp.imageContent = Convert.ToBase64String(sealMsBuf);

                sap.SetCrypto(null, chain, null, null);
                sap.Reason = signId;

                if (strSealInfo != null)
                {
                    sap.Contact = strSealInfo;
                }
                else
                {
                    sap.Contact = sealType.ToString();
                }

                sap.Acro6Layers = true;
                sap.Layer2Text = "";
                sap.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                sap.SignatureGraphic = sealImg;

                PdfSignature dic = new PdfSignature(PdfName.ADOBE_PPKMS, PdfName.ADBE_PKCS7_SHA1);

                dic.Date = new PdfDate(sap.SignDate);
                dic.Name = PdfPKCS7.GetSubjectFields(chain[0]).GetField("CN");
                if (sap.Reason != null)
                {
                    dic.Reason = sap.Reason;
                }
                if (sap.Location != null)
                {
                    dic.Location = sap.Location;
                }
                if (sap.Contact != null)
                {
                    dic.Contact = sap.Contact;
                }
                sap.CryptoDictionary = dic;

                int contentEstimated = 8000;

                //为签名预留空间
                Hashtable exc = new Hashtable();
                exc[PdfName.CONTENTS] = contentEstimated * 2 + 2;
                // Reserves 16002 hex characters for Contents and fixes the byte layout that
                // RangeStream and MergeRangeStream read.
                sap.PreClose(exc, false, 0);

                //创建信息摘要
                HashAlgorithm sha = new SHA1CryptoServiceProvider();
                Stream s = sap.RangeStream;
                int read = 0;
                // The buffer here is one tenth the size used by the text variant; the digest is
                // the same, only the number of Read calls differs.
                int BuffSize = 1024000;
                byte[] buff = new byte[BuffSize];
                while ((read = s.Read(buff, 0, BuffSize)) > 0)
                {
                    sha.TransformBlock(buff, 0, read, buff, 0);
                }
                sha.TransformFinalBlock(buff, 0, 0);
                GC.Collect();
                shaResult = sha.Hash;

                // 生成文件头摘要
                HashAlgorithm shaMerge = new SHA1CryptoServiceProvider();
                // The merge range must be on the appearance before MergeRangeStream is read; its
                // SHA-1 goes into `hashContent`.
                sap.mergeRangeInfo = signatureInfoTmp.mergeRange;
                Stream sMerge = sap.MergeRangeStream;
                read = 0;
                byte[] buffMerge = new byte[BuffSize];
                while ((read = sMerge.Read(buffMerge, 0, BuffSize)) > 0)
                {
                    shaMerge.TransformBlock(buffMerge, 0, read, buffMerge, 0);
                }
                shaMerge.TransformFinalBlock(buffMerge, 0, 0);
                GC.Collect();
                byte[] mergeSha = shaMerge.Hash;
                signatureInfoTmp.hashContent = Convert.ToBase64String(mergeSha);
                signatureInfoTmp.isSigned = false;

                // 生成过印章，则设置需要合并旧的印章
                mergePdfInfo = true;
            }
            catch (Exception ex)
            {
                // No log is written on this path; the shared reader and output stream are closed,
                // so setReader must run again before retrying.
                reader.Close();
                fsPdf.Close();
                GC.Collect();
                // The same exact-message check as the text variant: a match returns 3, anything
                // else returns 1.
                if (ex.Message.Equals("Append mode requires a document without errors even if recovery was possible."))
                {
                    iResult = 3;
                }
                else
                {
                    iResult = 1;
                }
            }

            return iResult;
        }

        // 使用文档的解密密钥进行解密
        #region
        public int setReader(string fileName, string password)
        {
            // Return codes: 0 means opened, 1 means the open threw, 2 means encrypted without full
            // permissions, in which case the reader is closed.
            int iResult = 0;
            byte[] strPassword = null;
            // A null or empty password leaves the byte array null, so the reader is opened with no
            // password.
            if (!(password == null || password == "")) 
            {
                 strPassword = System.Text.Encoding.Default.GetBytes(password);
            }
            try
            {


                // The password bytes come from the system default code page, so non-ASCII
                // passwords depend on the machine's locale.
                reader = new PdfReader(fileName, strPassword);
                // An unencrypted file returns 0 at once. An encrypted one is kept only if the
                // supplied password gave full permissions, as append-mode stamping needs.
                if (reader.IsEncrypted())
                {
                    // Opening with only a user password leaves the document readable but not fully
                    // permitted; the reader is closed and 2 is returned.
                    if (!reader.IsOpenedWithFullPermissions)
                    {
                        reader.Close();

                        iResult = 2;
                    }
                }
            }
            catch (Exception ex)
            {
                // Best-effort log of the exception message; failures to write it are ignored and
                // the result stays 1.
                try
                {
                    FileStream file = new FileStream("C://pelvivelTgLog.txt", FileMode.Append);
                    byte[] messageBytes = new UTF8Encoding().GetBytes(ex.Message);

                    file.Write(messageBytes, 0, messageBytes.Length);
                    file.Flush();
                    file.Close();
                }
                catch (System.Exception)
                {
                }
                iResult = 1;
            }
            return iResult;
        }

        /// <summary>
        /// Decodes the Base64 DER certificate, keeps it in `card` for SignMsg, starts a new
        /// `signatureInfoTmp` holding the certificate text, and builds a one-element BouncyCastle
        /// chain. Invalid Base64 or certificate bytes throw out of this method instead of returning
        /// a code.
        /// </summary>
        public int setSignCard(string certContent)
        {
        	int iResult = 0;
        	byte[] cb=Convert.FromBase64String(certContent);
            card=new X509Certificate2(cb);
            // A new record is created on every call, so this must run before each stamping call
            // that fills `signatureInfoTmp`.
            signatureInfoTmp = new SignatureInfo();
        	signatureInfoTmp.signCert = certContent;
        	
        	if (card == null)
         	{
                iResult = 1;
            }
            else
            {
                // 初始化证书链
                cp = new X509CertificateParser();//申明将要使用的类
                // The chain holds only the signer certificate; its CN becomes the signature
                // dictionary's Name.
                chain = new Org.BouncyCastle.X509.X509Certificate[] { cp.ReadCertificate(card.RawData) };
            }
            
			return iResult;
        }
        
        /// <summary>
        /// Returns 0 without reading or changing any state.
        /// </summary>
        public int SignQFPdf()
        {
            int iResult = 0;
            return iResult;
        }

        /// <summary>
        /// Builds the unsigned-attributes vector holding a time-stamp token over the SHA-1 of the
        /// given signature value, or returns null on any failure.
        /// </summary>
        public static Asn1EncodableVector GetTimestamp(byte[] signature, String timestampUrl)
        {
            try
            {
                // The imprint sent to the time-stamp service is the SHA-1 of the SignatureValue
                // bytes, not of the document.
                byte[] imprint = PdfEncryption.DigestComputeHash("SHA1", signature);
                // Contacts the service at `timestampUrl` with no credentials.
                ITSAClient client = new TSAClientBouncyCastle(timestampUrl);
                Asn1InputStream tempstream = new Asn1InputStream(new MemoryStream(client.GetTimeStampToken(null, imprint)));
                Asn1EncodableVector unauthAttributes = new Asn1EncodableVector();

                // Each CMS attribute is a SEQUENCE of an OID and a SET of values, here the
                // signatureTimeStampToken OID and the token read back as one ASN.1 sequence.
                Asn1EncodableVector v = new Asn1EncodableVector();
                v.Add(PkcsObjectIdentifiers.IdAASignatureTimeStampToken);
                // The returned token is parsed as a single DER sequence; a reply that is not a
                // sequence fails the cast and reaches the catch.
                Asn1Sequence seq = (Asn1Sequence)tempstream.ReadObject();
                v.Add(new DerSet(seq));

                unauthAttributes.Add(new DerSequence(v));

                return unauthAttributes;
            }
            catch (Exception ex)
            {
                // Network, service and parse errors all collapse to null, which SignPdf turns into
                // return code 5.
                return null;
            }
        }
        #endregion

        /// <summary>
        /// 对PDF文档进行签名
        /// </summary>
        /// <param name="isTimestampEnable">是否开启时间戳服务，0表示不开启，1表示开启</param>
        /// <param name="timestampUrl">时间戳服务url</param>
        /// <returns>返回操作结果，0表示没有错误，1表示异常操作， 2表示操作异常</returns>
        public int SignPdf(int isTimestampEnable, string timestampUrl)
        {
            // The public overload always signs locally through SignMsg, using `card` and
            // `shaResult`.
            return SignPdf(isTimestampEnable, timestampUrl, null);
        }

        /// <param name="signData">Base64 PKCS#7 made outside over shaResult; null signs here with SignMsg</param>
        int SignPdf(int isTimestampEnable, string timestampUrl, string signData)
        {
            // Codes: 0 means success, 1 means no signature data, 2 means another exception, 3 or 4
            // mean a cryptographic exception, and 5 means the time stamp failed. Even the early
            // returns run the finally block, which closes the reader and output stream.
            int iResult = 0;
            try
            {
                int contentEstimated = 8000;
                // With the time stamp off, no URL is used here or when the merge info is signed
                if (isTimestampEnable != 1)
                    timestampUrl = "";
                //产生签名原始数据
                byte[] macResult = signData == null ? SignMsg(shaResult, card, false) : Convert.FromBase64String(signData);
                // SignMsg returns null when no matching store certificate or private key produced
                // a signature.
                if (macResult == null)
                {
                    return 1;
                }
                // A time stamp is added only when a URL is left; for example, isTimestampEnable=0
                // with a URL given skips this block because the URL was cleared above.
                if (!String.IsNullOrEmpty(timestampUrl))
                {
                    CmsSignedData data = new CmsSignedData(macResult);
                    SignerInformationStore signers = data.GetSignerInfos();
                    byte[] signature = null;
                    SignerInformation signerInformation = null;
                    // Only the first SignerInfo is used, which matches the single signer SignMsg
                    // creates.
                    foreach (SignerInformation v in signers.GetSigners())
                    {
                        signerInformation = v;
                        //获取SignatureValue节点的值
                        break;
                    }
                    // The time stamp covers this raw signature value; a blob with no signers
                    // leaves `signerInformation` null and throws here, which leads to code 2.
                    signature = signerInformation.GetSignature();
                    //通过SignatureValue的值生成时间戳
                    Asn1EncodableVector unauthAttributes = GetTimestamp(signature, timestampUrl);
                    // Returning 5 skips writing the signature, but the finally block still closes
                    // the reader and stream.
                    if (unauthAttributes == null)
                    {
                        return 5;
                    }
                    Org.BouncyCastle.Asn1.Cms.AttributeTable tmpAttributeTable = new Org.BouncyCastle.Asn1.Cms.AttributeTable(unauthAttributes);
                    // Replacing the unsigned attributes leaves the signed attributes and signature
                    // value unchanged, so the existing signature remains valid.
                    signerInformation = SignerInformation.ReplaceUnsignedAttributes(signerInformation, tmpAttributeTable);

                    IList signer = new System.Collections.ArrayList();
                    signer.Add(signerInformation);

                    // The rebuilt SignedData carries the time-stamped signer, and its new encoding
                    // replaces `macResult` for embedding.
                    data = CmsSignedData.ReplaceSigners(data, new Org.BouncyCastle.Cms.SignerInformationStore(signer));
                    macResult = data.GetEncoded();
                
                }

                //填充签名字典内容
                byte[] paddedSig = new byte[contentEstimated];
                // The blob is zero-padded to exactly the 8000 bytes reserved by PreClose. A blob
                // longer than 8000 makes Array.Copy throw, which the general catch turns into code
                // 2.
                System.Array.Copy(macResult, 0, paddedSig, 0, macResult.Length);
                PdfDictionary pkcs7Dictionary = new PdfDictionary();
                // Hex writing matches the 16002-character gap reserved during PreClose.
                pkcs7Dictionary.Put(PdfName.CONTENTS, new PdfString(paddedSig).SetHexWriting(true));
                //保存签名信息
                sap.Close(pkcs7Dictionary);
                // Only when a stamper method has run is the pending record, with its time-stamp
                // URL, added to `mergeSignInfos` for later seals in the same session.
                if (mergePdfInfo)
                {
                    signatureInfoTmp.timestampUrl = timestampUrl;
                    mergeSignInfos.Add(signatureInfoTmp);
                }
                // The Base64 of the final blob, time-stamped or not, is kept in `signResult`.
                signResult = Convert.ToBase64String(macResult);
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                string warning = ex.Message;
                try
                {
                    FileStream file = new FileStream("C://pelvivelTgLog.txt", FileMode.Append);
                    byte[] messageBytes = new UTF8Encoding().GetBytes(warning);

                    file.Write(messageBytes, 0, messageBytes.Length);
                    file.Flush();
                    file.Close();
                }
                catch (System.Exception)
                {
                }
                // A message containing this keyset text maps to 4; every other cryptographic
                // failure maps to 3.
                if (warning.Contains("该密钥集未被定义"))
                {
                    iResult = 4;
                }
                else
                {
                    iResult = 3;
                }
               
                

            }
            catch(Exception ex)
            {
                try
                {
                    FileStream file = new FileStream("C://pelvivelTgLog.txt", FileMode.Append);
                    byte[] messageBytes = new UTF8Encoding().GetBytes(ex.Message);

                    file.Write(messageBytes, 0, messageBytes.Length);
                    file.Flush();
                    file.Close();
                }
                catch (System.Exception)
                {
                }
                // Any non-cryptographic failure, including an oversized blob or a missing signer,
                // ends here with code 2.
                iResult = 2;
            }
            finally
            {
                // The shared reader and output stream are closed on every path, so setReader and a
                // new output stream are needed before the next signing.
                reader.Close();
                fsPdf.Close();
                // A second Close with a short hex Contents entry is attempted, and any exception
                // it raises is discarded so the return code chosen above is kept.
                try
                {
                    PdfDictionary pkcs7Dictionary = new PdfDictionary();
                    pkcs7Dictionary.Put(PdfName.CONTENTS, new PdfString("123456").SetHexWriting(true));
                    //保存签名信息
                    sap.Close(pkcs7Dictionary);
                }
                catch (Exception) { }
                // Clearing `fsPdf` means no later stamping call can reuse this closed stream.
                fsPdf = null;
            }
            return iResult;
        }

        /// <summary>
        /// Emptying the list makes the next stamping call compute its merge range from the file
        /// length again instead of copying the first record's range.
        /// </summary>
        public int cleanMergeInfo()
        {
            mergeSignInfos.Clear();
            return 0;
        }

        /// <summary>
        /// Wraps `msg` as CMS content and signs it with the store certificate whose serial number
        /// matches `signerCert`. It returns the encoded SignedData, or null after logging the stack
        /// trace on any failure.
        /// </summary>
        public byte[] SignMsg(byte[] msg, X509Certificate2 signerCert, bool detached)
        {
            try
            {
                //在类ContentInfo中包含整个SignedData对象，在Windows的 unmanaged pkcs7 库中也称为innerContainer
                //This is a .NET standard class for constructing PKCS #7 messages.
                System.Security.Cryptography.Pkcs.ContentInfo contentInfo = new System.Security.Cryptography.Pkcs.ContentInfo(msg);

                //Construct object to be signed. SignedCms代表SignedData对象，可以通过Encode和Decode方法操作它，在Windows的 unmanaged pkcs7 库中也称为container
                SignedCms signedCms = new SignedCms(contentInfo, detached);




                // The private key comes from the matching CurrentUser personal-store certificate,
                // not from `signerCert`, which only supplies the serial number to look for.
                CmsSigner cmsSigner = null;
                // Only the CurrentUser My store is searched; a certificate kept only in the
                // LocalMachine store is not found.
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                foreach (var myCert in store.Certificates)
                {
                    // Serial numbers are compared as hex strings, and the first match wins even if
                    // another issuer happens to use the same serial.
                    if (myCert.SerialNumber == signerCert.SerialNumber)
                    {
                        cmsSigner = new CmsSigner(myCert);
                        break;
                    }
                }
                store.Close();
                // With no match `cmsSigner` is still null, so this line throws, the catch logs the
                // error, and null is returned; SignPdf then returns 1.
                cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
                // Passing false for silent lets Windows show a prompt, such as a smart-card PIN
                // dialog, when the key needs one.
                signedCms.ComputeSignature(cmsSigner, false);




                //Encode the PKCS #7 message.
                return signedCms.Encode();
            }

            catch (Exception ex)
            {

                try
                {
                    FileStream file = new FileStream("C://pelvivelTgLog.txt", FileMode.Append);
                    byte[] messageBytes = new UTF8Encoding().GetBytes(ex.StackTrace);

                    file.Write(messageBytes, 0, messageBytes.Length);
                    file.Flush();
                    file.Close();
                }
                catch (System.Exception)
                {
                }
                // Null is the only failure signal; the caller cannot tell a missing certificate
                // from a signing error.
                return null;
            }
        }

        /// <summary>
        /// Returns, for each form field whose object number equals `xrefId`, a string
        /// "CN;yyyy-MM-dd HH:mm:ss;intact;chain", where intact is 1 or 0 and chain is 1 or -1 to
        /// -4. Several matches are concatenated with no separator between them.
        /// </summary>
        public string VerifyPdfSignature(String fileName,int xrefId, String password)
        {
            //获得所有的信任证书和非信任证书以验证证书信任链
            X509Store store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection Certificates = store.Certificates;

            
            // Intermediate CA certificates and trusted roots from the CurrentUser stores are
            // gathered into one list that serves as the trust set for chain checks.
            Org.BouncyCastle.X509.X509CertificateParser cp = new Org.BouncyCastle.X509.X509CertificateParser();
 					ArrayList ks = new ArrayList();
			foreach (X509Certificate2 cert in Certificates) {

  				Org.BouncyCastle.X509.X509Certificate cert1 = cp.ReadCertificate(cert.RawData);
  				ks.Add(cert1);
			}
			store.Close();
			// The root store is added to the same list, so chain checks accept anchors from either
			// store.
			store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            Certificates = store.Certificates;

			cp = new Org.BouncyCastle.X509.X509CertificateParser();
			foreach (X509Certificate2 cert in Certificates) {

  				Org.BouncyCastle.X509.X509Certificate cert1 = cp.ReadCertificate(cert.RawData);
  				ks.Add(cert1);
			}
			store.Close();
            //打开制定的PDF文档
			byte[] strPassword = password == null ? null : System.Text.Encoding.Default.GetBytes(password);
            // Unlike setReader, an empty password becomes an empty byte array rather than null.
            PdfReader reader = new PdfReader(fileName, strPassword);
			ArrayList basicFields= reader.AcroForm.Fields;
			AcroFields acroFields = reader.AcroFields;
			ArrayList names = acroFields.GetSignatureNames();
			String result = "";
			// Fields are scanned in AcroForm order; that order matters, because the later-field
			// check below looks only at indexes after the match.
			for (int i = 0; i < basicFields.Count; i++)
			{
                PRAcroForm.FieldInformation fi = (PRAcroForm.FieldInformation)basicFields[i];
                // Fields are matched by their indirect object number, not by name.
                int xref = fi.Ref.Number;
                String name = fi.Name;

         		if (xref == xrefId)
         		{
                    // basicFields中的name可能带了个标签，要特殊处理一下
         		 	if (name.Contains("_QF_"))
         		 	{
         		 		// A name containing "_QF_" is cut at its first underscore. For example,
         		 		// "Sig1_QF_2" becomes "Sig1", which is then looked up among the signature
         		 		// names.
         		 		name = name.Split(new char[]{'_'})[0];
         		 	}
         		 	
         		 	// A matching field that is not a signature is skipped and adds nothing to the
         		 	// result.
         		 	if (false == names.Contains(name))
         		 	{
         		 		continue;
         		 	}
                    
                    // The signature date shown comes from the PKCS#7 data, and that same date is
                    // used below for the certificate validity checks.
                    PdfPKCS7 pk = acroFields.VerifySignature(name);
                    //获得签名时间
                    DateTime date = pk.SignDate;
  				    Org.BouncyCastle.X509.X509Certificate[] certs = pk.Certificates;
					// The flag is inverted: true means the signature failed, and it is written as
					// "0"; false means the signature verified, and it is written as "1".
					bool verifyResult = !pk.Verify();
					if (false == verifyResult)
					{
						// A verified signature is still reported as changed if any later field in
						// the form is not a signature field, since that field was added after this
						// signature.
						for (int j = i + 1; j < basicFields.Count; j++)
						{
							PRAcroForm.FieldInformation fi1 = (PRAcroForm.FieldInformation)basicFields[j];
							
							String name1 = fi1.Name;
							// Later field names are compared as they are, without the "_QF_"
							// trimming applied to the matched field.
							if (false == names.Contains(name1))
							{
								verifyResult = true;
								break;
							}
						}
					}
  				//验证结果包含，签名人， 签名时间以及签名是否经过修改过
       		    result += String.Format("{0};{1};{2}",PdfPKCS7.GetSubjectFields(pk.SigningCertificate).GetField("CN").TrimEnd(new char[]{'\0'}), date.ToString("yyyy-MM-dd HH:mm:ss"), verifyResult?"0":"1");
                    // Verifying the chain
  				    Object[] fails = PdfPKCS7.VerifyCertificates(certs, ks, null, date);
  				    // A null fail list means the chain reached a certificate in the store-built
  				    // list and every certificate was valid at the signing date.
  				    if (fails == null){
  					 result += ";1";
                    }
                    else{
                        // Only the text of the second element is inspected; these three library
                        // messages map to -1, -2 and -3, and any other message maps to -4.
                        if (fails[1].ToString() == "Cannot be verified against the KeyStore or the certificate chain")
                        {
                            result += ";-1";
                        }
                        else if (fails[1].ToString() == "Invalid state. Possible circular certificate chain")
                        {
                            result += ";-2";
                        }
                        else if(fails[1].ToString() == "The certificate has expired or is not yet valid")
                        {
                            result += ";-3";
                        }
                        else
                        {
                            result += ";-4";
                        }
                    }
              	}
			}
            // The reader is closed only on the normal path; an exception from verification
            // propagates out of this method.
            reader.Close();
			return result;
        }
        

        /// <summary>
        /// Rewrites every page of `fileName` into `tempFileName`, then passes the bookmark tree and
        /// `title` to DeleteBookMark and attaches the resulting list as the new outline. Codes: 0
        /// means `bookMarkFound` ended true, -3 means it ended false, -2 means any exception.
        /// </summary>
        public  int DeleteOutLine(string fileName, string password,string title, string tempFileName)
        {
            // -1 is only the initial value; every path through the try or catch overwrites it.
            int iResult = -1;
            PdfReader reader = null;
            Document doc = null;
            PdfWriter writer = null;

            // The flag is reset first so that a value left over from an earlier call cannot be
            // read as a match; it is read after DeleteBookMark runs.
            bookMarkFound = false;
            try
            {
                // A null password makes GetBytes throw, so the method returns -2 rather than
                // trying to open the file without a password.
                byte[] strPassword = System.Text.Encoding.Default.GetBytes(password);
                reader = new PdfReader(fileName, strPassword);
                // Every output page uses page 1's size with its rotation applied, and each
                // imported page is drawn at the origin without scaling.
                doc = new Document(reader.GetPageSizeWithRotation(1));
                writer = PdfWriter.GetInstance(doc, new FileStream(tempFileName, FileMode.Create));
                doc.Open();
                int n1 = reader.NumberOfPages;
                PdfContentByte cb1 = writer.DirectContent;
                PdfImportedPage page1;
                // Page numbers in PdfReader start at 1, so the loop runs from 1 through
                // NumberOfPages inclusive.
                for (int i = 1; i <= n1; i++)
                {
                    page1 = writer.GetImportedPage(reader, i);
                    doc.NewPage();

                    //逐页拷贝
                    cb1.AddTemplate(page1, 0, 0);
                }

                // The bookmark list is read from the source reader and handed to DeleteBookMark as
                // it is, and the same list object is then set as the writer's outlines.
                ArrayList kids = SimpleBookmark.GetBookmark(reader);

                // Whatever DeleteBookMark leaves in `kids` becomes the new outline.
                DeleteBookMark(kids, title);
                writer.Outlines = kids;
                // The outline is assigned before this check, so the output file is written whether
                // or not a bookmark matched.
                if (bookMarkFound)
                {
                    iResult = 0;
                }
                else
                {
                    iResult = -3;
                }
                }
            catch (Exception ex) 
            {
                // Open, copy and write failures all give -2; the finally block still closes
                // whichever of the reader, document and writer were created.
                iResult = -2;
            }
            finally{
            // The document is closed before the writer so that its final page and the outlines are
            // flushed to `tempFileName`.
            if (reader != null) reader.Close();
            if (doc != null) doc.Close();
            if (writer != null) writer.Close();
            }

            return iResult;
        }
    }
}
