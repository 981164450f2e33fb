// Facade: the PDF part of PelvivelTextSharp, handing on to the served iTextSharp.LGPLv2.Core port.
// src/ passes and receives Portable.BouncyCastle 1.9 types; the port uses BouncyCastle 2.x
// (extern alias bc2). Certificates cross by their encoding, private keys by PKCS#8.
// A few members that src/ calls are not in the port (PreClose with a merge range,
// MergeRangeStream, GetReAppearance, IsLastSignature, ExtractLastRevision, FileLength's use,
// a seal's graphic drawn over its whole widget): they are written here from what their callers need.
extern alias bc2;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using PelvivelTextSharp.text;
using P = iTextSharp.text.pdf;
using B1 = Org.BouncyCastle.X509.X509Certificate;
using B2 = bc2::Org.BouncyCastle.X509.X509Certificate;

namespace PelvivelTextSharp.text.pdf
{
    internal static class Bc
    {
        internal static B2 To2(B1 c)
        {
            return c == null ? null : new bc2::Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(c.GetEncoded());
        }

        internal static B1 To1(B2 c)
        {
            return c == null ? null : new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(c.GetEncoded());
        }

        internal static B2[] To2(B1[] c) { return c == null ? null : c.Select(To2).ToArray(); }
        internal static B1[] To1(B2[] c) { return c == null ? null : c.Select(To1).ToArray(); }

        internal static bc2::Org.BouncyCastle.Crypto.ICipherParameters To2(Org.BouncyCastle.Crypto.ICipherParameters key)
        {
            Org.BouncyCastle.Crypto.AsymmetricKeyParameter k = key as Org.BouncyCastle.Crypto.AsymmetricKeyParameter;
            if (k == null)
                return null;
            byte[] pkcs8 = Org.BouncyCastle.Pkcs.PrivateKeyInfoFactory.CreatePrivateKeyInfo(k).GetEncoded();
            return bc2::Org.BouncyCastle.Security.PrivateKeyFactory.CreateKey(pkcs8);
        }
    }

    public static class PdfName
    {
        public static readonly P.PdfName CONTENTS = P.PdfName.Contents;
        public static readonly P.PdfName V = P.PdfName.V;
        public static readonly P.PdfName ADOBE_PPKMS = P.PdfName.AdobePpkms;
        public static readonly P.PdfName ADBE_PKCS7_SHA1 = P.PdfName.AdbePkcs7Sha1;
        public static readonly P.PdfName CONTACTINFO = P.PdfName.Contactinfo;
    }

    public static class PdfAnnotation
    {
        public const int FLAGS_PRINT = P.PdfAnnotation.FLAGS_PRINT;
        public const int FLAGS_LOCKED = P.PdfAnnotation.FLAGS_LOCKED;
        public static readonly P.PdfName APPEARANCE_NORMAL = P.PdfAnnotation.AppearanceNormal;
    }

    public class PdfDictionary : P.PdfDictionary
    {
        public PdfDictionary() { }
        internal PdfDictionary(P.PdfDictionary other) { Merge(other); }
    }

    public class PdfString : P.PdfString
    {
        public PdfString(string value) : base(value) { }
        public PdfString(byte[] bytes) : base(bytes) { }
    }

    public class PdfDate : P.PdfDate
    {
        public PdfDate(DateTime d) : base(d) { }
    }

    public class PdfSignature : P.PdfSignature
    {
        public PdfSignature(P.PdfName filter, P.PdfName subFilter) : base(filter, subFilter) { }
    }

    public class PdfIndirectReference
    {
        internal readonly P.PdfIndirectReference Inner;
        internal PdfIndirectReference(P.PdfIndirectReference inner) { Inner = inner; }
        public int Number { get { return Inner.Number; } }
    }

    public class PdfImportedPage
    {
        internal readonly P.PdfImportedPage Inner;
        internal PdfImportedPage(P.PdfImportedPage inner) { Inner = inner; }
    }

    public class PdfContentByte
    {
        internal readonly P.PdfContentByte Inner;
        internal PdfContentByte(P.PdfContentByte inner) { Inner = inner; }
        public void AddTemplate(PdfImportedPage page, float x, float y) { Inner.AddTemplate(page.Inner, x, y); }
        public void AddTemplate(PdfImportedPage page, float a, float b, float c, float d, float e, float f) { Inner.AddTemplate(page.Inner, a, b, c, d, e, f); }
        public void AddImage(Image image) { Inner.AddImage(image.Inner); }
    }

