/*
 * Declares a COM interop contract made only of method signatures. Callers pass file paths,
 * passwords, page numbers, coordinates, colours and base64 or text content, and get back Int32
 * status values or strings. The Guid attribute fixes the interface identity, and each DispId
 * attribute fixes the dispatch number that late-bound IDispatch clients invoke for that member.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using Aspose.Words;
using Microsoft.Office.Interop.Word;

namespace WeldaLia
{
    /// <summary>
    /// COM identifies this interface by this Guid, so changing it makes clients registered or
    /// compiled against the current value see a different interface.
    /// </summary>
    [Guid("2A38BE3C-59D3-4e5d-88B2-CE2745EF7EE7")]
    public interface PdfSignInterface
    {
        //设置传过来的文件流
        [DispId(1)]
        Int32 setFileStream(String tempFileName);
        [DispId(2)]
        Int32 SignPdf(Int32 isTimestampEnable, String timestampUrl);
        [DispId(3)]
        String VerifyPdfSignature(String fileName, Int32 xrefId, String password);
        /// <summary>
        /// verifySeal is the only kind of parameter here declared Boolean, and through IDispatch a
        /// Boolean travels as a VARIANT_BOOL, whereas the Int32 flags used elsewhere, such as
        /// isTimestampEnable and isOverImage, travel as plain integers.
        /// </summary>
        [DispId(4)]
        String PdfSignatureInfo(String fileName, Int32 xrefId, String password, String certPath, Boolean verifySeal);
        [DispId(5)]
        Int32 DeleteSignature(String fileName, Int32 xrefId, String password, String tempFileName);
        [DispId(6)]
        Int32 VerifyPdf(String fileName, String password);
        [DispId(7)]
        Int32 setPdfStamperWithText(String startPath, String imgFileName, Int32 pageNo, Int32 x, Int32 y, Int32 width, String signId, String textContent, Int32 red, Int32 green, Int32 blue, Int32 isOverImage, Int32 rotation, Int32 sealType);
        [DispId(8)]
        Int32 setReader(String fileName, String password);
        [DispId(9)]
        Int32 setSignCard(String certContent);
        [DispId(10)]
        Int32 setQFPdfStamper(String startPath, String imgFileName, Int32 pageNo, Int32 x, Int32 y, Int32 width, String signId);
        [DispId(11)]
        Int32 getPDFPageNumber(String fileName, String password);
        [DispId(12)]
        Int32 hasBeenSigned(String fileName, String password);
        [DispId(13)]
        Int32 getSignatureNumber(String fileName, String password);
        [DispId(14)]
        Int32 setPluginPdfStamper(String imgB64, Int32 pageNo, Int32 x, Int32 y, Int32 width, String signId, Int32 sealType);
        [DispId(15)]
        String getMergeInfo();
        [DispId(16)]
        Int32 mergePdf(String fileName, String password, String mergeInfo, String resulFilePath);
        [DispId(17)]
        Int32 cleanMergeInfo();
        [DispId(18)]
        Int32 setPdfStamperWithImg(String startPath, String imgFileName, Int32 pageNo, Int32 x, Int32 y, Int32 width, String signId, String imgSource, Int32 isOverImage, Int32 rotation, Int32 sealType);
        [DispId(19)]
        Int32 AddOutLine(String fileName, String password, String title, String name, Int32 pageNo, Int32 pageIndex, String tempFileName);
        [DispId(20)]
        Int32 DeleteOutLine(String fileName, String password, String title, String tempFileName);
        [DispId(21)]
        Int32 AddChildOutLine(String fileName, String password, String title, String name, Int32 pageNo, Int32 pageIndex, String tempFileName);
        [DispId(22)]
        Int32 IsSignature(String fileName, Int32 xrefId, String password);
        [DispId(23)]
        Int32 AddBarcode(String fileName, String tempFileName, String password, string msg, Int32 x, Int32 y, Int32 pageNo);
        [DispId(24)]
        Int32 setMutiPdfStamperText(String startPath, String imgFileName, Int32 pageNo, Int32 x, Int32 y, Int32 width, String signId, String textContent, Int32 red, Int32 green, Int32 blue, Int32 mutiType, String mutiPages, Int32 isOverImage, Int32 rotation, Int32 sealType);
        [DispId(25)]
        Int32 setMutiPageStamperImg(String startPath, String imgFileName, Int32 pageNo, Int32 x, Int32 y, Int32 width, String signId, String imgSource, Int32 mutiType, String mutiPages, Int32 isOverImage, Int32 rotation, Int32 sealType);
        [DispId(26)]
        Int32 SilenceSign(String fileName, String tempFileName, String pfxFilePath, String pfxpassword, string imageFilePath, Int32 x, Int32 y, Int32 pageNo, Int32 width);
        [DispId(27)]
        Int32 setMutiSignStamperText(String startPath, String imgFileName, Int32 width, String signId, String textContent, Int32 red, Int32 green, Int32 blue, String coordinate);
        [DispId(28)]
        Int32 setMutiSignStamperImg(String startPath, String imgFileName, Int32 width, String signId, String imgSource, String coordinate);
        [DispId(29)]
        Int32 GetBarcodeImg(String fileName, Int32 xrefId, String password, String barCodeImgPath, String barCodeContentUrl);
        [DispId(30)]
        Int32 AddBarcodeImg(String fileName, string tempFileName, String password, string imgPath, Int32 x, Int32 y, Int32 pageNo, Int32 xrefId);
        /// <summary>
        /// Dispatch numbers come from the DispId attribute and not from declaration order, so this
        /// member keeps 33 even though it is declared before the member with 32. Reordering members
        /// does not change what callers reach, but changing a number can break clients that cached
        /// it.
        /// </summary>
        [DispId(33)]
        Int32 DeleteQrCodeImg(String fileName, Int32 xrefId, String password, string tempFileName);
        [DispId(32)]
        Int32 setSelectQFPdfStamper(String startPath, String imgFileName, Int32 pageNo, Int32 x, Int32 y, Int32 width, String signId, Int32 mutiType, String mutiPages, Int32 sealType);
        [DispId(34)]
        Int32 RemoveTheQrCodeImg(String fileName, Int32 xrefId, String password, string tempFileName);
        [DispId(35)]
        Int32 ConvertWordToPdf(String sourceFilePath, String destFilePath);
        [DispId(36)]
        Int32 ConvertPicToPdf(String sourceFilePath, String destFilePath);
        [DispId(37)]
        Int32 ConvertWordToPdfByPlugin(String sourceFilePath, String destFilePath);
        [DispId(38)]
        String AllPdfSignInfo(String fileName, String password);
        [DispId(39)]
        Int32 ConvertCADToPdf(String sourceFilePath, String destFilePath);
        [DispId(40)]
        Int32 GetSignNumberByType(String fileName, String password, String sealType, String mutiPages);
        [DispId(41)]
        Int32 setPluginMutiPdfStamper(String imgB64, String mutiPages, Int32 x, Int32 y, Int32 width, String signId, Int32 sealType, Int32 isOverImage);
        [DispId(42)]
        Int32 VerifyPDFBySealType(String fileName, String password, String sealType, String mutiPages);
        [DispId(43)]
        Int32 getXerf(String fileName, String password, Int32 flag);
        [DispId(44)]
        Int32 GeneratImages(String TextContent, String fontName, String destPath, float Fontsize, Int32 red, Int32 green, Int32 blue, Int32 isAngle);
        [DispId(45)]
        string getHashContent();
        [DispId(46)]
        Int32 AddSignData(Int32 isTimestampEnable, String timestampUrl, String signData);
        [DispId(47)]
        Int32 GetLastSignId(String fileName, String password);
        [DispId(48)]
        Int32 setPdfStamperNoSign(String startPath, String imgFileName, Int32 pageNo, Int32 x, Int32 y, Int32 width, String signId, Int32 sealType);
        [DispId(49)]
        String GetAllSignaturesXML(String fileName, String password, Boolean verifySeal);
        [DispId(50)]
        Int32 ConvertTifToPdf(String sourceFilePath, String destFilePath);
        /// <summary>
        /// int and Int32 are the same type, so the mixed spellings in this interface do not change
        /// any marshalled signature.
        /// </summary>
        [DispId(51)]
        int ConvertWPSToPdf(String sourceFilePath, String destFilePath);
        [DispId(52)]
        Int32 AddWaterMark(String fileName, String startPath, String imgFileName, Int32 x, Int32 y);
        [DispId(53)]
        int WacomSign(String PicPath);
        [DispId(54)]
        int setSealData(string sealDataA, string sealDataB);
        [DispId(55)]
        int GetimageWidth(String TextContent, float Fontsize, Int32 isAngle);

        /// <summary>
        /// Takes the same parameters as setPdfStamperWithText plus a height after width. Because it
        /// has its own dispatch number, callers of DispId 7 keep the original signature.
        /// </summary>
        [DispId(56)]
        Int32 setPdfStamperWithText2(String startPath, String imgFileName, Int32 pageNo, Int32 x, Int32 y, Int32 width,Int32 height, String signId, String textContent, Int32 red, Int32 green, Int32 blue, Int32 isOverImage, Int32 rotation, Int32 sealType);



        [DispId(57)]
        String getMergeHashContent();
        [DispId(58)]
        Int32 addMergeSignData(string signData);
        [DispId(59)]
        Int32 mergePdfFile(string srcFile1, string srcFile2, string dstFile);
        /// <summary>
        /// The float parameters are passed as single-precision values, so a late-bound caller's
        /// double arguments are converted to float when they cross the interface.
        /// </summary>
        [DispId(60)]
        int GeneratImages2(string TextContent, String destPath, Int32 FontType, float Fontsize, int red, int green, int blue, float imgWidth,float imgHeight);
        [DispId(61)]
        string GetSignResult();
    }
}
