using System.Security;
using System.Text;

namespace WeldaLia
{
    /// <summary>
    /// One pending or merged signature: where its seal stands, its image, the hash of the merge
    /// range and, once signed, its PKCS#7. ToString gives the signature element that mergePdf reads.
    /// </summary>
    public class SignatureInfo
    {
        public int x;
        public int y;
        public int width;
        public int pageNo;
        public int mergeRange;
        public string fieldName;
        public string dateTime;
        public string signId;
        public string imageContent;
        public string hashContent;
        public string signCert;
        public string signContent = "";
        public string timestampUrl;
        public bool isSigned;

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("<signature>");
            sb.Append("<signCert>").Append(signCert).Append("</signCert>");
            sb.Append("<rect><x>").Append(x).Append("</x><y>").Append(y).Append("</y><width>").Append(width).Append("</width></rect>");
            sb.Append("<pageNo>").Append(pageNo).Append("</pageNo>");
            sb.Append("<dateTime>").Append(SecurityElement.Escape(dateTime)).Append("</dateTime>");
            sb.Append("<signId>").Append(SecurityElement.Escape(signId)).Append("</signId>");
            sb.Append("<mergeRange>").Append(mergeRange).Append("</mergeRange>");
            sb.Append("<imageContent>").Append(imageContent).Append("</imageContent>");
            sb.Append("<signContent>").Append(signContent).Append("</signContent>");
            sb.Append("</signature>");
            return sb.ToString();
        }
    }
}
