/*
 * Reads once, on first use of the class, whether distinguished names force UTF-8 encoding.
 */
using CryptoPro.Configuration;

namespace CertificateService.BusinessLogic
{
    public static class DistinguishedNameEncodingSettings
    {
        public static readonly bool ForceUtf8Unicode = PkiServiceState.ReadDistinguishedNameForceUtf8Encoding();
    }
}
