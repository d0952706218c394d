// Stand-in for the outside library CryptoPro.CertEncode (not available here): only the members the sources call.
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

namespace CryptoPro.CertEncode
{
    /// <summary>
    /// The cryptographic providers this machine has: the RSA and DSS providers that Mono serves
    /// through RSACryptoServiceProvider / DSACryptoServiceProvider, under their Windows names and
    /// types.
    /// </summary>
    public static class CryptProvider
    {
        public const int PROV_RSA_FULL = 1;
        public const int PROV_DSS = 3;
        public const int PROV_RSA_SCHANNEL = 12;
        public const int PROV_DSS_DH = 13;
        public const int PROV_RSA_AES = 24;

        internal sealed class ProviderInfo
        {
            public ProviderInfo(string name, int type, bool isDefault)
            {
                this.Name = name;
                this.Type = type;
                this.IsDefault = isDefault;
            }

            public string Name { get; private set; }

            public int Type { get; private set; }

            public bool IsDefault { get; private set; }
        }

        internal static readonly ProviderInfo[] Providers =
        {
            new ProviderInfo("Microsoft Base Cryptographic Provider v1.0", PROV_RSA_FULL, false),
            new ProviderInfo("Microsoft Enhanced Cryptographic Provider v1.0", PROV_RSA_FULL, false),
            new ProviderInfo("Microsoft Strong Cryptographic Provider", PROV_RSA_FULL, true),
            new ProviderInfo("Microsoft RSA SChannel Cryptographic Provider", PROV_RSA_SCHANNEL, true),
            new ProviderInfo("Microsoft Enhanced RSA and AES Cryptographic Provider", PROV_RSA_AES, true),
            new ProviderInfo("Microsoft Base DSS Cryptographic Provider", PROV_DSS, true),
            new ProviderInfo("Microsoft Base DSS and Diffie-Hellman Cryptographic Provider", PROV_DSS_DH, false),
            new ProviderInfo("Microsoft Enhanced DSS and Diffie-Hellman Cryptographic Provider", PROV_DSS_DH, true),
        };

        /// <summary>
        /// The provider a machine uses by default for the type.
        /// </summary>
        public static string DefaultMachine(int providerType)
        {
            ProviderInfo info = Providers.FirstOrDefault(p => p.Type == providerType && p.IsDefault);
            if (info == null)
            {
                throw new CryptographicException(string.Format(CultureInfo.InvariantCulture, "Криптопровайдер типа {0} не установлен", providerType));
            }

            return info.Name;
        }

        public static int DeriveTypeFromName(string providerName)
        {
            ProviderInfo info = Find(providerName);
            if (info == null)
            {
                throw new CryptographicException(string.Format(CultureInfo.InvariantCulture, "Криптопровайдер \"{0}\" не установлен", providerName));
            }

            return info.Type;
        }

        /// <summary>
        /// The OID of the hash the provider signs with by default: SHA-256 for the RSA/AES
        /// provider, SHA-1 for the older ones.
        /// </summary>
        public static string GetDefaultHashAlgorithm(int providerType, string providerName)
        {
            int type = ResolveType(providerType, providerName);
            switch (type)
            {
                case PROV_RSA_AES:
                    return OidInfoFinder.GetHashOid(OidInfoFinder.CALG_SHA_256).Value;
                case PROV_RSA_FULL:
                case PROV_RSA_SCHANNEL:
                case PROV_DSS:
                case PROV_DSS_DH:
                    return OidInfoFinder.GetHashOid(OidInfoFinder.CALG_SHA1).Value;
                default:
                    throw new CryptographicException(string.Format(CultureInfo.InvariantCulture, "Криптопровайдер типа {0} не установлен", type));
            }
        }

        internal static bool IsRsa(int providerType)
        {
            return providerType == PROV_RSA_FULL || providerType == PROV_RSA_SCHANNEL || providerType == PROV_RSA_AES;
        }

        internal static bool IsDss(int providerType)
        {
            return providerType == PROV_DSS || providerType == PROV_DSS_DH;
        }

        /// <summary>
        /// The type given, or the type of the named provider when none is given.
        /// </summary>
        internal static int ResolveType(int providerType, string providerName)
        {
            if (providerType != 0)
            {
                return providerType;
            }

            return string.IsNullOrEmpty(providerName) ? PROV_RSA_FULL : DeriveTypeFromName(providerName);
        }

        private static ProviderInfo Find(string providerName)
        {
            return providerName == null
                ? null
                : Providers.FirstOrDefault(p => string.Equals(p.Name, providerName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
