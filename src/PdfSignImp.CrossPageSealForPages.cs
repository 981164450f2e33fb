/*
 * Applies a cross-page seal: one seal image is cut into vertical strips, each strip is drawn at
 * 70% opacity and placed as a locked, printable signature widget near one page's right edge, and
 * the real signature field then goes on the first listed page. The method works on instance state:
 * the stamper stp, the appearance sap, the certificate chain chain, and the reader and fsPdf
 * stream that are closed on failure. Every extra widget borrows sap to render its appearance, so
 * the first page is handled last; its SetVisibleSignature call is the one in force when PreClose
 * runs. The method finishes by hashing the output's byte ranges with SHA-1 into shaResult and
 * leaves the stamper open. It returns 0 on success, or 1 after any exception.
 */
using System;
using System.IO;
using PelvivelTextSharp.text.pdf;

namespace WeldaLia
{
    public partial class PdfSignImp : PdfSignInterface
    {
        #region 签章（XP方式）

        /// <summary>
        /// pageNums holds page numbers as strings and may contain repeats. y is the top edge of
        /// every seal box and width is its side length in points. Up to 30 distinct pages share one
        /// split of the seal image. With 31 or more, the pages are split into groups, and each
        /// group is spread across the whole image again.
        /// </summary>
        int setQFPdfStamperForPages(String startPath, String imgFileName, int pageNo, int x, int y, int width, String signId, String[] pageNums, int sealType)
        {
            int resultFlag = 0;
            // An extra 3-point inset from the base edge, subtracted from every seal box's x
            // position.
            float fixWidth = 3;

            // Keeps the distinct entries of pageNums in first-seen order. Item 0 is the page that
            // receives the real signature.
            System.Collections.ArrayList pageList = new System.Collections.ArrayList();
            int onePageNum = 0;
            Boolean isSame = false;

            try
            {
                // An identity color matrix except for the alpha row, which is scaled to 0.7, so
                // every strip is drawn at 70% of the seal image's opacity.
                float[][] matrixItems = {
                    new float[] { 1, 0, 0, 0, 0 },
                    new float[] { 0, 1, 0, 0, 0 },
                    new float[] { 0, 0, 1, 0, 0 },
                    new float[] { 0, 0, 0, 0.7f, 0 },
                    new float[] { 0, 0, 0, 0, 1 } };
                System.Drawing.Imaging.ColorMatrix colorMatrix = new System.Drawing.Imaging.ColorMatrix(matrixItems);
                System.Drawing.Imaging.ImageAttributes imageAttributes = new System.Drawing.Imaging.ImageAttributes();
                imageAttributes.SetColorMatrix(colorMatrix, System.Drawing.Imaging.ColorMatrixFlag.Default, System.Drawing.Imaging.ColorAdjustType.Bitmap);

                PelvivelTextSharp.text.pdf.PdfWriter writer = stp.Writer;
                // This same reference is stored as /V in every extra widget field.
                PelvivelTextSharp.text.pdf.PdfIndirectReference sigRef = writer.PdfIndirectReference;

                #region 处理要签章页面的重复数据

                // Entry p is kept only if no earlier entry equals it. The comparison is on the
                // strings, so "5" and "05" both survive, and both become page 5 after conversion.
                for (int p = 0; p < pageNums.Length; p++)
                {
                    for (int k = 0; k < p; k++)
                    {
                        // For p = 0 the inner loop does not run and isSame keeps its initial
                        // false, so the first entry is always kept.
                        isSame = false;
                        if (pageNums[p].Equals(pageNums[k]))     //相等则跳过
                        {
                            isSame = true;
                            break;
                        }
                    }
                    if (!isSame)       //不相等则获得
                    {
                        pageList.Add(pageNums[p]);
                    }
                }

                #endregion

                int pageLength = pageList.Count;                         //批量盖骑缝章的页面数量
                // A value below 1 means at most 30 distinct pages (30/31 is under 1). Exactly 31
                // pages gives 1, which takes the grouped branch.
                double calNum = Convert.ToDouble(pageList.Count) / 31;   //存章页数

                // The two parts are joined by plain concatenation, so startPath must end with a
                // path separator.
                System.Drawing.Image img = System.Drawing.Image.FromFile(startPath + imgFileName, true);

                // An empty pageNums also lands here. The loop below then does nothing, pageList[0]
                // throws, and the catch turns that into a return of 1.
                if (calNum < 1)    //单张图
                {
                    #region 逐页添加

                    // Starts at 1 because item 0 is the signature page, which is handled after
                    // this loop. With a single page the loop does nothing, and that page gets the
                    // whole image as its strip.
                    for (int i = 1; i < pageList.Count; i++)    //先生成1-n页数据
                    {
                        onePageNum = System.Convert.ToInt32(pageList[i]);

                        // width / pageLength is integer division. For example, width 120 with 4
                        // pages gives 30, so the box's left edge is Right minus 33 points. The box
                        // is still width wide, so it extends 87 points beyond Right.
                        float imgX = stp.Reader.GetCropBox(onePageNum).Right - (width / pageLength) - fixWidth;     //计算盖章图片的具体位置
                        // For a page rotated by 90 (or 90 plus any multiple of 360), the crop
                        // box's Top replaces Right as the base for x.
                        if ((stp.Reader.GetPageRotation(onePageNum) - 90) % 360 == 0)
                        {
                            imgX = stp.Reader.GetCropBox(onePageNum).Top - (width / pageLength) - fixWidth;
                        }

                        System.Drawing.Bitmap imgsub = new System.Drawing.Bitmap(img.Width / pageLength, img.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        System.Drawing.Graphics gs = System.Drawing.Graphics.FromImage(imgsub);//获取该bitmap的graphics对象
                        // Copies strip i of the seal. With a 400-pixel-wide image and 4 pages,
                        // each strip is 100 pixels wide and strip 2 starts at pixel 200. Pixels
                        // left over from the integer division at the image's right edge are never
                        // drawn.
                        gs.DrawImage(img, new System.Drawing.Rectangle(0, 0, img.Width / pageLength, img.Height), img.Width / pageLength * i, 0, img.Width / pageLength, img.Height, System.Drawing.GraphicsUnit.Pixel, imageAttributes);
                        gs.Dispose();

                        /*---------------------------添加数字签名域---------------------------*/

                        PelvivelTextSharp.text.pdf.PdfFormField tempSignature = PelvivelTextSharp.text.pdf.PdfFormField.CreateSignature(writer);
                        // Print makes the widget appear in printed output. Locked keeps it from
                        // being deleted or having its properties changed in a viewer.
                        tempSignature.Flags = PelvivelTextSharp.text.pdf.PdfAnnotation.FLAGS_PRINT | PelvivelTextSharp.text.pdf.PdfAnnotation.FLAGS_LOCKED;
                        // The suffix is the loop index, so names in this branch end in _QF_1 up to
                        // _QF_(pageLength-1).
                        tempSignature.FieldName = sap.FieldName + "_QF_" + i;
                        tempSignature.Put(PelvivelTextSharp.text.pdf.PdfName.V, sigRef);
                        tempSignature.Page = onePageNum;
                        PelvivelTextSharp.text.Rectangle rectTempSign = new PelvivelTextSharp.text.Rectangle(imgX, y - width, imgX + width, y);
                        rectTempSign.Normalize();

                        tempSignature.SetWidget(rectTempSign, null);


                        // Here sap only renders: its rectangle, page and graphic are set to this
                        // strip so that GetReAppearance yields this widget's appearance. The next
                        // pass overwrites these settings.
                        sap.SetVisibleSignature(rectTempSign, onePageNum, null);
                        sap.Acro6Layers = true;
                        sap.Layer2Text = "";
                        sap.Render = PelvivelTextSharp.text.pdf.PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                        sap.SignatureGraphic = PelvivelTextSharp.text.Image.GetInstance(imgsub, System.Drawing.Imaging.ImageFormat.Png);

                        tempSignature.SetAppearance(PelvivelTextSharp.text.pdf.PdfAnnotation.APPEARANCE_NORMAL, sap.GetReAppearance());

                        stp.AddAnnotation(tempSignature, onePageNum);
                        imgsub.Dispose();
                    }

                    // Item 0 is handled after every other page. That way the SetVisibleSignature
                    // call below is the last one before PreClose, and it places the real signature
                    // on this page.
                    onePageNum = System.Convert.ToInt32(pageList[0]);           //0页盖章图片长度调整

                    float imgXStart = stp.Reader.GetCropBox(onePageNum).Right - (width / pageLength) - fixWidth;     //计算盖章图片的具体位置
                    if ((stp.Reader.GetPageRotation(onePageNum) - 90) % 360 == 0)
                    {
                        imgXStart = stp.Reader.GetCropBox(onePageNum).Top - (width / pageLength) - fixWidth;
                    }

                    #region 盖章业务

                    System.Drawing.Bitmap imgsubStart = new System.Drawing.Bitmap(img.Width / pageLength, img.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    System.Drawing.Graphics gsStart = System.Drawing.Graphics.FromImage(imgsubStart);//获取该bitmap的graphics对象
                    // Source x is 0, so the signature page shows the leftmost strip.
                    gsStart.DrawImage(img, new System.Drawing.Rectangle(0, 0, img.Width / pageLength, img.Height), 0, 0, img.Width / pageLength, img.Height, System.Drawing.GraphicsUnit.Pixel, imageAttributes);
                    gsStart.Dispose();

                    PelvivelTextSharp.text.Rectangle rectStart = new PelvivelTextSharp.text.Rectangle(imgXStart, y - width, imgXStart + width, y);
                    sap.SetVisibleSignature(rectStart, onePageNum, null);

                    sap.SignDate = DateTime.Now;
                    // The chain is passed without a private key. Only chain[0] is read below, for
                    // the dictionary's Name.
                    sap.SetCrypto(null, chain, null, null);
                    sap.Reason = signId;
                    // signId is recorded as the signature's Reason and the seal type as its
                    // Contact text.
                    sap.Contact = sealType.ToString();

                    sap.Acro6Layers = true;
                    sap.Layer2Text = "";
                    sap.Render = PelvivelTextSharp.text.pdf.PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                    sap.SignatureGraphic = PelvivelTextSharp.text.Image.GetInstance(imgsubStart, System.Drawing.Imaging.ImageFormat.Png);

                    /*---------------------------添加数字签名域---------------------------*/

                    PdfSignature dic = new PdfSignature(PdfName.ADOBE_PPKMS, PdfName.ADBE_PKCS7_SHA1);
                    dic.Date = new PdfDate(sap.SignDate);
                    // Takes the CN field of chain[0]'s subject. An empty chain throws here, and
                    // the method returns 1.
                    dic.Name = PdfPKCS7.GetSubjectFields(chain[0]).GetField("CN");

                    if (sap.Reason != null)
                        dic.Reason = sap.Reason;
                    // Location is not set in this method, so it is copied only if sap already
                    // carried one.
                    if (sap.Location != null)
                        dic.Location = sap.Location;
                    if (sap.Contact != null)
                        dic.Contact = sap.Contact;

                    sap.CryptoDictionary = dic;

                    int csize = 8000;
                    System.Collections.Hashtable exc = new System.Collections.Hashtable();
                    // Reserves room for the Contents entry: 8000 bytes written as hex take 16000
                    // characters, plus 2 for the enclosing angle brackets, giving 16002.
                    exc[PdfName.CONTENTS] = csize * 2 + 2;

                    // Lays out the output with that space held open. RangeStream then yields every
                    // byte outside it.
                    sap.PreClose(exc, false, 0);

                    System.Security.Cryptography.HashAlgorithm sha = new System.Security.Cryptography.SHA1CryptoServiceProvider();
                    Stream ss = sap.RangeStream;
                    int read = 0, readUnit = 0;
                    readUnit = 200 * 1024;

                    byte[] buff = new byte[readUnit];

                    // Reads in 200 KB chunks and hashes only the count actually read, so a short
                    // last read is hashed correctly.
                    while ((read = ss.Read(buff, 0, readUnit)) > 0)
                    {
                        sha.TransformBlock(buff, 0, read, buff, 0);
                    }

                    // A zero-length final block completes the digest without adding data.
                    sha.TransformFinalBlock(buff, 0, 0);

                    System.GC.Collect();

                    // The 20-byte SHA-1 digest is kept on the instance. No signature bytes are
                    // written and the stamper is not closed here.
                    this.shaResult = sha.Hash;

                    // Cleared only in the single-image branch.
                    this.mergePdfInfo = false;

                    #endregion

                    #endregion
                }
                else    //盖多张章
                {
                    #region 多张章生成

                    // Splits the pages into addAnnotationUnit groups of pageAvg pages each, with
                    // whatever is left over forming a last group.
                    int remainder = pageLength % 31;    //判断余数情况	
                    int integer = (int)calNum;

                    int addAnnotationUnit = integer;            //计算加载次数

                    int pageAvg = 0;

                    if (remainder > 0)                          //存在余数
                    {
                        addAnnotationUnit = addAnnotationUnit + 1;  //增加一次
                        // Spreads the shortfall 31 - remainder over the groups, rounded half up.
                        // For 35 pages: remainder 4, 2 groups, 27/2 = 13.5 rounds to 14, so
                        // pageAvg is 17 and the last group has 18. For 40 pages: remainder 9, 22/2
                        // = 11, pageAvg 20, last group 20.
                        int countTemp = (31 - remainder) / (addAnnotationUnit);

                        double countTemp1 = ((double)31 - remainder) / (addAnnotationUnit);

                        if (countTemp1 - countTemp >= 0.5)
                        {
                            countTemp = countTemp + 1;
                        }

                        pageAvg = 31 - countTemp;
                    }
                    else
                    {
                        // An exact multiple of 31 gives groups of 31. With exactly 31 pages there
                        // is one group, and the first pass covers all of it.
                        pageAvg = 31;
                    }

                    #region 各页区域生成并累计

                    // The first group and every middle group share these strips; imgList[k] holds
                    // strip k.
                    int subLength = img.Width / pageAvg;

                    System.Collections.ArrayList imgList = new System.Collections.ArrayList();

                    System.Drawing.Bitmap imgsub = new System.Drawing.Bitmap(subLength, img.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    System.Drawing.Graphics gs = System.Drawing.Graphics.FromImage(imgsub);//获取该bitmap的graphics对象
                    gs.DrawImage(img, new System.Drawing.Rectangle(0, 0, subLength, img.Height), 0, 0, subLength, img.Height, System.Drawing.GraphicsUnit.Pixel, imageAttributes);
                    gs.Dispose();

                    // Strip 0 sits at index 0 and is kept for the signature page.
                    imgList.Add(imgsub);

                    #endregion

                    #region 各页区域生成

                    for (int i = 1; i <= addAnnotationUnit; i++)            //循环处理
                    {
                        if (i == 1)         //首次
                        {
                            // The first group covers pageList[1] to pageList[pageAvg-1], while
                            // pageList[0] waits for the real signature. Each strip is appended in
                            // order, so imgList index k matches strip k.
                            for (int k = 1; k < pageAvg; k++)
                            {
                                onePageNum = System.Convert.ToInt32(pageList[k]);

                                int subLengthTemp = img.Width / pageAvg;
                                float imgXTemp = stp.Reader.GetCropBox(onePageNum).Right - (width / pageAvg) - fixWidth;     //计算盖章图片的具体位置
                                if ((stp.Reader.GetPageRotation(onePageNum) - 90) % 360 == 0)
                                {
                                    imgXTemp = stp.Reader.GetCropBox(onePageNum).Top - (width / pageAvg) - fixWidth;
                                }

                                #region 盖章业务

                                System.Drawing.Bitmap imgsubTemp = new System.Drawing.Bitmap(subLengthTemp, img.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                                System.Drawing.Graphics gsTemp = System.Drawing.Graphics.FromImage(imgsubTemp);//获取该bitmap的graphics对象
                                gsTemp.DrawImage(img, new System.Drawing.Rectangle(0, 0, subLengthTemp, img.Height), subLengthTemp * k, 0, subLengthTemp, img.Height, System.Drawing.GraphicsUnit.Pixel, imageAttributes);
                                gsTemp.Dispose();

                                imgList.Add(imgsubTemp);

                                /*---------------------------添加数字签名域---------------------------*/

                                PelvivelTextSharp.text.pdf.PdfFormField tempSignature = PelvivelTextSharp.text.pdf.PdfFormField.CreateSignature(writer);
                                tempSignature.Flags = PelvivelTextSharp.text.pdf.PdfAnnotation.FLAGS_PRINT | PelvivelTextSharp.text.pdf.PdfAnnotation.FLAGS_LOCKED;
                                // Names in the first group use k. The later groups use the page
                                // number.
                                tempSignature.FieldName = sap.FieldName + "_QF_" + k;
                                tempSignature.Put(PelvivelTextSharp.text.pdf.PdfName.V, sigRef);
                                tempSignature.Page = onePageNum;
                                PelvivelTextSharp.text.Rectangle rectTempSign = new PelvivelTextSharp.text.Rectangle(imgXTemp, y - width, imgXTemp + width, y);
                                rectTempSign.Normalize();

                                tempSignature.SetWidget(rectTempSign, null);

                                sap.SetVisibleSignature(rectTempSign, onePageNum, null);
                                sap.Acro6Layers = true;
                                sap.Layer2Text = "";
                                sap.Render = PelvivelTextSharp.text.pdf.PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                                sap.SignatureGraphic = PelvivelTextSharp.text.Image.GetInstance(imgsubTemp, System.Drawing.Imaging.ImageFormat.Png);

                                tempSignature.SetAppearance(PelvivelTextSharp.text.pdf.PdfAnnotation.APPEARANCE_NORMAL, sap.GetReAppearance());

                                stp.AddAnnotation(tempSignature, onePageNum);
                            }
                            /*---------------------------添加数字签名域---------------------------*/
                            #endregion

                        }
                        else
                        {
                            if (i == addAnnotationUnit)    //最后一次
                            {
                                // The last group takes the remaining pages and divides the whole
                                // image into lastPageLength strips of its own. For 70 pages with
                                // pageAvg 23, the third pass gets 70 - 46 = 24 pages, each with a
                                // strip img.Width/24 pixels wide.
                                int lastPageLength = pageLength - pageAvg * (i - 1);

                                for (int k = 0; k < lastPageLength; k++)
                                {
                                    onePageNum = System.Convert.ToInt32(pageList[pageAvg * (i - 1) + k]);

                                    int subLengthTemp = img.Width / lastPageLength;
                                    float imgXTemp = stp.Reader.GetCropBox(onePageNum).Right - (width / lastPageLength) - fixWidth;     //计算盖章图片的具体位置
                                    if ((stp.Reader.GetPageRotation(onePageNum) - 90) % 360 == 0)
                                    {
                                        imgXTemp = stp.Reader.GetCropBox(onePageNum).Top - (width / lastPageLength) - fixWidth;
                                    }

                                    #region 盖章业务

                                    System.Drawing.Bitmap imgsubTemp = new System.Drawing.Bitmap(subLengthTemp, img.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                                    System.Drawing.Graphics gsTemp = System.Drawing.Graphics.FromImage(imgsubTemp);//获取该bitmap的graphics对象
                                    gsTemp.DrawImage(img, new System.Drawing.Rectangle(0, 0, subLengthTemp, img.Height), subLengthTemp * k, 0, subLengthTemp, img.Height, System.Drawing.GraphicsUnit.Pixel, imageAttributes);
                                    gsTemp.Dispose();

                                    /*---------------------------添加数字签名域---------------------------*/

                                    PelvivelTextSharp.text.pdf.PdfFormField tempSignature = PelvivelTextSharp.text.pdf.PdfFormField.CreateSignature(writer);
                                    tempSignature.Flags = PelvivelTextSharp.text.pdf.PdfAnnotation.FLAGS_PRINT | PelvivelTextSharp.text.pdf.PdfAnnotation.FLAGS_LOCKED;
                                    // The suffix is the page number itself.
                                    tempSignature.FieldName = sap.FieldName + "_QF_" + onePageNum;
                                    tempSignature.Put(PelvivelTextSharp.text.pdf.PdfName.V, sigRef);
                                    tempSignature.Page = onePageNum;
                                    PelvivelTextSharp.text.Rectangle rectTempSign = new PelvivelTextSharp.text.Rectangle(imgXTemp, y - width, imgXTemp + width, y);
                                    rectTempSign.Normalize();

                                    tempSignature.SetWidget(rectTempSign, null);

                                    sap.SetVisibleSignature(rectTempSign, onePageNum, null);
                                    sap.Acro6Layers = true;
                                    sap.Layer2Text = "";
                                    sap.Render = PelvivelTextSharp.text.pdf.PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                                    sap.SignatureGraphic = PelvivelTextSharp.text.Image.GetInstance(imgsubTemp, System.Drawing.Imaging.ImageFormat.Png);

                                    tempSignature.SetAppearance(PelvivelTextSharp.text.pdf.PdfAnnotation.APPEARANCE_NORMAL, sap.GetReAppearance());

                                    stp.AddAnnotation(tempSignature, onePageNum);
                                    /*---------------------------添加数字签名域---------------------------*/

                                    #endregion
                                }
                            }
                            else
                            {
                                // Middle groups reuse strips 0 to pageAvg-1 from imgList, so
                                // position k in the group shows the same strip k as in the first
                                // group.
                                for (int k = 0; k < pageAvg; k++)
                                {
                                    // Group i starts at index pageAvg*(i-1). For pageAvg 23 and i
                                    // = 2, that is pageList[23] to pageList[45].
                                    onePageNum = System.Convert.ToInt32(pageList[pageAvg * (i - 1) + k]);

                                    float imgXTemp = stp.Reader.GetCropBox(onePageNum).Right - (width / pageAvg) - fixWidth;     //计算盖章图片的具体位置
                                    if ((stp.Reader.GetPageRotation(onePageNum) - 90) % 360 == 0)
                                    {
                                        imgXTemp = stp.Reader.GetCropBox(onePageNum).Top - (width / pageAvg) - fixWidth;
                                    }

                                    /*---------------------------添加数字签名域---------------------------*/

                                    PelvivelTextSharp.text.pdf.PdfFormField tempSignature = PelvivelTextSharp.text.pdf.PdfFormField.CreateSignature(writer);
                                    tempSignature.Flags = PelvivelTextSharp.text.pdf.PdfAnnotation.FLAGS_PRINT | PelvivelTextSharp.text.pdf.PdfAnnotation.FLAGS_LOCKED;
                                    tempSignature.FieldName = sap.FieldName + "_QF_" + onePageNum;
                                    tempSignature.Put(PelvivelTextSharp.text.pdf.PdfName.V, sigRef);
                                    tempSignature.Page = onePageNum;
                                    PelvivelTextSharp.text.Rectangle rectTempSign = new PelvivelTextSharp.text.Rectangle(imgXTemp, y - width, imgXTemp + width, y);
                                    rectTempSign.Normalize();

                                    tempSignature.SetWidget(rectTempSign, null);

                                    sap.SetVisibleSignature(rectTempSign, onePageNum, null);
                                    sap.Acro6Layers = true;
                                    sap.Layer2Text = "";
                                    sap.Render = PelvivelTextSharp.text.pdf.PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                                    sap.SignatureGraphic = PelvivelTextSharp.text.Image.GetInstance((System.Drawing.Bitmap)imgList[k], System.Drawing.Imaging.ImageFormat.Png);

                                    tempSignature.SetAppearance(PelvivelTextSharp.text.pdf.PdfAnnotation.APPEARANCE_NORMAL, sap.GetReAppearance());

                                    stp.AddAnnotation(tempSignature, onePageNum);

                                    /*---------------------------添加数字签名域---------------------------*/
                                }

                            }
                        }
                    }


                    #endregion

                    #region 第一页盖章

                    // Uses pageAvg for the offset, matching the first group's sizing. The graphic
                    // is strip 0 from imgList.
                    float imgXStart = stp.Reader.GetCropBox(System.Convert.ToInt32(pageList[0])).Right - (width / pageAvg) - fixWidth;     //计算盖章图片的具体位置
                    if ((stp.Reader.GetPageRotation(System.Convert.ToInt32(pageList[0])) - 90) % 360 == 0)
                    {
                        imgXStart = stp.Reader.GetCropBox(System.Convert.ToInt32(pageList[0])).Top - (width / pageAvg) - fixWidth;
                    }

                    #region 盖章业务

                    PelvivelTextSharp.text.Rectangle rectStart = new PelvivelTextSharp.text.Rectangle(imgXStart, y - width, imgXStart + width, y);
                    sap.SetVisibleSignature(rectStart, System.Convert.ToInt32(pageList[0]), null);

                    // The signing setup is the same as in the single-image branch, but
                    // mergePdfInfo is left untouched here.
                    sap.SignDate = DateTime.Now;
                    sap.SetCrypto(null, chain, null, null);
                    sap.Reason = signId;
                    sap.Contact = sealType.ToString();

                    sap.Acro6Layers = true;
                    sap.Layer2Text = "";
                    sap.Render = PelvivelTextSharp.text.pdf.PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                    sap.SignatureGraphic = PelvivelTextSharp.text.Image.GetInstance((System.Drawing.Bitmap)imgList[0], System.Drawing.Imaging.ImageFormat.Png);

                    /*---------------------------添加数字签名域---------------------------*/

                    PdfSignature dic = new PdfSignature(PdfName.ADOBE_PPKMS, PdfName.ADBE_PKCS7_SHA1);

                    dic.Date = new PdfDate(sap.SignDate);
                    dic.Name = PdfPKCS7.GetSubjectFields(chain[0]).GetField("CN");

                    if (sap.Reason != null)
                        dic.Reason = sap.Reason;
                    if (sap.Location != null)
                        dic.Location = sap.Location;
                    if (sap.Contact != null)
                        dic.Contact = sap.Contact;

                    sap.CryptoDictionary = dic;

                    int csize = 8000;
                    System.Collections.Hashtable exc = new System.Collections.Hashtable();
                    exc[PdfName.CONTENTS] = csize * 2 + 2;

                    sap.PreClose(exc, false, 0);

                    System.Security.Cryptography.HashAlgorithm sha = new System.Security.Cryptography.SHA1CryptoServiceProvider();
                    Stream ss = sap.RangeStream;
                    int read = 0, readUnit = 0;
                    readUnit = 200 * 1024;

                    byte[] buff = new byte[readUnit];

                    while ((read = ss.Read(buff, 0, readUnit)) > 0)
                    {
                        sha.TransformBlock(buff, 0, read, buff, 0);
                    }

                    sha.TransformFinalBlock(buff, 0, 0);

                    System.GC.Collect(); //强制GC资源回收

                    this.shaResult = sha.Hash;
                    #endregion
                    #endregion

                    #endregion
                }
                // Reached only when no exception occurred. The stamper is still open at this
                // point.
                img.Dispose();
            }
            catch (Exception ex)
            {
                // On any failure the reader and fsPdf are closed, stp is closed with its own
                // errors ignored, and the method returns 1.
                reader.Close();
                fsPdf.Close();
                try { stp.Close(); } catch (Exception) { }
                System.GC.Collect(); //强制GC资源回收

                resultFlag = 1;
            }
            return resultFlag;
        }

        #endregion

    }
}
