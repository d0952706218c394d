// Stand-in for the outside library CryptoPro.Configuration (not available here): only the members the sources call.
using System.Collections.Specialized;
using System.Security.Cryptography.X509Certificates;

namespace CryptoPro.Configuration
{
    public interface IServerPolicy
    {
        StringCollection Attributes { get; }
        StringCollection Extensions { get; }
        StatedX509Extension GetCertificateExtension(string extensionNameOrOid);
        object GetCertificateProperty(string propertyName);
        string GetRequestAttribute(string attributeName);
        object GetRequestProperty(string propertyName);
        void SetCertificateExtension(X509Extension value);
        void SetCertificateExtensionState(string oid, bool critical, bool enable);
        void SetCertificateProperty(string propertyName, object propertyValue);
    }
}
