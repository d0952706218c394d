// Stand-in for the outside library CryptoPro.Configuration (not available here): only the members the sources call.
namespace CryptoPro.Configuration
{
    public static class CertServerExtensionOrigin
    {
        /// <summary>
        /// The extension arrived in the request (TemplatePolicy treats only these as request
        /// values), the origin InitialPolicy calls ExtensionOrigin.Request.
        /// </summary>
        public const ExtensionOrigin Init = ExtensionOrigin.Request;
    }
}
