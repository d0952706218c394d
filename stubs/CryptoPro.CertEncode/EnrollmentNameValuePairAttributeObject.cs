// Stand-in for the outside library CryptoPro.CertEncode (not available here): the Microsoft enrollment name-value pair attribute (1.3.6.1.4.1.311.13.2.1).
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;

namespace CryptoPro.CertEncode
{
    /// <summary>EnrollmentNameValuePair ::= SEQUENCE { name BMPString, value BMPString }.</summary>
    public class EnrollmentNameValuePairAttributeObject
    {
        public EnrollmentNameValuePairAttributeObject(AsnEncodedData encodedData)
        {
            Asn1Sequence pair = Der.DecodeSequence(encodedData.RawData);
            this.Name = Der.GetString(pair[0]);
            this.Value = Der.GetString(pair[1]);
        }

        public EnrollmentNameValuePairAttributeObject(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }

        public byte[] Encode()
        {
            return new DerSequence(new DerBmpString(this.Name), new DerBmpString(this.Value)).GetDerEncoded();
        }
    }
}
