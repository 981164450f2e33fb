/*
 * Reads the signatures in a PDF through PdfReader and AcroFields, reports on them, removes QR-code
 * seal signatures, and renders text into transparent PNG seal images. The query methods open the
 * file with a password encoded by Encoding.Default and walk the AcroForm field list. They find a
 * field either by its indirect object number (xrefId) or by signature name, and reduce names
 * containing "_QF_" to the text before their first underscore. A signature counts as invalid when
 * PdfPKCS7.Verify fails or when it does not cover the whole document. The counting methods keep
 * their PdfReader in the class's reader field instead of a local. The image methods measure the
 * text, insert line breaks using an average character width, draw it in one colour, make white
 * transparent and save the result to destPath + "textimag.png".
 */
#region Using Directives

using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections;
using PelvivelTextSharp.text.pdf;
using Org.BouncyCastle.X509;
using ThoughtWorks.QRCode.Codec;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Security.Cryptography.Pkcs;
using System.Drawing.Drawing2D;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;


#endregion

namespace WeldaLia
{
    public partial class PdfSignImp : PdfSignInterface
    {
        /// <summary>
        /// Finds the field whose object number is xrefId and requires it to be the last signature.
        /// It verifies that signature and looks up the matching certificate in the current user's
        /// personal store. It then signs a fixed payload with that certificate through SignedCms,
        /// and on success writes a QR code of barCodeContentUrl followed by the signature's Reason
        /// to barCodeImgPath as a PNG. Return codes: 0 for the image written, 5 when the field is
        /// not the last signature, -2 when verification fails, -3 when no certificate is found or
        /// no signature is produced, and -1 when no signature field matches.
        /// </summary>
        public int GetBarcodeImg(string fileName, int xrefId, string password, string barCodeImgPath, string barCodeContentUrl)//错误码5为文件已经签名，不能生成二维码
        {
            // This -1 survives only when no field has the number xrefId, or when the matched
            // field's name, after reduction, is not a signature name; every other outcome sets a
            // code and breaks out.
            int errorcode = -1;//获取可见标记二维码 错误码-2为验证签名有问题 5为文件已经签名，不能生成二维码
            System.Text.Encoding myEncoding = System.Text.Encoding.Default;
            // Encoding.Default depends on the machine's code page, so a non-ASCII password gives
            // bytes that can differ between machines.
            byte[] pwd = myEncoding.GetBytes(password);
            //将PDF读入工程
            PdfReader pdfReader = new PdfReader(fileName, pwd);
            AcroFields af = pdfReader.AcroFields;
            // names holds only the fields that carry a signature, while acroFields below lists
            // every form field, so a field can be found by number and still not be a signature.
            ArrayList names = af.GetSignatureNames();
            //标记框列表
            ArrayList acroFields = pdfReader.AcroForm.Fields;
            //遍历每一个标记域
            for (int k = 0; k < acroFields.Count; ++k)
            {
                PRAcroForm.FieldInformation fi = (PRAcroForm.FieldInformation)acroFields[k];
                // The indirect object number of the field's reference is the value that callers
                // pass as xrefId.
                int n = fi.Ref.Number;
                String name = fi.Name;
                if (n == xrefId)
                {
                    //最后一次签名验证
                    if (!af.IsLastSignature(name))
                    {
                        // The early return skips the Close at the end of the method, so the reader
                        // is closed here.
                        pdfReader.Close();
                        // This check uses the raw field name, before any "_QF_" reduction below.
                        return 5;//文件已有签名，不能附加签名
                    }
                    // Keeps the text before the first underscore: "abc_QF_1" becomes "abc", and
                    // "a_b_QF_" becomes "a", not "a_b".
                    if (name.Contains("_QF_"))
                    { //签名框得特殊处理(现在也仅对验证会出问题会加上后缀，签章是在子节点签章模板的代码中处理)
                        //针对子节点passwordInput完全匹配的情况 - 之前的逻辑改变成可以模糊匹配
                        name = name.Split('_')[0];
                    }
                    // When the reduced name is not a signature, there is no break, so the loop
                    // goes on scanning the remaining fields.
                    if (names.Contains(name))
                    {
                        // VerifySignature parses the signature into a PdfPKCS7; Verify below
                        // checks the digest, and SignatureCoversWholeDocument is false when bytes
                        // were appended after this signature.
                        PdfPKCS7 pkcs7 = af.VerifySignature(name); //验证签署的名称
                                                                   //是否覆盖整个文档
                        bool verifyResult = af.SignatureCoversWholeDocument(name);
                        //完整性校验（是否被修改过）
                        bool flag = !pkcs7.Verify();
                        // flag ends up true when either check fails: a good digest still counts as
                        // modified if later revisions follow the signature.
                        if (!flag && !verifyResult)
                        {
                            //有修改迹象
                            flag = true;
                        }
                        if (flag)
                        { //不是原签名人
                            errorcode = -2;
                            break;
                        }
                        else
                        {
                            //通过公钥序列号，找到证书数据
                            X509Certificate cert = pkcs7.SigningCertificate;
                            System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate = null;
                            //调用系统证书库查找证书
                            X509CertificateParser x509 = new X509CertificateParser();
                            // Finds the signer's certificate by parsing each certificate in the
                            // CurrentUser personal store with BouncyCastle and comparing it with
                            // the PdfPKCS7 signing certificate using Equals.
                            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                            store.Open(OpenFlags.ReadOnly);
                            foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 mCert in store.Certificates)
                            {
                                Org.BouncyCastle.X509.X509Certificate xCert = x509.ReadCertificate(mCert.RawData);
                                if (xCert.Equals(cert))
                                {
                                    Certificate = mCert;
                                    break;
                                }
                            }
                            // The store is closed before the branch, so both the found and the
                            // not-found paths leave it closed.
                            store.Close();
                            //若证书没找到，则返回失败原因
                            if (Certificate == null)
                            {
                                errorcode = -3;
                                break;
                            }
                            else
                            {
                                //证书都找到了，则将证书传到外面去使用这个类的地方
                                byte[] data = System.Text.Encoding.Default.GetBytes("123456");
                                // The signing step needs the private key of the matched
                                // certificate; a certificate without an accessible key makes
                                // ComputeSignature throw, and nothing here catches that.
                                ContentInfo contentInfo = new ContentInfo(data);
                                // Passing false as the detached argument embeds the content in the
                                // encoded message.
                                SignedCms signCms = new SignedCms(contentInfo, false);//分离
                                CmsSigner cmsSigner = new CmsSigner(Certificate);
                                // EndCertOnly puts only the signer certificate, not its chain,
                                // into the CMS message.
                                cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
                                // The false argument is the silent flag, so Windows may show a
                                // prompt for access to the private key or its PIN.
                                signCms.ComputeSignature(cmsSigner, false);
                                byte[] signResult = signCms.Encode();

                                if (signResult != null)
                                {//计算二维码
                                    // A null Reason concatenates as an empty string, so the QR
                                    // code then holds only barCodeContentUrl.
                                    String reason = pkcs7.Reason;
                                    QRCodeEncoder code = new QRCodeEncoder();
                                    code.QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.BYTE;
                                    // Each QR module is drawn as 2 by 2 pixels; level L is the
                                    // lowest QR error-correction level, leaving the most room for
                                    // data.
                                    code.QRCodeScale = 2;//相素点
                                    code.QRCodeVersion = 0;
                                    code.QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.L;
                                    Bitmap barCode = code.Encode(barCodeContentUrl + reason);
                                    //将图片生成本地文件
                                    barCode.Save(barCodeImgPath, ImageFormat.Png);//错误码0为生成二维码成功
                                    errorcode = 0;
                                    break;
                                }
                                else
                                {
                                    errorcode = -3;//错误码-3为生成签名域数据失败
                                    break;
                                }
                            }
                        }

                    }
                }

            }
            // Reached after any break or after the loop ends without a match; it is the single
            // close for those paths.
            pdfReader.Close();
            return errorcode;

        }

