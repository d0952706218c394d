// Stand-in for the outside library CryptoPro.Configuration (not available here): the value of the private key usage period extension (2.5.29.16) in a template.
namespace CryptoPro.Configuration
{
    public class PkiCertTemplatePrivateKeyValidity : PkiTemplateExtensionValue
    {
        internal PkiCertTemplatePrivateKeyValidity(string oid, bool critical, string tag, byte[] value)
            : base(oid, critical, tag, value)
        {
        }
    }
}
