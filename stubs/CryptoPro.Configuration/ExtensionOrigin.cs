// Stand-in for the outside library CryptoPro.Configuration (not available here): only the members the sources call.
namespace CryptoPro.Configuration
{
    /// <summary>
    /// Where an extension of a request came from. The value lives in bits 16-19 (0xF0000) of
    /// Extension.ExtensionSettings (CertServerPolicy masks it out and ORs it back), with the
    /// certsrv EXTENSION_ORIGIN_* numbers where there is one.
    /// </summary>
    public enum ExtensionOrigin
    {
        /// <summary>EXTENSION_ORIGIN_REQUEST; equal to BusinessEntitiesCommon.ExtensionSettings.Request.</summary>
        Request = 0x10000,

        /// <summary>EXTENSION_ORIGIN_POLICY: set or changed by a policy module.</summary>
        PolicyModule = 0x20000,
        FromPolicyModule = PolicyModule,

        /// <summary>EXTENSION_ORIGIN_SERVER: set by the server itself.</summary>
        Server = 0x40000,

        /// <summary>Rewritten by the request policy (UltimatePolicy, key usage of a CA certificate).</summary>
        RequestPolicy = 0x80000,
    }
}