        //验签名返回多个信息
        public string AllPdfSignInfo(string fileName, string password)//验证所有签章证书信息 - 图片白印
        {
            // Builds one record per signature field in form order, as the signer's subject DN
            // followed by ",serialNum=" and the certificate serial number, each record ending in
            // ";". For two signatures the result looks like "CN=A,serialNum=1;CN=B,serialNum=2;",
            // and a file without signatures gives an empty string. Fields whose names contain
            // "_QF_" are left out.
            System.Text.Encoding myEncoding = System.Text.Encoding.Default;
            byte[] pwd = myEncoding.GetBytes(password);
            //将PDF读入工程
            PdfReader pdfReader = new PdfReader(fileName, pwd);
            AcroFields af = pdfReader.AcroFields;
            // Only names in this list reach VerifySignature; the loop still walks every form
            // field.
            ArrayList names = af.GetSignatureNames();
            string result = "";
            //标记框列表
            ArrayList acroFields = pdfReader.AcroForm.Fields;
            //遍历每一个标记域
            for (int k = 0; k < acroFields.Count; ++k)
            {
                PRAcroForm.FieldInformation fi = (PRAcroForm.FieldInformation)acroFields[k];
                String name = fi.Name;
                // "_QF_" fields and fields that are not signatures are skipped.
                if (name.Contains("_QF_") || !names.Contains(name))
                { //签名框跳过
                    continue;
                }

                // Each listed signature is parsed and checked, so a signature that cannot be
                // parsed makes the whole call throw.
                PdfPKCS7 pkcs7 = af.VerifySignature(name); //验证签署的名称
                                                           //是否覆盖整个文档
                bool verifyResult = af.SignatureCoversWholeDocument(name);
                //完整性校验（是否被修改过）
                bool flag = !pkcs7.Verify();
                if (!flag && !verifyResult)
                {
                    //有修改迹象
                    flag = true;
                }

                //签名时间

                DateTime signTime = pkcs7.SignDate;

                //签名证书                
                X509Certificate cert = pkcs7.SigningCertificate;
                // SubjectDN.ToString gives BouncyCastle's comma-separated X.509 name, which
                // becomes the first part of the record.
                string subjectIDN = cert.SubjectDN.ToString();//签名使用者名称

                if (result == "")
                {
                    // result is empty here, so both branches append the same record text.
                    result = subjectIDN + ",serialNum=" + cert.SerialNumber.ToString() + ";";
                }
                else
                {
                    result = result + subjectIDN + ",serialNum=" + cert.SerialNumber.ToString() + ";";
                }
            }
            // No try/finally surrounds the loop, so an exception above leaves the reader open.
            pdfReader.Close();
            return result;
        }