    public class PdfWriter
    {
        internal readonly P.PdfWriter Inner;
        internal PdfWriter(P.PdfWriter inner) { Inner = inner; }

        public static PdfWriter GetInstance(Document document, Stream os)
        {
            document.Output = os;
            return new PdfWriter(P.PdfWriter.GetInstance(document, os));
        }

        public PdfIndirectReference PdfIndirectReference { get { return new PdfIndirectReference(Inner.PdfIndirectReference); } }
        public PdfContentByte DirectContent { get { return new PdfContentByte(Inner.DirectContent); } }
        public PdfImportedPage GetImportedPage(PdfReader reader, int pageNumber) { return new PdfImportedPage(Inner.GetImportedPage(reader, pageNumber)); }
        public ArrayList Outlines { set { Inner.Outlines = SimpleBookmark.ToPort(value); } }
        public void Close() { Inner.Close(); }
    }

    public class PdfFormField
    {
        internal readonly P.PdfFormField Inner;
        PdfFormField(P.PdfFormField inner) { Inner = inner; }

        public static PdfFormField CreateSignature(PdfWriter writer) { return new PdfFormField(P.PdfFormField.CreateSignature(writer.Inner)); }
        public int Flags { set { Inner.Flags = value; } }
        public string FieldName { set { Inner.FieldName = value; } }
        public int Page { set { Inner.Page = value; } }
        public void Put(P.PdfName key, PdfIndirectReference value) { Inner.Put(key, value.Inner); }
        public void SetWidget(iTextSharp.text.Rectangle rect, P.PdfName highlight) { Inner.SetWidget(rect, highlight); }
        public void SetAppearance(P.PdfName ap, P.PdfTemplate template) { Inner.SetAppearance(ap, template); }
    }

    public class PRAcroForm
    {
        public class FieldInformation
        {
            internal FieldInformation(string name, PdfIndirectReference reference) { Name = name; Ref = reference; }
            public string Name { get; private set; }
            public PdfIndirectReference Ref { get; private set; }
        }

        internal PRAcroForm(P.PrAcroForm inner)
        {
            Fields = new ArrayList(inner.Fields.Select(f => new FieldInformation(f.Name, new PdfIndirectReference(f.Ref))).ToList());
        }

        public ArrayList Fields { get; private set; }
    }

    public class PdfReader : P.PdfReader
    {
        public PdfReader(string filename, byte[] ownerPassword) : base(filename, ownerPassword) { }

        public new PRAcroForm AcroForm { get { return base.AcroForm == null ? null : new PRAcroForm(base.AcroForm); } }
        public new AcroFields AcroFields { get { return new AcroFields(base.AcroFields); } }
        public new Rectangle GetCropBox(int index) { return new Rectangle(base.GetCropBox(index)); }
        public new Rectangle GetPageSize(int index) { return new Rectangle(base.GetPageSize(index)); }
        public new Rectangle GetPageSizeWithRotation(int index) { return new Rectangle(base.GetPageSizeWithRotation(index)); }
    }

    public class AcroFields
    {
        internal readonly P.AcroFields Inner;
        internal AcroFields(P.AcroFields inner) { Inner = inner; }

        public ArrayList GetSignatureNames() { return new ArrayList(Inner.GetSignatureNames().ToList()); }
        public bool SignatureCoversWholeDocument(string name) { return Inner.SignatureCoversWholeDocument(name); }
        public float[] GetFieldPositions(string name) { return Inner.GetFieldPositions(name); }
        public bool RemoveField(string name) { return Inner.RemoveField(name); }

        public PdfPKCS7 VerifySignature(string name)
        {
            P.PdfPkcs7 pk = Inner.VerifySignature(name);
            return pk == null ? null : new PdfPKCS7(pk);
        }

        public PdfDictionary GetSignatureDictionary(string name)
        {
            P.PdfDictionary dic = Inner.GetSignatureDictionary(name);
            return dic == null ? null : new PdfDictionary(dic);
        }

        /// <summary>True for the signature of the latest revision, the one that covers the whole document.</summary>
        public bool IsLastSignature(string name)
        {
            return Inner.GetSignatureNames().Contains(name) && Inner.GetRevision(name) == Inner.TotalRevisions;
        }

