// Stand-in for the outside library CryptoPro.CertEncode (not available here): one AccessDescription of an AIA extension.
using System.Security.Cryptography;

namespace CryptoPro.CertEncode
{
    public class AccessDescription
    {
        /// <summary>id-ad-caIssuers.</summary>
        public const string CAIssuersOid = "1.3.6.1.5.5.7.48.2";

        /// <summary>id-ad-ocsp.</summary>
        public const string OcspOid = "1.3.6.1.5.5.7.48.1";

        public AccessDescription(Oid accessMethod, GeneralName accessLocation)
        {
            this.AccessMethod = accessMethod;
            this.AccessLocation = accessLocation;
        }

        public Oid AccessMethod { get; private set; }

        public GeneralName AccessLocation { get; private set; }
    }
}