        /**
        * 返回某个签名域的签名信息
        * @params pdfPath PDF地址
        * @params 可见标记名称
        */
        public string PdfSignatureInfo(string fileName, int xrefId, string password, string certPath, bool verifySeal)
        {
            // For the field whose object number is xrefId, returns "CN;yyyy-MM-dd
            // HH:mm:ss;Reason;flag", where flag is "1" for a valid signature and "0" for an
            // invalid one. It also writes the signer certificate's DER bytes to certPath. It
            // returns an empty string when no signature field matches. With verifySeal set, a
            // failed seal check marks the signature invalid without running the cryptographic
            // checks.
            System.Text.Encoding myEncoding = System.Text.Encoding.Default;
            byte[] pwd = myEncoding.GetBytes(password);
            PdfReader pdfReader = new PdfReader(fileName, pwd);
            AcroFields af = pdfReader.AcroFields;
            ArrayList names = af.GetSignatureNames();
            // result starts empty and gets at most one record, because the loop breaks after the
            // first matched signature.
            string result = "";
            ArrayList acroFields = pdfReader.AcroForm.Fields;
            //遍历每一个标记域
            for (int k = 0; k < acroFields.Count; ++k)
            {
                PRAcroForm.FieldInformation fi = (PRAcroForm.FieldInformation)acroFields[k];
                int n = fi.Ref.Number;
                string name = fi.Name;
                if (n == xrefId)
                {

                    // Same reduction as in GetBarcodeImg: the text before the first underscore
                    // becomes the signature name.
                    if (name.Contains("_QF_"))
                    { //签名框得特殊处理(现在也仅对验证会出问题会加上后缀，签章是在子节点签章模板的代码中处理)
                      //针对子节点passwordInput完全匹配的情况 - 之前的逻辑改变成可以模糊匹配
                        name = name.Split('_')[0];

                    }
                    if (names.Contains(name))
                    {
                        // Once set by the seal check, isInvalid stays true, because the
                        // cryptographic checks below run only while it is false.
                        bool isInvalid = false;
                        if (verifySeal)
                        {
                            // With verifySeal set, the signature must carry a ContactInfo string;
                            // a missing entry reads as empty and fails the check.
                            PdfDictionary pdfDict = af.GetSignatureDictionary(name);
                            string ContactInfo = Convert.ToString(pdfDict.GetAsString(PdfName.CONTACTINFO));
                            isInvalid = !validSealInfo(ContactInfo);
                        }

                        // Parsed even when the seal check already failed, because the signing
                        // time, certificate and reason are still reported.
                        PdfPKCS7 pkcs7 = af.VerifySignature(name); //验证签署的名称
                        if (!isInvalid)
                        {
                            //是否覆盖整个文档
                            bool verifyResult = af.SignatureCoversWholeDocument(name);
                            //完整性校验
                            isInvalid = !pkcs7.Verify();
                            // A digest that verifies but does not cover the whole document still
                            // sets the flag to "0".
                            if (!isInvalid && !verifyResult)
                            {
                                isInvalid = true;
                            }
                        }
                        //签名时间
                        DateTime signTime = pkcs7.SignDate;
                        //签名证书
                        X509Certificate cert = pkcs7.SigningCertificate;

                        //签名者证书：
                        string signerName = PdfPKCS7.GetSubjectFields(pkcs7.SigningCertificate).GetField("CN");//签名人编号
                        // Trailing NUL characters in the CN are removed so they do not end up in
                        // the returned string.
                        signerName = signerName.TrimEnd('\0');
                        String reason = pkcs7.Reason;
                        // GetEncoded gives the DER encoding; WriteAllBytes replaces any existing
                        // file at certPath.
                        byte[] certBytes = cert.GetEncoded();

                        //写到硬盘文件
                        File.WriteAllBytes(certPath, certBytes);




                        // Semicolons inside the CN or Reason would break the field split.
                        result = result + string.Format("{0};{1};{2};{3}", signerName, signTime.ToString("yyyy-MM-dd HH:mm:ss"), reason, isInvalid ? "0" : "1");
                        // Only the first matching signature is reported.
                        break;
                    }
                }
            }
            // The reader is closed on the normal path only.
            pdfReader.Close();
            return result;
        }


        /// <summary>
        /// Returns the page count. It returns -2 when the file is encrypted and was not opened with
        /// full permissions, and -1 when opening throws, as for a missing file, a wrong password or
        /// a damaged file. The reader goes into the class's reader field.
        /// </summary>
        public int getPDFPageNumber(string fileName, string password)
        {
            int r = 0;
            // A null or empty password leaves pwd null, so PdfReader opens the file with no
            // password instead of an empty byte array.
            byte[] pwd = null;
            if (password != null && password != "")
            {
                pwd = System.Text.Encoding.Default.GetBytes(password);
            }
            try
            {
                reader = new PdfReader(fileName, pwd);
                // A file opened with only the user password is encrypted but lacks full
                // permissions, which gives -2.
                if (reader.IsEncrypted()
                                && !reader.IsOpenedWithFullPermissions)
                {
                    reader.Close();
                    r = -2;
                }
                else
                {
                    r = reader.NumberOfPages;
                }

            }
            //文件不存在 或密码错误或文件损坏
            catch (Exception)
            {

                r = -1;
            }
            return r;
        }

        /// <summary>
        /// Returns 1 when the file has at least one signature and 0 when it has none. It uses the
        /// same -2 (restricted encrypted file) and -1 (open failure) codes as getPDFPageNumber.
        /// </summary>
        public int hasBeenSigned(string fileName, string password)
        {
            int r = 0;
            byte[] pwd = null;
            if (password != null && password != "")
            {
                pwd = System.Text.Encoding.Default.GetBytes(password);
            }
            try
            {
                reader = new PdfReader(fileName, pwd);
                if (reader.IsEncrypted()
                    && !reader.IsOpenedWithFullPermissions)
                {
                    reader.Close();
                    r = -2;
                }
                else
                {
                    AcroFields fields = reader.AcroFields;
                    // A null AcroFields leaves r at 0, the same result as a file without
                    // signatures.
                    if (fields != null)
                    {
                        ArrayList names = fields.GetSignatureNames();
                        if (names.Count > 0)
                        {
                            r = 1;
                        }
                    }
                }
            }
            //文件不存在 或密码错误或文件损坏
            catch (Exception)
            {

                r = -1;
            }
            return r;
        }



