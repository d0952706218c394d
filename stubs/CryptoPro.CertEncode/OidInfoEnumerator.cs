// Stand-in for the outside library CryptoPro.CertEncode (not available here): only the members the sources call.
using System;
using System.Globalization;
using System.Security.Cryptography;

namespace CryptoPro.CertEncode
{
    public static class OidInfoEnumerator
    {
        /// <summary>
        /// The key length a new signing key of the provider gets: 2048 bits for RSA, 1024 for DSS.
        /// </summary>
        public static int GetDefaultKeyLength(CspParameters cspParameters)
        {
            if (cspParameters == null)
            {
                throw new ArgumentNullException("cspParameters");
            }

            int type = CryptProvider.ResolveType(cspParameters.ProviderType, cspParameters.ProviderName);
            if (CryptProvider.IsRsa(type))
            {
                return 2048;
            }

            if (CryptProvider.IsDss(type))
            {
                return 1024;
            }

            throw new CryptographicException(string.Format(CultureInfo.InvariantCulture, "Криптопровайдер типа {0} не установлен", type));
        }
    }
}
