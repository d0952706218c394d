// Stand-in for the outside library CryptoPro.CertEncode (not available here): the Microsoft Enroll Certtype extension (1.3.6.1.4.1.311.20.2), a BMPString template name.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;

namespace CryptoPro.CertEncode
{
    public class X509EnrollCertTypeExtension : X509Extension
    {
        public const string OidValue = "1.3.6.1.4.1.311.20.2";

        public X509EnrollCertTypeExtension(AsnEncodedData encodedData, bool critical)
            : base(OidValue, encodedData.RawData, critical)
        {
            this.CertificateTemplateName = Der.GetString(Der.Decode(encodedData.RawData));
        }

        public X509EnrollCertTypeExtension(string templateName, bool critical)
            : base(OidValue, new DerBmpString(templateName).GetDerEncoded(), critical)
        {
            this.CertificateTemplateName = templateName;
        }

        public string CertificateTemplateName { get; private set; }
    }
}