        /// <summary>
        /// The document as it stood before the revision of this signature: the bytes up to the
        /// end of the revision that precedes it (its %%EOF and one end of line). Null when there is none.
        /// </summary>
        public Stream ExtractLastRevision(string name)
        {
            P.PdfDictionary dic = Inner.GetSignatureDictionary(name);
            Stream covered = Inner.ExtractRevision(name);
            if (dic == null || covered == null)
                return null;
            byte[] bytes;
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buffer = new byte[8192];
                int n;
                while ((n = covered.Read(buffer, 0, buffer.Length)) > 0)
                    ms.Write(buffer, 0, n);
                covered.Close();
                bytes = ms.ToArray();
            }
            int contentsStart = dic.GetAsArray(P.PdfName.Byterange).GetAsNumber(1).IntValue;
            byte[] eof = Encoding.ASCII.GetBytes("%%EOF");
            for (int i = Math.Min(contentsStart, bytes.Length) - eof.Length; i >= 0; i--)
            {
                int k = 0;
                while (k < eof.Length && bytes[i + k] == eof[k])
                    k++;
                if (k < eof.Length)
                    continue;
                int end = i + eof.Length;
                if (end < bytes.Length && bytes[end] == '\r')
                    end++;
                if (end < bytes.Length && bytes[end] == '\n')
                    end++;
                return new MemoryStream(bytes, 0, end, false);
            }
            return null;
        }
    }

    public class PdfStamper
    {
        internal readonly P.PdfStamper Inner;
        PdfSignatureAppearance appearance;

        readonly Stream output;

        PdfStamper(P.PdfStamper inner, PdfReader reader, Stream os) { Inner = inner; Reader = reader; output = os; }

        public PdfStamper(PdfReader reader, Stream os) : this(new P.PdfStamper(reader, os), reader, os) { }

        /// <summary>The signature is prepared in memory: the library's temp-file mode is not used.</summary>
        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
        {
            return new PdfStamper(P.PdfStamper.CreateSignature(reader, os, pdfVersion, null, append), reader, os);
        }

        public PdfReader Reader { get; private set; }
        public PdfWriter Writer { get { return new PdfWriter(Inner.Writer); } }
        public AcroFields AcroFields { get { return new AcroFields(Inner.AcroFields); } }

        public PdfSignatureAppearance SignatureAppearance
        {
            get
            {
                if (appearance == null && Inner.SignatureAppearance != null)
                    appearance = new PdfSignatureAppearance(Inner.SignatureAppearance, output);
                return appearance;
            }
        }

        public void AddAnnotation(PdfFormField annot, int page) { Inner.AddAnnotation(annot.Inner, page); }
        public PdfContentByte GetUnderContent(int pageNum) { return new PdfContentByte(Inner.GetUnderContent(pageNum)); }
        public void Close() { Inner.Close(); }
    }

    public class PdfSignatureAppearance
    {
        public enum SignatureRender { Description, NameAndDescription, GraphicAndDescription }

        public static readonly P.PdfName SELF_SIGNED = P.PdfSignatureAppearance.SelfSigned;

        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        internal readonly P.PdfSignatureAppearance Inner;
        readonly Stream output;
        Image signatureGraphic;

        internal PdfSignatureAppearance(P.PdfSignatureAppearance inner, Stream os) { Inner = inner; output = os; }

        /// <summary>How many leading bytes of the document MergeRangeStream gives.</summary>
        public int mergeRangeInfo;

        public DateTime SignDate { get { return Inner.SignDate; } set { Inner.SignDate = value; } }
        public string Reason { get { return Inner.Reason; } set { Inner.Reason = value; } }
        public string Location { get { return Inner.Location; } set { Inner.Location = value; } }
        public string Contact { get { return Inner.Contact; } set { Inner.Contact = value; } }
        public bool Acro6Layers { get { return Inner.Acro6Layers; } set { Inner.Acro6Layers = value; } }
        public string Layer2Text { get { return Inner.Layer2Text; } set { Inner.Layer2Text = value; } }
        public SignatureRender Render { set { Inner.Render = (P.PdfSignatureAppearance.SignatureRender)(int)value; } }
        public P.PdfDictionary CryptoDictionary { set { Inner.CryptoDictionary = value; } }
        public Stream RangeStream { get { return Inner.RangeStream; } }

        public Image SignatureGraphic
        {
            get { return signatureGraphic; }
            set { signatureGraphic = value; Inner.SignatureGraphic = value == null ? null : value.Inner; }
        }

        /// <summary>Setting the name makes a new invisible signature field of that name.</summary>
        public string FieldName
        {
            get { return Inner.FieldName; }
            set { Inner.SetVisibleSignature(new iTextSharp.text.Rectangle(0, 0), 1, value); }
        }

        public void SetVisibleSignature(iTextSharp.text.Rectangle pageRect, int page, string fieldName)
        {
            Inner.SetVisibleSignature(pageRect, page, fieldName);
        }

        public void SetCrypto(Org.BouncyCastle.Crypto.ICipherParameters privKey, B1[] certChain, object[] crlList, P.PdfName filter)
        {
            Inner.SetCrypto(Bc.To2(privKey), Bc.To2(certChain), crlList, filter);
        }

        public bool IsInvisible() { return Inner.IsInvisible(); }
        public P.PdfTemplate GetAppearance() { DrawSeal(); return Inner.GetAppearance(); }

        /// <summary>
        /// A seal drawn as src/ draws every seal (the graphic, an empty description) is the graphic
        /// alone, fitted to the whole widget from its lower-left corner. It goes into layer 2 before
        /// the library builds the appearance, which then keeps that layer as it is.
        /// </summary>
        void DrawSeal()
        {
            if (Layers[2] != null || signatureGraphic == null || Inner.Layer2Text != "" || Inner.IsInvisible()
                || Inner.Render != P.PdfSignatureAppearance.SignatureRender.GraphicAndDescription)
                return;
            // For GraphicAndDescription, iTextSharp itself splits the widget and puts the graphic
            // in one part and the description in the other. This stub instead fills the whole
            // widget with the graphic when the description is empty, scaled the same both ways.
            // For example, a 200 by 100 graphic in an 80 by 80 widget is scaled by 0.4 to 80 by
            // 40.
            iTextSharp.text.Image g = signatureGraphic.Inner;
            float scale = Math.Min(Inner.Rect.Width / g.Width, Inner.Rect.Height / g.Height);
            Inner.GetLayer(2).AddImage(g, g.Width * scale, 0, 0, g.Height * scale, 0, 0);
        }

        /// <summary>
        /// The appearance built anew from the current rectangle and SignatureGraphic; the layers
        /// the library caches are dropped before and after, so later calls build their own.
        /// </summary>
        public P.PdfTemplate GetReAppearance()
        {
            ResetLayers();
            DrawSeal();
            P.PdfTemplate t = Inner.GetAppearance();
            ResetLayers();
            return t;
        }

        /// <summary>The appearance layers n0 to n4 that the library caches.</summary>
        P.PdfTemplate[] Layers
        {
            get { return (P.PdfTemplate[])typeof(P.PdfSignatureAppearance).GetField("_app", Private).GetValue(Inner); }
        }

        void ResetLayers()
        {
            P.PdfTemplate[] app = Layers;
            for (int i = 0; i < app.Length; i++)
                app[i] = null;
            typeof(P.PdfSignatureAppearance).GetField("_frm", Private).SetValue(Inner, null);
        }

        /// <summary>
        /// With merge false this is the library's PreClose. With merge true the /ByteRange written
        /// into the signature dictionary covers exactly the first range bytes of the document, so
        /// that a signature made earlier over those bytes verifies.
        /// </summary>
        public void PreClose(Hashtable exclusionSizes, bool merge, int range)
        {
            System.util.NullValueDictionary<P.PdfName, int> sizes = new System.util.NullValueDictionary<P.PdfName, int>();
            foreach (DictionaryEntry e in exclusionSizes)
                sizes[(P.PdfName)e.Key] = (int)e.Value;
            DrawSeal();
            Inner.PreClose(sizes);
            if (!merge)
                return;
            Type t = typeof(P.PdfSignatureAppearance);
            byte[] bout = (byte[])t.GetField("_bout", Private).GetValue(Inner);
            int boutLen = (int)t.GetField("_boutLen", Private).GetValue(Inner);
            string text = Encoding.GetEncoding(28591).GetString(bout, 0, boutLen);
            // iTextSharp's own PreClose writes a /ByteRange that covers the whole file except the
            // /Contents hole. With merge true, this stub overwrites that array in place with one
            // covering only the first range bytes. It is padded with spaces to the old width,
            // trailing spaces included, so no offset moves: a range of 5000 gives [0 5000 5000 0].
            int start = text.IndexOf('[', text.LastIndexOf("/ByteRange", StringComparison.Ordinal));
            int end = text.IndexOf(']', start) + 1;
            while (bout[end] == ' ')
                end++;
            byte[] literal = Encoding.ASCII.GetBytes(("[0 " + range + " " + range + " 0]").PadRight(end - start));
            Array.Copy(literal, 0, bout, start, literal.Length);
        }

        /// <summary>After PreClose: the first mergeRangeInfo bytes of the document being signed.</summary>
        public Stream MergeRangeStream
        {
            get
            {
                byte[] head = new byte[mergeRangeInfo];
                Stream s = Inner.RangeStream;
                int done = 0, n;
                while (done < head.Length && (n = s.Read(head, done, head.Length - done)) > 0)
                    done += n;
                return new MemoryStream(head, 0, done, false);
            }
        }

        /// <summary>Writes the signed document and closes its output, so the document is written once.</summary>
        public void Close(P.PdfDictionary update)
        {
            try
            {
                Inner.Close(update);
            }
            finally
            {
                output.Close();
            }
        }
    }

    public class PdfPKCS7
    {
        internal readonly P.PdfPkcs7 Inner;
        internal PdfPKCS7(P.PdfPkcs7 inner) { Inner = inner; }

        public PdfPKCS7(Org.BouncyCastle.Crypto.ICipherParameters privKey, B1[] certChain, object[] crlList, string hashAlgorithm, bool hasRSAdata)
        {
            Inner = new P.PdfPkcs7(Bc.To2(privKey), Bc.To2(certChain), crlList, hashAlgorithm, hasRSAdata);
        }

        public static P.PdfPkcs7.X509Name GetSubjectFields(B1 cert) { return P.PdfPkcs7.GetSubjectFields(Bc.To2(cert)); }

        public static object[] VerifyCertificates(B1[] certs, ArrayList keystore, object[] crls, DateTime calendar)
        {
            return P.PdfPkcs7.VerifyCertificates(Bc.To2(certs), keystore.Cast<B1>().Select(Bc.To2).ToList(), crls, calendar);
        }

        public DateTime SignDate { get { return Inner.SignDate; } }
        public string Reason { get { return Inner.Reason; } }
        public B1[] Certificates { get { return Bc.To1(Inner.Certificates); } }
        public B1 SigningCertificate { get { return Bc.To1(Inner.SigningCertificate); } }
        public bool Verify() { return Inner.Verify(); }
        public void Update(byte[] buf, int off, int len) { Inner.Update(buf, off, len); }
        public byte[] GetAuthenticatedAttributeBytes(byte[] secondDigest, DateTime signingTime, byte[] ocsp) { return P.PdfPkcs7.GetAuthenticatedAttributeBytes(secondDigest, signingTime, ocsp); }
        public byte[] GetEncodedPKCS7(byte[] secondDigest, DateTime signingTime) { return Inner.GetEncodedPkcs7(secondDigest, signingTime); }
    }

    public interface ITSAClient
    {
        byte[] GetTimeStampToken(PdfPKCS7 caller, byte[] imprint);
    }

    public class TSAClientBouncyCastle : ITSAClient
    {
        readonly P.TsaClientBouncyCastle inner;
        public TSAClientBouncyCastle(string url) { inner = new P.TsaClientBouncyCastle(url); }
        public byte[] GetTimeStampToken(PdfPKCS7 caller, byte[] imprint) { return inner.GetTimeStampToken(caller == null ? null : caller.Inner, imprint); }
    }

    public static class PdfEncryption
    {
        public static byte[] DigestComputeHash(string algo, byte[] b) { return Org.BouncyCastle.Security.DigestUtilities.CalculateDigest(algo, b); }
    }

    /// <summary>Bookmarks as src/ sees them: an ArrayList of Hashtables, "Kids" an ArrayList.</summary>
    public static class SimpleBookmark
    {
        public static ArrayList GetBookmark(PdfReader reader) { return FromPort(P.SimpleBookmark.GetBookmark(reader)); }

        static ArrayList FromPort(IList<System.util.INullValueDictionary<string, object>> list)
        {
            if (list == null)
                return null;
            ArrayList result = new ArrayList();
            foreach (System.util.INullValueDictionary<string, object> map in list)
            {
                Hashtable h = new Hashtable();
                foreach (KeyValuePair<string, object> e in map)
                    h[e.Key] = e.Key == "Kids" ? FromPort((IList<System.util.INullValueDictionary<string, object>>)e.Value) : e.Value;
                result.Add(h);
            }
            return result;
        }

        internal static IList<System.util.INullValueDictionary<string, object>> ToPort(ArrayList list)
        {
            if (list == null)
                return null;
            List<System.util.INullValueDictionary<string, object>> result = new List<System.util.INullValueDictionary<string, object>>();
            foreach (Hashtable h in list)
            {
                System.util.NullValueDictionary<string, object> map = new System.util.NullValueDictionary<string, object>();
                foreach (DictionaryEntry e in h)
                    map[(string)e.Key] = (string)e.Key == "Kids" ? ToPort((ArrayList)e.Value) : e.Value;
                result.Add(map);
            }
            return result;
        }
    }
}
