/*
 * Reads and rewrites PDF files with the PelvivelTextSharp library: it maps form fields to object
 * numbers, adds outline entries, checks signatures, and completes and embeds prepared signatures.
 * The outline methods copy every page into a new file and edit the bookmark tree from
 * SimpleBookmark with recursive helpers. Those helpers report through the shared bookMarkFound
 * field whether the target title was found. Signature checks build a BouncyCastle certificate list
 * from the current user's CA and Root stores. getMergeInfo signs pending entries of mergeSignInfos
 * and wraps them in a SignaturePdf element. mergePdf reads that root's signature children and
 * writes one appended signature per child through the reader, fsPdf, sap and chain fields.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using PelvivelTextSharp.text;
using PelvivelTextSharp.text.pdf;
namespace WeldaLia
{
    public partial class PdfSignImp: PdfSignInterface
    {        
        /// <summary>
        /// 获取签名域引索
        /// </summary>
        /// <param name="fileName">文件路径，绝对路径</param>
        /// <param name="password">文件打开密码</param>
        /// <param name="flag">签名域序号</param>
        /// <returns>签名域引索</returns>
        
        public int getXerf(string fileName, string password, int flag)
        {
            // Returns the object number of the field at zero-based position flag in the AcroForm
            // field list, counting every field kind and not only signatures; with fields A, B, C
            // and flag 1 it returns B's Ref.Number. It returns 0 when the file has no AcroForm,
            // when flag is negative or not below the field count, and when opening or reading
            // throws, as with a wrong password.
            try
            {
                // Reads the CurrentUser CA store and then the Root store into one BouncyCastle
                // list; each store is closed before the variable is reused for the next one.
                X509Store store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection certificates = store.Certificates;
                Org.BouncyCastle.X509.X509CertificateParser chainCp = new Org.BouncyCastle.X509.X509CertificateParser();
                ArrayList bouncyCerts = new ArrayList();
                foreach (X509Certificate2 tempCert in certificates)
                {
                    Org.BouncyCastle.X509.X509Certificate tempX509 = chainCp.ReadCertificate(tempCert.RawData);
                    bouncyCerts.Add(tempX509);
                }
                store.Close();
                store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                certificates = store.Certificates;
                chainCp = new Org.BouncyCastle.X509.X509CertificateParser();
                foreach (X509Certificate2 tempCert in certificates)
                {
                    Org.BouncyCastle.X509.X509Certificate tempX509 = chainCp.ReadCertificate(tempCert.RawData);
                    bouncyCerts.Add(tempX509);
                }
                store.Close();

                //读取数字签名对应对象引索                    
                byte[] bytesPassword = System.Text.Encoding.Default.GetBytes(password);
                // Encoding.Default turns the password into bytes of the machine's ANSI code page,
                // so the bytes for a non-ASCII password depend on that machine setting.
                PdfReader reader = new PdfReader(fileName, bytesPassword);
                if (reader.AcroForm == null)
                {
                    reader.Close();
                    return 0;
                }
                ArrayList fields = reader.AcroForm.Fields;
                AcroFields af = reader.AcroFields;
                ArrayList signNames = af.GetSignatureNames();

                // The loop only walks up to index flag and returns there; if flag is never
                // reached, the reader is closed after the loop and 0 is returned.
                for (int i = 0; i < fields.Count; i++)
                {
                    PelvivelTextSharp.text.pdf.PRAcroForm.FieldInformation info = (PelvivelTextSharp.text.pdf.PRAcroForm.FieldInformation)fields[i];
                    int Xref = info.Ref.Number;
                    if (i == flag)
                    {
                        reader.Close();
                        return Xref;
                    }
                }
                reader.Close();
                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Depth-first removal in the Hashtable tree from SimpleBookmark. Within one list it
        /// removes the first entry whose Title equals title and stops scanning that list; otherwise
        /// it descends into each entry's Kids. A match inside a child list does not stop the scan
        /// of later siblings, so each list visited can lose one matching entry. Every entry must
        /// carry a string Title, since a missing one throws on Equals.
        /// </summary>
        private void DeleteBookMark(ArrayList bookMarks, string title)
        {
            for (int i = 0; i < bookMarks.Count; i++)
            {
                Hashtable bookMark = (Hashtable)bookMarks[i];
                string bookMarkName = (string)bookMark["Title"];
                // String.Equals is ordinal and case-sensitive, so "Intro" does not match "intro".
                if (bookMarkName.Equals(title))
                {
                    bookMarks.RemoveAt(i);
                    // The flag is set here but never cleared, so the caller has to reset
                    // bookMarkFound before starting a search.
                    bookMarkFound = true;
                    break;
                }
                ArrayList kids = (ArrayList)bookMark["Kids"];
                if (kids != null)
                {
                    DeleteBookMark(kids, title);
                }
            }
        }

        /// <summary>
        /// Finds the entry titled title and inserts the new entry at the front of its Kids, so it
        /// becomes the first child; an entry without Kids gets a new list holding only the new
        /// entry. Non-matching entries are searched recursively, and each list stops at its own
        /// first match, so equal titles in separate branches each receive a child.
        /// </summary>
        public void AddChildBookMark(ArrayList bookMarks, string title, string name, int pageNo, int pageIndex)
        {
            for (int i = 0; i < bookMarks.Count; i++)
            {
                Hashtable bookMark = (Hashtable)bookMarks[i];
                string bookMarkName = (string)bookMark["Title"];
                if (bookMarkName.Equals(title))
                {
                    ArrayList kids = (ArrayList)bookMark["Kids"];
                    if (kids != null)
                    {
                        Hashtable retBookMark = new Hashtable();
                        retBookMark.Add("Title", name);
                        retBookMark.Add("Action", "GoTo");
                        // The destination uses the SimpleBookmark form page, XYZ, left, top, zoom:
                        // pageNo 3 and pageIndex 700 give "3 XYZ null 700 1", which opens page 3
                        // with its top at y 700, the left position unchanged and zoom 1.
                        retBookMark.Add("Page", pageNo + " XYZ null " + pageIndex + " 1");
                        kids.Insert(0, retBookMark);
                    }
                    else
                    {
                        kids = new ArrayList();
                        Hashtable retBookMark = new Hashtable();
                        retBookMark.Add("Title", name);
                        retBookMark.Add("Action", "GoTo");
                        retBookMark.Add("Page", pageNo + " XYZ null " + pageIndex + " 1");
                        kids.Add(retBookMark);
                        bookMark.Add("Kids", kids);
                    }
                    // The callers reset bookMarkFound and map it to 0 or -3.
                    bookMarkFound = true;
                    break;
                }
                ArrayList kids1 = (ArrayList)bookMark["Kids"];
                if (kids1 != null)
                {
                    AddChildBookMark(kids1, title, name, pageNo, pageIndex);
                }
            }
        }

        /// <summary>
        /// Inserts the new entry as the next sibling of the entry titled title, at i + 1 in the
        /// same list; for titles A, B, C and title B the list becomes A, B, new, C. Child lists are
        /// searched in the same depth-first way, and each list stops after one insertion.
        /// </summary>
        public void AddBookMark(ArrayList bookMarks, string title, string name, int pageNo, int pageIndex)
        {
            for (int i = 0; i < bookMarks.Count; i++)
            {
                Hashtable bookMark = (Hashtable)bookMarks[i];
                string bookMarkName = (string)bookMark["Title"];
                if (bookMarkName.Equals(title))
                {
                    Hashtable retBookMark = new Hashtable();
                    retBookMark.Add("Title", name);
                    retBookMark.Add("Action", "GoTo");
                    retBookMark.Add("Page", pageNo + " XYZ null " + pageIndex + " 1");                    
                    bookMarks.Insert(i+1, retBookMark);
                    bookMarkFound = true;
                    // Leaving the loop at once keeps it from visiting the entry just inserted at i
                    // + 1.
                    break;
                }
                ArrayList kids = (ArrayList)bookMark["Kids"];
                if (kids != null )
                {
                    AddBookMark(kids, title, name, pageNo, pageIndex);
                }
            }
        }

        /// <summary>
        /// Writes a copy of fileName to tempFileName with name added as the first child of the
        /// bookmark titled title. Returns 0 when the title was found and -3 when it was not; in
        /// that case the copy is still written with the old outline. It returns -2 for a page out
        /// of range or any exception, such as a wrong password or a missing file.
        /// </summary>
        public int AddChildOutLine(string fileName, string password, string title, string name, int pageNo, int pageIndex,string tempFileName)
        {
            int exitCode = -1;
            PdfReader reader = null;
            PelvivelTextSharp.text.Document document = null;
            PdfWriter writer = null;
            // bookMarkFound is an instance field shared with the recursive helpers, so it is
            // cleared before each search.
            this.bookMarkFound = false;
            try
            {
                byte[] bytesPassword = System.Text.Encoding.Default.GetBytes(password);
                reader = new PdfReader(fileName, bytesPassword);
                int numberOfPages = reader.NumberOfPages;
                // Pages are numbered from 1; a page of 0 or past the end returns -2 before any
                // bookmark is changed or the temporary file is created.
                if (pageNo == 0 || pageNo > numberOfPages)
                {
                    reader.Close();
                    return -2;
                }
                // The new document takes page 1's size and rotation. Each source page is drawn at
                // the origin of a new page as an imported template, so pages of another size get
                // page 1's box. Only page content is copied, not the annotations or form fields of
                // the source.
                document = new PelvivelTextSharp.text.Document(reader.GetPageSizeWithRotation(1));
                writer = PdfWriter.GetInstance(document, new FileStream(tempFileName, FileMode.Create));
                document.Open();
                PdfContentByte cb = writer.DirectContent;
                PdfImportedPage page;
                for (int i = 1; i <= numberOfPages; i++)
                {
                    page = writer.GetImportedPage(reader, i);
                    document.NewPage();
                    cb.AddTemplate(page, 0, 0);
                }
                // A file without bookmarks gives an empty list, so the search finds nothing and
                // the result is -3.
                ArrayList bookMarks = SimpleBookmark.GetBookmark(reader) ?? new ArrayList();


                AddChildBookMark(bookMarks, title, name, pageNo, pageIndex);

                // Outlines are set before the document closes, because the writer writes them out
                // when the document is closed in finally.
                writer.Outlines = bookMarks;
                if (this.bookMarkFound)
                {
                    exitCode = 0;
                }
                else
                {
                    exitCode = -3;
                }
            }
            catch (Exception)
            {
                exitCode = -2;
            }
            finally
            {
                // Cleanup runs after success and after exceptions; each object is closed only if
                // it was created.
                if (reader != null)
                    reader.Close();
                if (document != null)
                    document.Close();
                if (writer != null)
                    writer.Close();
            }
            return exitCode;
        }

        /// <summary>
        /// Makes the same copy and uses the same codes as AddChildOutLine, but inserts name as the
        /// next sibling of the entry titled title. A file with no bookmarks, or with an empty list,
        /// gets name as its only top-level entry. That case counts as found, so title does not
        /// matter then and the result is 0.
        /// </summary>
        public int AddOutLine(string fileName, string password, string title, string name, int pageNo, int pageIndex, string tempFileName)
        {
            int exitCode = -1;
            PdfReader reader = null;
            PelvivelTextSharp.text.Document document = null;
            PdfWriter writer = null;
            this.bookMarkFound = false;
            try
            {
                byte[] bytesPassword = System.Text.Encoding.Default.GetBytes(password);
                reader = new PdfReader(fileName, bytesPassword);
                int numberOfPages = reader.NumberOfPages;
                // Only 0 and numbers past the last page are rejected here, with -2 before the
                // output file is created.
                if (pageNo == 0 || pageNo > numberOfPages)
                {
                    reader.Close();
                    return -2;
                }
                document = new PelvivelTextSharp.text.Document(reader.GetPageSizeWithRotation(1));
                writer = PdfWriter.GetInstance(document, new FileStream(tempFileName, FileMode.Create));
                document.Open();
                PdfContentByte cb = writer.DirectContent;
                PdfImportedPage page;
                for (int i = 1; i <= numberOfPages; i++)
                {
                    page = writer.GetImportedPage(reader, i);
                    document.NewPage();
                    cb.AddTemplate(page, 0, 0);
                }
                ArrayList bookMarks = SimpleBookmark.GetBookmark(reader);
                if (bookMarks != null && bookMarks.Count > 0)
                {
                    AddBookMark(bookMarks, title, name, pageNo, pageIndex);
                }
                else
                {
                    bookMarks = new ArrayList();
                    Hashtable retBookMark = new Hashtable();
                    retBookMark.Add("Title", name);
                    retBookMark.Add("Action", "GoTo");
                    retBookMark.Add("Page", pageNo + " XYZ null " + pageIndex + " 1");
                    bookMarks.Add(retBookMark);
                    this.bookMarkFound = true;
                }
                writer.Outlines = bookMarks;

                if (this.bookMarkFound)
                {
                    exitCode = 0;
                }
                else
                {
                    exitCode = -3;
                }
            }
            catch (Exception)
            {
                exitCode = -2;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                if (document != null)
                    document.Close();
                if (writer != null)
                    writer.Close();
            }
            return exitCode;
        }

        public int VerifyPdf(string fileName, string password)
        {
            // Passing "0" for both filters checks every signature on every page with the same
            // codes: 1 unsigned, 0 valid, -1 a failed check, 2 an error.
            return VerifyPDFBySealType(fileName, password, "0", "0");
        }

        /// <summary>
        /// VerifyPdf's checks and codes, only for signatures whose ContactInfo is sealType (when it
        /// is not empty or "0") on the pages of mutiPages ("0" for all, as in GetSignNumberByType).
        /// </summary>
        public int VerifyPDFBySealType(string fileName, string password, string sealType, string mutiPages)
        {
            // Returns 1 when the file has no AcroForm or no signature reached the checks, and 0
            // when every checked signature passed. It returns -1 at the first failure, and 2 when
            // anything throws, such as a wrong password or an unparsable certificate in a store.
            try
            {
                // The current user's CA and Root certificates are converted to BouncyCastle form;
                // VerifyCertificates later checks each signer's chain against this list.
                X509Store store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection certificates = store.Certificates;
                Org.BouncyCastle.X509.X509CertificateParser chainCp = new Org.BouncyCastle.X509.X509CertificateParser();
                ArrayList bouncyCerts = new ArrayList();
                foreach (X509Certificate2 tempCert in certificates)
                {
                    Org.BouncyCastle.X509.X509Certificate tempX509 = chainCp.ReadCertificate(tempCert.RawData);
                    bouncyCerts.Add(tempX509);
                }
                store.Close();
                store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                certificates = store.Certificates;
                chainCp = new Org.BouncyCastle.X509.X509CertificateParser();
                foreach (X509Certificate2 tempCert in certificates)
                {
                    Org.BouncyCastle.X509.X509Certificate tempX509 = chainCp.ReadCertificate(tempCert.RawData);
                    bouncyCerts.Add(tempX509);
                }
                store.Close();
                bool isSigned = false;
                byte[] bytesPassword = System.Text.Encoding.Default.GetBytes(password);
                PdfReader reader = new PdfReader(fileName, bytesPassword);
                if (reader.AcroForm == null)
                {
                    reader.Close();
                    return 1;
                }
                ArrayList fields = reader.AcroForm.Fields;
                AcroFields af = reader.AcroFields;
                ArrayList names = af.GetSignatureNames();
                int exitCode = -1;
                for (int i = 0; i < fields.Count; i++)
                {
                    PelvivelTextSharp.text.pdf.PRAcroForm.FieldInformation info = (PelvivelTextSharp.text.pdf.PRAcroForm.FieldInformation)fields[i];
                    int Xref = info.Ref.Number;
                    string fieldName = info.Name;
                    // Fields whose names contain _QF_, _QRCode or _VIEW_ are passed over entirely.
                    if (!fieldName.Contains("_QF_") && !fieldName.Contains("_QRCode") && !fieldName.Contains("_VIEW_"))
                    {
                        // An unsigned field is skipped while nothing has been checked yet, but
                        // once a signature was checked, any later unsigned field ends the loop
                        // with -1. For fields empty1, sigA, empty2 with sigA valid: empty1 is
                        // skipped, sigA sets 0, and empty2 turns the result into -1.
                        if (!names.Contains(fieldName))
                        {
                            if (!isSigned)
                                continue;
                            else
                            {
                                exitCode = -1;
                                break;
                            }
                        }
                        // Fields filtered out by seal type or page are skipped before any
                        // signature work, so they neither count as checked nor fail.
                        if (!IsSealOfType(af, fieldName, sealType, mutiPages))
                            continue;
                        PdfPKCS7 pk = af.VerifySignature(fieldName);
                        DateTime signDate = pk.SignDate;
                        var signCertificates = pk.Certificates;
                        // Verify compares the signature's digest with the document bytes that the
                        // signature covers.
                        bool szVrf = pk.Verify();

                        ///2015/09/21新增
                        isSigned = true;
                        // isSigned is already set here, so a signature that fails a check below
                        // yields -1 rather than 1. SignatureCoversWholeDocument is false when
                        // bytes were appended after this signature's revision.
                        bool isCoverWholeDoc = af.SignatureCoversWholeDocument(fieldName);
                        if (!szVrf)
                        {
                            exitCode = -1;
                            break;
                        }
                        else if (PdfPKCS7.VerifyCertificates(signCertificates, bouncyCerts, null, signDate) != null)
                        {
                            exitCode = -1;
                            break;
                        }
                        else if (!isCoverWholeDoc)
                        {
                            exitCode = -1;
                            break;
                        }
                        else
                            exitCode = 0;
                    }
                }
                reader.Close();
                // Only signatures that reached the checks set isSigned, so a file whose signed
                // fields were all filtered out returns 1.
                if (!isSigned)
                    return 1;
                else
                    return exitCode;
            }
            catch (Exception)
            {
                return 2;
            }
        }

        /// <summary>
        /// Signs every pending entry of mergeSignInfos and returns all entries as XML inside one
        /// SignaturePdf element; an empty list gives only the opening and closing tags. Each entry
        /// is marked isSigned, so a second call only serialises. The first entry is signed from its
        /// own data. A later entry copies signContent from the first earlier entry with an
        /// identical signCert, and is signed itself only when none matches.
        /// </summary>
        public string getMergeInfo()
        {
            StringBuilder sb = new StringBuilder("");
            sb.Append("<SignaturePdf>");
            if (mergeSignInfos.Count > 0)
            {
                for (int i=0;i<mergeSignInfos.Count;i++)
                {
                    
                    SignatureInfo si =(SignatureInfo) mergeSignInfos[i];
                    if (!si.isSigned)
                    {
                        if (i==0)
                        {
                            // An entry that already holds signContent is marked signed without
                            // signing. Otherwise its base64 hashContent is passed to SignMsg
                            // together with the certificate decoded from signCert.
                            if (si.signContent.Length <= 0)
                            {
                                //以不绘图方式签名
                                byte[] noImageHash = Convert.FromBase64String(si.hashContent);
                                byte[] noImageSignCert = Convert.FromBase64String(si.signCert);
                                X509Certificate2 userCert = new X509Certificate2(noImageSignCert);
                                byte[] noImageSign = SignMsg(noImageHash, userCert, false);
                                //生成时间戳
                                if (si.timestampUrl != "")
                                {
                                    //转换为PKCS#7时间戳
                                    Org.BouncyCastle.Cms.CmsSignedData stampedData = new Org.BouncyCastle.Cms.CmsSignedData(noImageSign);
                                    // Only the first signer of the CMS structure is used: its
                                    // signature bytes go to GetTimestamp, and any attributes
                                    // returned replace all of that signer's unsigned attributes.
                                    // ReplaceSigners rebuilds the structure with that one signer,
                                    // so other signers are dropped. A null result leaves
                                    // noImageSign as SignMsg produced it.
                                    Org.BouncyCastle.Cms.SignerInformationStore signers = stampedData.GetSignerInfos();
                                    byte[] signature = null;
                                    Org.BouncyCastle.Cms.SignerInformation temp = null;
                                    foreach (Org.BouncyCastle.Cms.SignerInformation signer in signers.GetSigners())
                                    {
                                        temp = signer;
                                        break;
                                    }
                                    signature = temp.GetSignature();
                                    Org.BouncyCastle.Asn1.Asn1EncodableVector unauthAttr = GetTimestamp(signature, si.timestampUrl);
                                    if (unauthAttr != null)
                                    {
                                        Org.BouncyCastle.Asn1.Cms.AttributeTable unauthTable = new Org.BouncyCastle.Asn1.Cms.AttributeTable(unauthAttr);
                                        temp = Org.BouncyCastle.Cms.SignerInformation.ReplaceUnsignedAttributes(temp, unauthTable);
                                        System.Collections.IList temp1 = new System.Collections.ArrayList();
                                        temp1.Add(temp);
                                        stampedData = Org.BouncyCastle.Cms.CmsSignedData.ReplaceSigners(stampedData, new Org.BouncyCastle.Cms.SignerInformationStore(temp1));
                                        noImageSign = stampedData.GetEncoded();
                                    }
                                }
                                si.signContent = Convert.ToBase64String(noImageSign);
                            }
                            si.isSigned = true;
                        }
                        else
                        {
                            bool flag = false;
                            for (int j = 0; j < i; j++)
                            {
                                SignatureInfo oldsi = (SignatureInfo)mergeSignInfos[j];
                                // Matching compares the base64 certificate strings exactly.
                                // Entries A with cert X, B with cert Y and C with cert X give C
                                // the signContent of A, so C's own hashContent is not signed;
                                // SignMsg runs at most once per distinct certificate.
                                if (si.signCert.Equals(oldsi.signCert))
                                {
                                    si.signContent = oldsi.signContent;
                                    si.isSigned = true;
                                    flag = true;
                                    break;
                                }
                                
                            }
                            if (!flag)
                            {
                                // An unmatched later entry goes through the same steps as the
                                // first entry: sign the hash, optionally timestamp the first
                                // signer, and store the result as base64.
                                if (si.signContent.Length <= 0)
                                {
                                    //以不绘图方式签名
                                    byte[] noImageHash = Convert.FromBase64String(si.hashContent);
                                    byte[] noImageSignCert = Convert.FromBase64String(si.signCert);
                                    X509Certificate2 userCert = new X509Certificate2(noImageSignCert);
                                    byte[] noImageSign = SignMsg(noImageHash, userCert, false);
                                    //生成时间戳
                                    if (si.timestampUrl != "")
                                    {
                                        //转换为PKCS#7时间戳
                                        Org.BouncyCastle.Cms.CmsSignedData stampedData = new Org.BouncyCastle.Cms.CmsSignedData(noImageSign);
                                        Org.BouncyCastle.Cms.SignerInformationStore signers = stampedData.GetSignerInfos();
                                        byte[] signature = null;
                                        Org.BouncyCastle.Cms.SignerInformation oritemp = null;
                                        foreach (Org.BouncyCastle.Cms.SignerInformation signer in signers.GetSigners())
                                        {
                                            oritemp = signer;
                                            break;
                                        }
                                        signature = oritemp.GetSignature();
                                        Org.BouncyCastle.Asn1.Asn1EncodableVector unauthAttr = GetTimestamp(signature, si.timestampUrl);
                                        if (unauthAttr != null)
                                        {
                                            Org.BouncyCastle.Asn1.Cms.AttributeTable unauthTable = new Org.BouncyCastle.Asn1.Cms.AttributeTable(unauthAttr);
                                            oritemp = Org.BouncyCastle.Cms.SignerInformation.ReplaceUnsignedAttributes(oritemp, unauthTable);
                                            System.Collections.IList temp = new System.Collections.ArrayList();
                                            temp.Add(oritemp);
                                            stampedData = Org.BouncyCastle.Cms.CmsSignedData.ReplaceSigners(stampedData, new Org.BouncyCastle.Cms.SignerInformationStore(temp));
                                            noImageSign = stampedData.GetEncoded();
                                        }
                                    }
                                    si.signContent = Convert.ToBase64String(noImageSign);
                                }
                                si.isSigned = true;
                            }
                            
                        }
                    }                    
                    // Every entry is appended in list order whatever its state, so the XML keeps
                    // the order and count of mergeSignInfos.
                    sb.Append(si.ToString());
                }
            }
            sb.Append("</SignaturePdf>");
            return sb.ToString();
        }

        /// <summary>
        /// Embeds one prepared signature for each signature child of the SignaturePdf root in
        /// mergeInfo; each pass appends to the output of the pass before, and the last pass writes
        /// resulFilePath. If setReader fails on the first open, its non-zero code is returned
        /// unchanged. Otherwise the result is 0 on success, 6 when the exception message equals the
        /// fixed Chinese overflow text, and 5 for any other failure. XML with no signature children
        /// writes no file and returns 0.
        /// </summary>
        public int mergePdf(string fileName, string password, string mergeInfo, string resulFilePath)
        {
            int exitCode = setReader(fileName, password);
            if (exitCode != 0)
            {
                return exitCode;
            }
            try
            {
                // Intermediate files go in the directory named by the TEMP environment variable;
                // without that variable, DirectoryInfo throws and the result is 5.
                string tempPath = Environment.GetEnvironmentVariable("TEMP");
                DirectoryInfo dir = new DirectoryInfo(tempPath);
                string dirpath = dir.FullName;
                string tempStampFile = dirpath + "\\tempstampfile.pdf";
                string tempPdf = dirpath + "\\tempPdf.pdf";


                XmlDocument doc = new XmlDocument();
                doc.LoadXml(mergeInfo);
                XmlNodeList signatureNodes = doc.SelectNodes("/SignaturePdf/signature");
                for (int q = 0; q < signatureNodes.Count; q++)
                {
                    // Pass 0 writes tempPdf.pdf, or resulFilePath when there is only one node. A
                    // middle pass q reopens the previous output and writes that name with q
                    // appended. The last pass reopens the previous output and writes
                    // resulFilePath. With four nodes the files are tempPdf.pdf, then tempPdf.pdf1,
                    // then tempPdf.pdf12, then the result, since each suffix is added to the
                    // already suffixed name.
                    if(q>0&&q<signatureNodes.Count-1)
                    {
                        setReader(tempPdf,password);
                        tempPdf = tempPdf +q;
                        setFileStream(tempPdf);
                    }
                    else if(q>0&&q==signatureNodes.Count-1)
                    {
                        setReader(tempPdf,password);
                        setFileStream(resulFilePath);
                    }
                    else
                    {
                        if (signatureNodes.Count>1)
                        {
                            setFileStream(tempPdf);
                        }
                        else
                        {
                            setFileStream(resulFilePath);
                        }
                    }
                    XmlNode signatureNode = signatureNodes.Item(q);
                    // CreateSignature gets '\0' to keep the PDF version, tempStampFile as scratch
                    // space, and append set. Each signature is therefore added as a new revision,
                    // and earlier signed bytes are left unchanged.
                    stp = PdfStamper.CreateSignature(reader, fsPdf, '\0', tempStampFile, true);
                    sap = stp.SignatureAppearance;
                    X509Certificate2 userCert = new X509Certificate2(Convert.FromBase64String(signatureNode.SelectSingleNode("signCert").InnerText));
                    cp = new Org.BouncyCastle.X509.X509CertificateParser();
                    // The chain holds only the signer's certificate from signCert; no issuer
                    // certificates are added.
                    this.chain = new Org.BouncyCastle.X509.X509Certificate[1] { this.cp.ReadCertificate(userCert.RawData) };

                    XmlNode rect = signatureNode.SelectSingleNode("rect");
                    int rect_x = int.Parse(rect.SelectSingleNode("x").InnerText);
                    int rect_y = int.Parse(rect.SelectSingleNode("y").InnerText);
                    int rect_width = int.Parse(rect.SelectSingleNode("width").InnerText);

                    int page = int.Parse(signatureNode.SelectSingleNode("pageNo").InnerText);

                    // The rectangle is a square whose side is width, hanging down from the point
                    // x, y: x 100, y 500 and width 80 give corners 100,420 and 180,500. A missing
                    // node or non-integer text throws and ends the whole merge with 5.
                    PelvivelTextSharp.text.Rectangle rect2 = new PelvivelTextSharp.text.Rectangle(rect_x, rect_y - rect_width, rect_x + rect_width, rect_y);   //定义签名域位置

                    DateTime dtSign = DateTime.Parse(signatureNode.SelectSingleNode("dateTime").InnerText); //获取签名时间 写入签名图片
                    string strSignUserName = signatureNode.SelectSingleNode("signId").InnerText;//获取使用人 签名图片

                    int signRange =int.Parse(signatureNode.SelectSingleNode("mergeRange").InnerText);


                    MemoryStream ms = new MemoryStream(Convert.FromBase64String(signatureNode.SelectSingleNode("imageContent").InnerText));
                    Bitmap temp = new Bitmap(ms);
                    // The image is converted to the library's own image as PNG before the Bitmap
                    // and its stream are disposed, since GetInstance reads from the live Bitmap.
                    PelvivelTextSharp.text.Image tempImg = PelvivelTextSharp.text.Image.GetInstance(temp, System.Drawing.Imaging.ImageFormat.Png);
                    temp.Dispose();
                    ms.Dispose();

                    sap.SetVisibleSignature(rect2, page, sap.FieldName);
                    // SetCrypto gets no private key, only the chain, because the signature bytes
                    // arrive ready-made in the XML and are written in after PreClose.
                    sap.SetCrypto(null, this.chain, null, null);
                    sap.Reason = strSignUserName; //无字符串，有查找完就会显示在验证签名窗口
                    sap.Acro6Layers = true;
                    // An empty Layer2Text with GraphicAndDescription leaves the visible stamp as
                    // the seal image without description text.
                    sap.Layer2Text = "";
                    sap.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;

                    sap.SignatureGraphic = tempImg;

                    // The dictionary is tagged with the Adobe.PPKMS filter and the adbe.pkcs7.sha1
                    // subfilter. It takes its date from the appearance's SignDate and its name
                    // from the CN of the signer certificate.
                    PdfSignature dic = new PdfSignature(PdfName.ADOBE_PPKMS, PdfName.ADBE_PKCS7_SHA1);
                    dic.Date = new PdfDate(sap.SignDate);   //签名时间 
                    dic.Name = PdfPKCS7.GetSubjectFields(this.chain[0]).GetField("CN");//章的所有者
                    if (sap.Reason != null)
                        dic.Reason = sap.Reason;
                    if (sap.Location != null)
                        dic.Location = sap.Location;
                    sap.CryptoDictionary = dic;

                    int contentEstimated = 8000;  // 定义签名域的数据存储长度
                    //为书证流预留一个空间
                    Hashtable exc = new Hashtable();
                    // The reserved /Contents is a hex string: 8000 bytes take 16000 hex digits
                    // plus two angle brackets, 16002 in all. PreClose lays out the file with that
                    // gap and also receives the mergeRange value.
                    exc[PdfName.CONTENTS] = (contentEstimated * 2) + 2;
                    sap.PreClose(exc,true,signRange);

                    //填充到签名域
                    byte[] paddedSig = new byte[contentEstimated];
                    byte[] signContent = Convert.FromBase64String(signatureNode.SelectSingleNode("signContent").InnerText);
                    // signContent is zero-padded to 8000 bytes; a value longer than 8000 bytes
                    // makes Array.Copy throw, which ends the merge with 5. Decoding happens after
                    // PreClose, so bad base64 also fails only at this point.
                    System.Array.Copy(signContent, 0, paddedSig, 0, signContent.Length);

                    PdfDictionary dic2 = new PdfDictionary();
                    dic2.Put(PdfName.CONTENTS, new PdfString(paddedSig).SetHexWriting(true));
                    //close 表,在上下文构成pdf结构
                    sap.Close(dic2);

                    //关闭文档
                    reader.Close();
                    // The output stream is closed so that the next pass can open the file through
                    // setReader as its input.
                    fsPdf.Close();
                    GC.Collect();
                }
                exitCode = 0;
            }
            catch (Exception e)
            {
                string s = e.Message;
                // Only this exact message maps to 6, so the result depends on the language of the
                // runtime's exception messages.
                if(s== "算术运算中发生溢出或下溢。")
                {
                    exitCode = 6;
                }
                else
                {
                    exitCode = 5;
                }
            }
            finally
            {
                // Cleanup closes the reader field and the stream on every outcome. A second
                // sap.Close is then tried, any exception from it is discarded, and fsPdf is left
                // null.
                reader.Close();
                if (fsPdf != null)
                    fsPdf.Close();
                try
                {
                    //清理数据
                    PdfDictionary dic2 = new PdfDictionary();
                    dic2.Put(PdfName.CONTENTS,
                             new PdfString("123456").SetHexWriting(true));
                    sap.Close(dic2);
                }
                catch (Exception)
                {
                }
                fsPdf = null;
                GC.Collect();
            }
            return exitCode;
        }

        /// <summary>
        /// Classifies the form field whose object number equals xrefId, the kind of number getXerf
        /// returns. The codes are: 0 for a name containing Signature but not _QRCode, -3 for
        /// Signature with _QRCode, -7 for any name with _VIEW_, and -5 for other names. It returns
        /// -1 when no field has that number, -2 without an AcroForm, and -4 when opening or reading
        /// throws. Whether the field holds a signature value is not checked.
        /// </summary>
        public int IsSignature(string fileName, int xrefId, string password)
        {
            int exitCode = -1;
            PdfReader reader = null;
            byte[] bytesPassword = null;
            // An empty password is passed as null, so the file is opened without one.
            if (password != "")
            {
                bytesPassword = System.Text.Encoding.Default.GetBytes(password);
            }
            try
            {
                reader = new PdfReader(fileName, bytesPassword);
                AcroFields af = reader.AcroFields;
                ArrayList names = af.GetSignatureNames();

                //判断是否有签名域
                if (reader.AcroForm == null)
                {
                    exitCode = -2;//文件没有签名域
                    // Returning inside try still runs finally, which closes the reader.
                    return exitCode;
                }
                ArrayList fields = reader.AcroForm.Fields;

                for (int i = 0; i < fields.Count; i++)
                {
                    PelvivelTextSharp.text.pdf.PRAcroForm.FieldInformation info = (PelvivelTextSharp.text.pdf.PRAcroForm.FieldInformation)fields[i];
                    int Xref = info.Ref.Number;
                    string fieldName = info.Name;
                    if (Xref == xrefId)
                    {
                        // _VIEW_ is tested first, so "Signature_VIEW_1" gives -7 and not 0;
                        // Contains matches case-sensitively.
                        if (fieldName.Contains("_VIEW_"))
                        {
                            exitCode = -7;//与验证节点相关的印章图片(错误)
                            break;                            
                        }
                        else if (fieldName.Contains("Signature"))
                        {
                            if(fieldName.Contains("_QRCode"))
                            {
                                exitCode = -3;
                                break;
                            }
                            else
                            {
                                exitCode = 0;//符合要求的签名域引索
                                break;
                            }
                        }
                        else
                        {
                            exitCode = -5;//与验证节点相关的印章图片(错误)
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                exitCode = -4;//文件打开密码错误或文件已被破坏
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
            return exitCode;
        }

    }
}
