// Stand-in for the outside library CryptoPro.Configuration (not available here): the key usage of a certificate template: <KeyUsage>DigitalSignature, KeyEncipherment</KeyUsage>.
using System;
using System.Security.Cryptography.X509Certificates;

namespace CryptoPro.Configuration
{
    public class PkiKeyUsageValue
    {
        private readonly string flags;

        public PkiKeyUsageValue(string flags)
        {
            this.flags = flags ?? string.Empty;
        }

        /// <summary>Имена X509KeyUsageFlags через запятую (или число).</summary>
        public X509KeyUsageFlags GetFlags()
        {
            return this.flags.Trim().Length == 0 ? X509KeyUsageFlags.None : (X509KeyUsageFlags)Enum.Parse(typeof(X509KeyUsageFlags), this.flags, true);
        }
    }
}