        /// <summary>
        /// Matches a single character from U+4E00 to U+9FA5, the basic CJK ideograph block; any
        /// string longer than one character, and any other character, gives false.
        /// </summary>
        private bool IsChinese(string str)
        {
            // The pattern is built on every call, and GetTextSize calls this once per character.
            Regex reg = new Regex("^[一-龥]$");
            return reg.IsMatch(str);
        }


        /// <summary>
        /// Counts display width units: 2 for each CJK ideograph and 1 for anything else. For "ab中"
        /// the result is 1 + 1 + 2 = 4, and an empty string gives 0. A character outside the BMP is
        /// read as two surrogate halves, so it counts 2.
        /// </summary>
        private int GetTextSize(string textContent)
        {
            int textSize = 0;
            for (int i = 0; i < textContent.Length; i++)
            {
                string substr = textContent.Substring(i, 1);
                if (IsChinese(substr))
                {
                    textSize = textSize + 2;
                }
                else
                {
                    textSize = textSize + 1;
                }
            }
            return textSize;
        }

        /*
        *该方法为盖印时使用 、输出ai角度文字印章
       * @param TextContent 文字内容
       * @param destPath 文件要保存的位置
       * @param Fontsize 字体大小
       * @param red,green,blue 文字颜色
       * @param isAngle 角度旋转
       * @return 
       */


