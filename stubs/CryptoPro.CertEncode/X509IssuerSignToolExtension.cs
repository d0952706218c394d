// Stand-in for the outside library CryptoPro.CertEncode (not available here): the IssuerSignTool extension of Russian qualified certificates (1.2.643.100.112).
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;

namespace CryptoPro.CertEncode
{
    /// <summary>
    /// IssuerSignTool ::= SEQUENCE { signTool UTF8String, cATool UTF8String, signToolCert
    /// UTF8String, cAToolCert UTF8String }.
    /// </summary>
    public class X509IssuerSignToolExtension : X509Extension
    {
        public const string OidValue = "1.2.643.100.112";

        public X509IssuerSignToolExtension(string signTool, string caTool, string signToolCert, string caToolCert)
            : base(OidValue, new DerSequence(
                new DerUtf8String(signTool ?? string.Empty),
                new DerUtf8String(caTool ?? string.Empty),
                new DerUtf8String(signToolCert ?? string.Empty),
                new DerUtf8String(caToolCert ?? string.Empty)).GetDerEncoded(), false)
        {
        }
    }
}
