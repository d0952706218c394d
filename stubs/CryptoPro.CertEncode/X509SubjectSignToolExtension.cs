// Stand-in for the outside library CryptoPro.CertEncode (not available here): the SubjectSignTool extension of Russian qualified certificates (1.2.643.100.111), a UTF8String.
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;

namespace CryptoPro.CertEncode
{
    public class X509SubjectSignToolExtension : X509Extension
    {
        public const string OidValue = "1.2.643.100.111";

        public X509SubjectSignToolExtension(string subjectSignTool)
            : base(OidValue, new DerUtf8String(subjectSignTool).GetDerEncoded(), false)
        {
        }
    }
}