        public int GeneratImages(string TextContent, string fontName, string destPath, float Fontsize, int red, int green, int blue, int isAngle)
        {
            // Returns 1 for null or whitespace-only text and for a drawing failure. With isAngle
            // equal to 1, it draws the text unwrapped and returns 0. Any other isAngle is used as
            // the maximum line width in pixels: the text is wrapped to that width and the image
            // height in pixels is returned.
            if (TextContent == null || TextContent.Trim() == string.Empty)
            {
                return 1;
            }
            if (fontName == "")
            {
                fontName = "宋体";
            }
            // Here the image is sized from the character count alone: width ceil(length ×
            // (Fontsize + 15)) and height length × (int)Fontsize. Four characters at size 20 give
            // 140 by 80 pixels.
            if (isAngle == 1)
            {
                //创建一个bitmap型的图像对象

                Bitmap image = new Bitmap((int)Math.Ceiling(TextContent.Length * (Fontsize + 15f)),
                    TextContent.Length * ((int)Fontsize), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                // 创建Graphics对象
                Graphics g = Graphics.FromImage(image);

                try
                {
                    //填充整个背景色
                    g.Clear(Color.White);
                    //Font:
                    Font font = new Font(fontName, Fontsize, FontStyle.Regular);
                    //LinearGradientBrush:
                    LinearGradientBrush brush = new LinearGradientBrush(new Rectangle(0, 0, image.Width, image.Height),
                       Color.FromArgb(red, green, blue), Color.FromArgb(red, green, blue), 1.2f, true);
                    //绘制"文本"  , 画刷,X, Y
                    g.DrawString(TextContent, font, brush, 2, 2);
                    font.Dispose();
                    brush.Dispose();
                    // Every pure-white pixel becomes transparent, including the background from
                    // Clear; text drawn in 255,255,255 disappears as well.
                    image.MakeTransparent(Color.White);
                    // destPath is used as a prefix, so "C:\out\" gives "C:\out\textimag.png",
                    // while a path without a trailing separator gives a file name glued onto it.
                    destPath = destPath + "textimag.png";
                    image.Save(destPath);
                    g.Dispose();
                    image.Dispose();

                }
                catch (Exception)
                {
                    //添加文字到图片失败
                    return 1;
                }
            }
            else
            {
                // This 100 by 100 bitmap exists only to get a Graphics for MeasureString and is
                // disposed right after.
                Bitmap image = new Bitmap(100, 100, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                Graphics g = Graphics.FromImage(image);
                SizeF size = g.MeasureString(TextContent, new Font(fontName, Fontsize));
                int textLength = GetTextSize(TextContent);
                // The measured width is split over the weighted length to get a unit width. For
                // example, 120 px over "ab中" (weight 4) gives 30, so a CJK character counts 60.
                // The earlier whitespace check guarantees the weight is at least 1.
                int charWidth = (int)Math.Floor(size.Width / textLength);
                g.Dispose();
                image.Dispose();
                //根据原来文本设置y包含换行符
                string str = TextContent;
                // add indexes the growing TextContent, while i indexes the unchanged copy str.
                // After each inserted newline, add is one ahead of where i would point.
                int add = 0;
                int t = 0;
                //字符换行计数
                int line = 1;
                for (int i = 0; i < str.Length; i++)
                {
                    string substr = str.Substring(i, 1);
                    if (IsChinese(substr))
                    {
                        //中文要双倍
                        t += 2 * charWidth;
                    }
                    else
                    {
                        //英文单倍
                        t += charWidth;
                    }
                    //isAngle是上面的maxLenth的值
                    if (t >= isAngle && add > 0 && TextContent[add - 1] != '\n')
                    {
                        // A newline is inserted before the character that crossed the limit. i--
                        // then re-counts that character on the new line, where it stays even when
                        // it alone is wider than isAngle.
                        TextContent = TextContent.Insert(add, "\n");
                        t = 0;
                        line++;
                        //后续换行后需要对已换行后的节点在次进行处理
                        i--;

                    }
                    // When a newline was just inserted, this step moves add past it, so add points
                    // at the re-counted character again.
                    add++;
                }
                // Only inserted breaks raise line; newlines already in the text do not. For
                // example, a measured height of 22.6 with 2 lines gives (int)(45.2 + 1) = 46.
                int maxLenth = (int)(size.Height * line + 1);
                //算出字体换行后的高度和宽度
                //创建一个bitmap型的图像对象
                Bitmap image1 = null;
                // The image takes the measured width of the unwrapped text when that is narrower
                // than the limit, and otherwise the limit itself. For example, 120 px of text with
                // isAngle 100 gives a 100 px wide image.
                if (size.Width < isAngle)
                {
                    image1 = new Bitmap((int)Math.Ceiling(size.Width), maxLenth, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                }
                else
                {
                    image1 = new Bitmap((int)Math.Ceiling(isAngle * 1d), maxLenth, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                }
                Graphics g1 = Graphics.FromImage(image1);
                try
                {
                    //填充整个背景色
                    g1.Clear(Color.White);
                    //Font:
                    Font font1 = new Font(fontName, Fontsize, FontStyle.Regular);
                    //LinearGradientBrush:
                    LinearGradientBrush brush1 = new LinearGradientBrush(new Rectangle(0, 0, image1.Width, image1.Height),
                       Color.FromArgb(red, green, blue), Color.FromArgb(red, green, blue), 1.2f, true);
                    //绘制"文本"  , 画刷,X, Y
                    g1.DrawString(TextContent, font1, brush1, 0, 0);
                    image1.MakeTransparent(Color.White);
                    destPath = destPath + "textimag.png";
                    image1.Save(destPath);
                    g1.Dispose();
                    image1.Dispose();
                }
                catch (Exception)
                {
                    //添加文字到图片失败
                    return 1;
                }
                //返回这张图片的高度
                return maxLenth;
            }
            // Only the isAngle == 1 branch reaches this line; the wrapping branch returns the
            // height or 1 itself.
            return 0;
        }


        /*
         * 该方法作为印章首页添加像版章等手印章使用
         **/
        public int GeneratImages2(string TextContent, string destPath, int FontType,
            float Fontsize, int red, int green, int blue, float imgWidth, float imgHeight)
        {
            // Wraps the text at imgWidth in the same way as GeneratImages, with the font picked by
            // FontType: 0 for 仿宋, 1 for 黑体, and any other value for 宋体. It caps the image height
            // at imgHeight and draws the text in one colour on a transparent background. It
            // returns 0 on success and 1 for empty text or a drawing failure.
            if (TextContent == null || TextContent.Trim() == string.Empty)
            {
                return 1;
            }
            // A throwaway bitmap that supplies the Graphics for MeasureString; the chosen font0 is
            // kept and used again for the final drawing.
            Bitmap image0 = new Bitmap(100, 100, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            Graphics g0 = Graphics.FromImage(image0);
            Font font0;
            switch (FontType)
            {
                case 0:
                    font0 = new Font("仿宋", Fontsize, FontStyle.Regular);
                    break;
                case 1:
                    font0 = new Font("黑体", Fontsize, FontStyle.Regular);
                    break;
                default:
                    font0 = new Font("宋体", Fontsize, FontStyle.Regular);
                    break;
            }
            SizeF size = g0.MeasureString(TextContent, font0);
            //把总宽度除以文字换算的总宽度 求出每字符平均宽度   
            //（由于可能非等宽字体修改为根据文字总长度求平均字符长度）
            int textLength = GetTextSize(TextContent);
            // As in GeneratImages: the measured width over the weighted length gives the width of
            // one unit, and a CJK character counts two units.
            int charWidth = (int)Math.Floor(size.Width / textLength);
            g0.Dispose();
            image0.Dispose();
            //根据原来文本设置y包含换行符
            string str = TextContent;

            int add = 0;
            int t = 0;
            //字符换行计数
            int line = 1;
            // Example with imgWidth 100 and a unit width of 30 on "abcd": t goes 30, 60, 90, then
            // 120 at 'd', so a newline goes in before 'd', line becomes 2, and 'd' is counted
            // again as 30.
            for (int i = 0; i < str.Length; i++)
            {
                string substr = str.Substring(i, 1);
                if (IsChinese(substr))
                {
                    //中文要双倍
                    t += 2 * charWidth;
                }
                else
                {
                    //英文单倍
                    t += charWidth;
                }
                if (t >= imgWidth && add > 0 && TextContent[add - 1] != '\n')
                {
                    // This is the same wrapping as GeneratImages.
                    TextContent = TextContent.Insert(add, "\n");
                    t = 0;
                    line++;
                    //后续换行后需要对已换行后的节点在次进行处理
                    i--;

                }
                add++;
            }
            float maxLenth = size.Height * line + 1;
            // Height is capped at imgHeight, so lines that do not fit are cut off at the bottom of
            // the image.
            if (maxLenth > imgHeight)
            {
                maxLenth = imgHeight;
            }
            //算出字体换行后的高度和宽度
            //创建一个bitmap型的图像对象
            Bitmap image1 = null;
            if (size.Width < imgWidth)
            {
                // A 10 pixel margin is added to the width in both branches.
                image1 = new Bitmap((int)Math.Ceiling(size.Width + 10), (int)Math.Ceiling(maxLenth), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            }
            else
            {
                image1 = new Bitmap((int)Math.Ceiling(imgWidth * 1d + 10), (int)Math.Ceiling(maxLenth), System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            }
            Graphics g1 = Graphics.FromImage(image1);
            try
            {
                //填充整个背景色
                g1.Clear(Color.White);

                //LinearGradientBrush:
                LinearGradientBrush brush1 = new LinearGradientBrush(new Rectangle(0, 0, image1.Width, image1.Height),
                   Color.FromArgb(red, green, blue), Color.FromArgb(red, green, blue), 1.2f, true);

                //绘制"文本"  , 画刷,X, Y
                g1.DrawString(TextContent, font0, brush1, 0, 0);
                image1.MakeTransparent(Color.White);
                destPath = destPath + "textimag.png";
                image1.Save(destPath);
                g1.Dispose();
                image1.Dispose();
            }
            catch (Exception)
            {
                //添加文字到图片失败
                return 1;
            }

            return 0;
        }


        /// <summary>
        /// Returns the measured width in pixels of the text in 宋体 when the text has fewer
        /// characters than the average character width fits into isAngle. Otherwise it returns 0,
        /// and -1 on an exception. For example, 120 px for 4 characters gives an average of 30,
        /// isAngle 200 fits (int)6.67 = 6, and 4 &lt; 6 returns 120.
        /// </summary>
        public int GetimageWidth(string TextContent, float Fontsize, int isAngle)
        {
            int imgWidth = 0;
            try
            {
                Bitmap image0 = new Bitmap(100, 100, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                Graphics g0 = Graphics.FromImage(image0);
                SizeF size = g0.MeasureString(TextContent, new Font("宋体", Fontsize));
                //算出每个字符占用宽度（字号+空隙)
                int charWidth = (int)(isAngle / (size.Width / TextContent.Length));
                if (TextContent.Length < charWidth)
                {
                    imgWidth = (int)size.Width;
                }
                g0.Dispose();
                image0.Dispose();
            }
            catch (Exception)
            {

                return -1;
            }
            return imgWidth;
        }

        /// <summary>
        /// Returns the number of signatures in the file: 0 when it has none, -2 for an encrypted
        /// file opened without full permissions, and -1 when opening throws.
        /// </summary>
        public int getSignatureNumber(string fileName, string password)
        {
            //签章的数量默认为0
            int r = 0;
            byte[] pwd = null;
            if (password != null && password != "")
            {
                pwd = System.Text.Encoding.Default.GetBytes(password);
            }
            try
            {
                reader = new PdfReader(fileName, pwd);
                if (reader.IsEncrypted()
                    && !reader.IsOpenedWithFullPermissions)
                {
                    reader.Close();
                    r = -2;
                }
                else
                {
                    AcroFields fields = reader.AcroFields;
                    if (fields != null)
                    {
                        ArrayList names = fields.GetSignatureNames();
                        if (names.Count > 0)
                        {
                            // Setting r only when the count is positive gives the same result as
                            // assigning the count directly, since r starts at 0.
                            r = names.Count;
                        }
                    }
                }

            }
            //文件不存在 或密码错误或文件损坏
            catch (Exception)
            {

                r = -1;
            }
            return r;
        }

        /// <summary>
        /// Counts signature fields whose page is listed in mutiPages. When sealType is neither
        /// empty nor "0", the signature's ContactInfo must also equal sealType. Fields with
        /// "_QRCode_" in their name are never counted. It returns -2 for a restricted encrypted
        /// file, and -1 for any exception, including a null argument or a non-numeric page entry.
        /// </summary>
        public int GetSignNumberByType(string fileName, string password, string sealType, string mutiPages)
        {
            //签章的数量默认为0
            int r = 0;
            bool isForType = false;
            byte[] pwd = null;
            if (password != null && password != "")
            {
                pwd = System.Text.Encoding.Default.GetBytes(password);
            }
            try
            {

                reader = new PdfReader(fileName, pwd);
                if (reader.IsEncrypted()
                    && !reader.IsOpenedWithFullPermissions)
                {
                    reader.Close();
                    r = -2;
                }
                else
                {
                    sealType = sealType.Trim();
                    // After Trim, an empty sealType or "0" counts signatures of every type.
                    if (sealType.Length > 0 && !sealType.Equals("0") && !sealType.Equals(""))
                    {
                        isForType = true;
                    }
                    List<string> list = new List<string>();
                    // "1,3-5" gives the pages {"1","3","4","5"}. A single "7" has no dash, so
                    // start and end are both 7. A reversed range like "5-3" adds nothing, and
                    // repeated pages are stored once.
                    String[] values = mutiPages.Split(',');
                    foreach (String s in values)
                    {
                        string[] val = s.Split('-');
                        int start = int.Parse(val[0]);
                        int end = int.Parse(val[val.Length - 1]);
                        for (int j = start; j <= end; j++)
                        {
                            if (!list.Contains(j.ToString()))
                            {
                                list.Add(j.ToString());
                            }
                        }
                    }
                    AcroFields af = reader.AcroFields;
                    ArrayList acroFields = reader.AcroForm.Fields;
                    ArrayList names = af.GetSignatureNames();
                    for (int k = 0; k < acroFields.Count; ++k)
                    {
                        PRAcroForm.FieldInformation fi = (PRAcroForm.FieldInformation)acroFields[k];
                        string name = fi.Name;
                        string name2 = "";
                        // Names containing "_QRCode_" are skipped before any signature lookup.
                        if (!fi.Name.Contains("_QRCode_"))
                        {
                            //非二维码印章
                            if (name.Contains("_QF_"))
                            { //签名框得特殊处理(现在也仅对验证会出问题会加上后缀，签章是在子节点签章模板的代码中处理)
                              //针对子节点passwordInput完全匹配的情况 - 之前的逻辑改变成可以模糊匹配
                                name2 = name.Split('_')[0];
                            }
                            else
                            {
                                name2 = name;
                            }
                            if (names.Contains(name2))
                            {
                                // The dictionary is fetched by the reduced name2, while the page
                                // comes from the full field name.
                                PdfDictionary pdfDict = af.GetSignatureDictionary(name2);
                                string ContactInfo = Convert.ToString(pdfDict.GetAsString(PdfName.CONTACTINFO));
                                //签名域所在页码
                                float fieldPage = af.GetFieldPositions(name)[0];
                                if (isForType)
                                {
                                    if (ContactInfo.Equals(sealType))
                                    {
                                        // A "0" anywhere in mutiPages counts matching signatures
                                        // on every page.
                                        if (list.Contains("0") || list.Contains(fieldPage.ToString()))
                                        {
                                            r++;
                                        }
                                    }
                                }
                                else
                                {
                                    if (list.Contains("0") || list.Contains(fieldPage.ToString()))
                                    {
                                        r++;
                                    }
                                }

                            }
                        }
                    }
                }

            }
            //文件不存在 或密码错误或文件损坏
            catch (Exception)
            {
                r = -1;
            }
            finally
            {
                // The finally block runs on every path, so the -2 path, which already closed the
                // reader, calls Close on it a second time.
                if (reader != null)
                {
                    reader.Close();
                }
            }
            return r;
        }


        /// <summary>
        /// Removes the signature field whose object number is xrefId and writes the result to
        /// tempFileName; the file is opened with a null password. For the last signature, it copies
        /// the stream from ExtractLastRevision. Otherwise it stamps a new revision that removes the
        /// field and adds a renamed empty signature field. Return codes: 0 for success, -1 for no
        /// form, -2 for no matching field, -3 for a null stream, -4 or -5 for exceptions, and -6
        /// when no signature name matches.
        /// </summary>
        public int RemoveTheQrCodeImg(string fileName, int xrefId, string password, string tempFileName)//删除最后一枚指定二维码印章（二维码章名称由配置参数决定），  只能印章文件存储方式为逐位移方式时才由效
        {
            byte[] pwd = null;
            PdfReader reader = new PdfReader(fileName, pwd);
            if (reader.AcroForm == null)
            {
                reader.Close();
                return -1;    //文件中没有签章
            }
            ArrayList acroFields = reader.AcroForm.Fields;
            AcroFields af = reader.AcroFields;
            ArrayList names = af.GetSignatureNames();
            // -6 remains when the matched field name is not among the signature names, for example
            // a "_QF_" field, because the removal loop below then finds nothing.
            int resultCode = -6;//删除失败 其它原因失败
            String name2 = "";
            for (int k = 0; k < acroFields.Count; ++k)
            {
                PRAcroForm.FieldInformation fi = (PRAcroForm.FieldInformation)acroFields[k];
                int n = fi.Ref.Number;
                if (n == xrefId)
                {
                    name2 = fi.Name;
                    break;
                }
            }
            if (name2.Equals(""))
            {
                reader.Close();
                return -2;    //文件中没有对应的签章
            }
            // The last signature is handled by copying a revision stream, and every other
            // signature by the stamper branch below.
            if (af.IsLastSignature(name2))   //如果删除的是最后一枚章 则不会导致已有印章失效
            {
                try
                {
                    Stream ss = af.ExtractLastRevision(name2);
                    if (ss == null)
                    {
                        resultCode = -3;
                    }
                    else
                    {
                        FileStream fs = new FileStream(tempFileName, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                        // The stream is copied in 8 KB chunks until Read returns 0.
                        byte[] buffer = new byte[8192];
                        int Length = 0;
                        while ((Length = ss.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            fs.Write(buffer, 0, Length);
                        }
                        fs.Flush();
                        fs.Close();
                        ss.Close();
                        resultCode = 0;
                    }
                }
                catch (Exception)
                {
                    resultCode = -4;
                }
                reader.Close();
            }
            else
            { //删除多个印章

                bool createUnSignedSig = true; //创建一个合法的未签名域
                // The stamper's scratch file goes into the directory from the TEMP environment
                // variable, joined with a backslash.
                string tempDirectory = System.Environment.GetEnvironmentVariable("TEMP");
                DirectoryInfo tempDirInfo = new DirectoryInfo(tempDirectory);
                string tempPath = tempDirInfo.FullName;
                FileStream fout2 = new FileStream(tempFileName, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                // createUnSignedSig is passed as the last argument of CreateSignature, and the
                // output goes to tempFileName, not to the source file.
                PdfStamper stp2 = PdfStamper.CreateSignature(reader, fout2, '\0', tempPath + @"\tempstampfile.pdf", createUnSignedSig);
                PdfSignatureAppearance sap2 = stp2.SignatureAppearance;
                AcroFields acroFields3 = stp2.AcroFields;

                for (int index = 0; index < names.Count; index++)
                {
                    // name2 is never empty at this point, so only the signature whose name equals
                    // the matched field name is processed.
                    if (name2 != "" && names[index].ToString() != name2)
                        continue;
                    try
                    {
                        acroFields3.RemoveField(names[index].ToString());
                        string field1 = names[index].ToString() + "delete";
                        int qq = 1;
                        // The placeholder name gets "delete" plus a counter until it no longer
                        // clashes with an existing signature name. For example, "sig" becomes
                        // "sigdelete", then "sigdelete1", then "sigdelete2".
                        while (names.Contains(field1))
                        {
                            field1 = names[index].ToString() + "delete" + qq;
                            qq += 1;
                        }

                        sap2.FieldName = field1;//印章域名称
                        PdfSignature dic2 = new PdfSignature(PdfName.ADOBE_PPKMS,
                      PdfName.ADBE_PKCS7_SHA1);
                        sap2.CryptoDictionary = dic2;
                        int contentEstimated = 100;// 填充区域大小
                        Hashtable tbl = new Hashtable();
                        // Reserves 100 bytes for Contents: a hex string of 100 bytes takes 200
                        // digits, plus 2 for the angle brackets, which gives 202.
                        tbl[PdfName.CONTENTS] = (contentEstimated * 2 + 2);//调整证书信息长度  以免影响PDF签名，签名长度=验证文件长度 否则无法验证通过
                        // PreClose must run before the Close in finally, which fills the reserved
                        // Contents.
                        sap2.PreClose(tbl, false, 0);
                        resultCode = 0;
                        break;
                    }
                    catch (Exception)
                    {
                        resultCode = -5;
                        break;
                    }
                    finally
                    {
                        //充许加盖0字节印章 生成合法的签名域
                        PdfDictionary tsDic = new PdfDictionary();
                        // The finally block writes the hex form of "123456" into Contents after
                        // both success and failure, so the placeholder field gets a Contents
                        // value.
                        tsDic.Put(PdfName.CONTENTS, new PdfString("123456").SetHexWriting(true));
                        sap2.Close(tsDic);

                    }
                }
                // The reader and the output stream are closed only after the stamper's Close in
                // finally, and GC.Collect then forces a garbage collection.
                reader.Close();//关闭原文件读取
                fout2.Close();//关闭临时对象写入
                GC.Collect();
            }
            return resultCode;

        }

        /// <summary>
        /// Finds the field by xrefId, like RemoveTheQrCodeImg, but it only handles the last
        /// signature, which it extracts to tempFileName. For any other signature it returns 5
        /// without writing anything. When the text before the first underscore of the field name is
        /// a signature, the signer's certificate must also be in the current user's store and must
        /// produce a CMS signature, or the result is -6.
        /// </summary>
        public int DeleteQrCodeImg(string fileName, int xrefId, string password, string tempFileName)//删除同域名的   删除指定类型二维码印章(二维码章名称由配置参数决定)
        {
            //打开原PDF带签章文件读取流
            byte[] pwd = null;
            PdfReader reader = new PdfReader(fileName, pwd);

            //获取可证章列表
            //如果PDF没有域提示没有印章盖章失败 
            if (reader.AcroForm == null)
            {
                reader.Close();
                return -1;//文件没有印章
            }
            ArrayList acroFields = reader.AcroForm.Fields;
            AcroFields af = reader.AcroFields;
            ArrayList names = af.GetSignatureNames();
            int resultCode = -6;//删除失败 其它原因失败
            String name2 = "";
            //获取已添加 签章域或印章清单
            for (int k = 0; k < acroFields.Count; ++k)
            {
                PRAcroForm.FieldInformation fi = (PRAcroForm.FieldInformation)acroFields[k];
                int n = fi.Ref.Number;
                if (n == xrefId)
                {
                    name2 = fi.Name;
                    break;
                }
            }
            string name = name2;
            // Takes the text before the first underscore, so "seal_QRCode_2" checks "seal". An
            // empty name2, when no field matched, gives "", which normally skips this block.
            if (names.Contains(name.Split('_')[0]))
            {
                PdfPKCS7 pkcs72 = af.VerifySignature(name.Split('_')[0]);
                //添加数字证书信息 - 从系统托管区中加载
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                X509CertificateParser x509Parser = new X509CertificateParser();
                // Same store lookup as in GetBarcodeImg: each store certificate is parsed with
                // BouncyCastle and compared with the signer certificate.
                X509Certificate x509Cert2 = pkcs72.SigningCertificate;//签名证书
                X509Certificate2 certificate2 = null;
                //添加数字证书信息  
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    X509Certificate xCert = x509Parser.ReadCertificate(cert.RawData);
                    if (xCert.Equals(x509Cert2))
                    {
                        certificate2 = cert;
                        break;
                    }
                }
                store.Close();
                if (certificate2 == null)
                {
                    reader.Close();
                    return -6;
                }
                else
                {
                    try
                    {
                        // The signed bytes are discarded; only whether ComputeSignature and Encode
                        // succeed decides between going on and -6.
                        ContentInfo contentInfo = new ContentInfo(System.Text.Encoding.Default.GetBytes("123456"));
                        SignedCms signCms = new SignedCms(contentInfo, false);//分离
                        CmsSigner cmsSigner = new CmsSigner(certificate2);
                        cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
                        signCms.ComputeSignature(cmsSigner, false);
                        byte[] signResult = signCms.Encode();

                        if (signResult == null)
                        {
                            reader.Close();
                            return -6;
                        }
                    }
                    catch (Exception)
                    {
                        reader.Close();
                        return -6;
                    }
                }
            }
            // This check runs after the certificate step, so a field number with no match still
            // reaches here and returns -2.
            if (name2.Equals(""))
            {
                reader.Close();
                return -2;    //文件中没有对应的签章
            }
            if (af.IsLastSignature(name2))   //如果删除的是最后一枚章 则不会导致已有印章失效
            {
                try
                {
                    // The same 8 KB copy of the extracted revision as in RemoveTheQrCodeImg; the
                    // result codes are 0, -3 for a null stream and -4 for an exception.
                    Stream ss = af.ExtractLastRevision(name2);
                    if (ss == null)
                    {
                        resultCode = -3;
                    }
                    else
                    {
                        FileStream fs = new FileStream(tempFileName, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                        byte[] buffer = new byte[8192];
                        int Length = 0;
                        while ((Length = ss.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            fs.Write(buffer, 0, Length);
                        }
                        fs.Flush();
                        fs.Close();
                        ss.Close();
                        resultCode = 0;
                    }
                }
                catch (Exception)
                {
                    resultCode =-4;
                }
            }
            else
            {
                //删除多个印章
                reader.Close();
                // Signatures that are not the last one are refused with 5, and tempFileName is
                // left untouched.
                return 5;
            }

            // Only the last-signature branch falls through to this shared close.
            reader.Close();
            return resultCode;
        }
    }
}
