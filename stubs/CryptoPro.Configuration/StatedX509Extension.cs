// Stand-in for the outside library CryptoPro.Configuration (not available here): an extension of a request under processing, with its enabled state and origin.
using System.Security.Cryptography.X509Certificates;
using CryptoPro.Native;

namespace CryptoPro.Configuration
{
    public class StatedX509Extension : X509Extension
    {
        public StatedX509Extension(X509Extension extension, bool enabled, ExtensionOrigin origin)
            : base(Checked(extension).Oid, extension.RawData, extension.Critical)
        {
            this.Enabled = enabled;
            this.Origin = origin;
        }

        /// <summary>Войдет ли расширение в сертификат.</summary>
        public bool Enabled { get; set; }

        public ExtensionOrigin Origin { get; set; }

        private static X509Extension Checked(X509Extension extension)
        {
            Guard.IsNotNull(extension, "extension");
            return extension;
        }
    }
}
