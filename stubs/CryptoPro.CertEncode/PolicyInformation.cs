// Stand-in for the outside library CryptoPro.CertEncode (not available here): one PolicyInformation of a certificate policies extension.
using System.Security.Cryptography;

namespace CryptoPro.CertEncode
{
    public class PolicyInformation
    {
        public PolicyInformation(Oid policyIdentifier)
        {
            this.PolicyIdentifier = policyIdentifier;
        }

        public Oid PolicyIdentifier { get; private set; }
    }
}
