// Stand-in for the outside library CryptoPro.CertEncode (not available here): the text of a string-valued otherName (e.g. a UPN, UTF8String).
using System.Security.Cryptography;

namespace CryptoPro.CertEncode
{
    public class UnicodeNameValueString
    {
        private readonly byte[] encoded;

        public UnicodeNameValueString(AsnEncodedData encodedData)
        {
            this.encoded = encodedData.RawData;
        }

        public string Decode()
        {
            return Der.GetString(Der.Decode(this.encoded));
        }
    }
}
