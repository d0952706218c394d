// Stand-in for the outside library CryptoPro.CertEncode (not available here): the Microsoft OS version request attribute (1.3.6.1.4.1.311.13.2.3), an IA5String.
using System.Security.Cryptography;

namespace CryptoPro.CertEncode
{
    public class OSVersionAttributeObject
    {
        public OSVersionAttributeObject(AsnEncodedData encodedData)
        {
            this.OSVersion = Der.GetString(Der.Decode(encodedData.RawData));
        }

        public string OSVersion { get; private set; }
    }
}
