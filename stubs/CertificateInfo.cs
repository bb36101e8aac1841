// Replacement for iTextSharp's CertificateInfo, which iTextSharp.LGPLv2.Core lacks: only the
// members SmartCardUtil calls, handing on to iTextSharp.LGPLv2.Core's PdfPkcs7.
using Org.BouncyCastle.X509;

namespace iTextSharp.text.pdf.security
{
    public static class CertificateInfo
    {
        public class X509Name
        {
            private readonly PdfPkcs7.X509Name _Name;

            public X509Name(PdfPkcs7.X509Name name)
            {
                _Name = name;
            }

            public string GetField(string name)
            {
                return _Name.GetField(name);
            }
        }

        public static X509Name GetSubjectFields(X509Certificate cert)
        {
            return new X509Name(PdfPkcs7.GetSubjectFields(cert));
        }

        public static X509Name GetIssuerFields(X509Certificate cert)
        {
            return new X509Name(PdfPkcs7.GetIssuerFields(cert));
        }
    }
}
