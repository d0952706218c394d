// Stand-in for the outside library CryptoPro.Configuration (not available here): the extension origin the initial policy leaves on request extensions.
namespace CryptoPro.Configuration
{
    public static class CertServerExtensionOrigin
    {
        /// <summary>
        /// The origin of an extension that came in the request and no module has touched yet.
        /// </summary>
        public const ExtensionOrigin Init = ExtensionOrigin.Request;
    }
}
