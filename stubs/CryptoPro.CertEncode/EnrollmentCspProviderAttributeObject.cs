// Stand-in for the outside library CryptoPro.CertEncode (not available here): the Microsoft enrollment CSP request attribute (1.3.6.1.4.1.311.13.2.2).
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;

namespace CryptoPro.CertEncode
{
    /// <summary>CSPProvider ::= SEQUENCE { keySpec INTEGER, cspName BMPString, signature BIT STRING }.</summary>
    public class EnrollmentCspProviderAttributeObject
    {
        public EnrollmentCspProviderAttributeObject(AsnEncodedData encodedData)
        {
            var name = Der.DecodeSequence(encodedData.RawData).Cast<Asn1Encodable>().FirstOrDefault(v => v.ToAsn1Object() is IAsn1String && !(v.ToAsn1Object() is DerBitString));
            this.CspName = name == null ? null : Der.GetString(name);
        }

        public string CspName { get; private set; }
    }
}
