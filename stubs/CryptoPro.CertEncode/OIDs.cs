// Stand-in for the outside library CryptoPro.CertEncode (not available here): only the members the sources call.
namespace CryptoPro.CertEncode
{
    public static class OIDs
    {
        public const string CertificateCspName = "1.3.6.1.4.1.311.13.2.2";
        public const string CertificateNameValuePair = "1.3.6.1.4.1.311.13.2.1";
        public const string CertificateTemplateOldName = "1.3.6.1.4.1.311.20.2";
        public const string NetEnterpriseClientInfo = "1.3.6.1.4.1.311.21.20";
        public const string NetEnterpriseOSVersion = "1.3.6.1.4.1.311.13.2.3";
    }
}
