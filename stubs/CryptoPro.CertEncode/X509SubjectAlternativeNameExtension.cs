// Stand-in for the outside library CryptoPro.CertEncode (not available here): the Subject Alternative Name extension (RFC 5280 4.2.1.6) over BouncyCastle.
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using X509Extension = System.Security.Cryptography.X509Certificates.X509Extension;

namespace CryptoPro.CertEncode
{
    public class X509SubjectAlternativeNameExtension : X509Extension
    {
        public const string OidValue = "2.5.29.17";

        public X509SubjectAlternativeNameExtension(GeneralNameCollection names, bool critical)
            : base(OidValue, names.ToAsn1().GetDerEncoded(), critical)
        {
            this.SubjectAlternativeName = names;
        }

        public X509SubjectAlternativeNameExtension(X509Extension encodedExtension, bool critical)
            : base(OidValue, encodedExtension.RawData, critical)
        {
            this.SubjectAlternativeName = new GeneralNameCollection(GeneralNames.GetInstance(Der.Decode(encodedExtension.RawData)));
        }

        public GeneralNameCollection SubjectAlternativeName { get; private set; }
    }
}
