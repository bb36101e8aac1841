// Replacement for CertUtils of the Net.Pkcs11Interop.PDF package, which is not served here: only the
// member SmartCardUtil calls, handing on to BouncyCastle.
using Org.BouncyCastle.X509;

namespace Net.Pkcs11Interop.PDF
{
    public static class CertUtils
    {
        public static X509Certificate ToBouncyCastleObject(byte[] certificate)
        {
            return new X509CertificateParser().ReadCertificate(certificate);
        }
    }
}
