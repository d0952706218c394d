// Stand-in for the outside library CryptoPro.Native.CommonUtil (not available here): only the members the sources call.
namespace CryptoPro.Native.CommonUtil
{
    /// <summary>
    /// Object identifiers of the X.509 v3 certificate extensions (RFC 5280, id-ce).
    /// </summary>
    public static class X509Common
    {
        public const string OID_X509V3_CERT_EXT_KEY_USAGE = "2.5.29.37";
        public const string OID_X509V3_CERT_KEY_USAGE = "2.5.29.15";
        public const string OID_X509V3_CERT_POLICIES = "2.5.29.32";
        public const string OID_X509V3_CERT_POLICY_MAPPINGS = "2.5.29.33";
        public const string OID_X509V3_CERT_PRIVATEKEY_USAGE_PERIOD = "2.5.29.16";
        public const string OID_X509V3_CERT_SUBJECT_KEY_IDENTIFIER = "2.5.29.14";
    }
}
