// Stand-in for the outside library CryptoPro.Configuration (not available here): only the members the sources call.
using System.Collections.Specialized;

namespace CryptoPro.Configuration
{
    public interface IServerExit
    {
        StringCollection Attributes { get; }
        StringCollection Extensions { get; }
        StatedX509Extension GetCertificateExtension(string extensionNameOrOid);
        object GetCertificateProperty(string propertyName);
        string GetRequestAttribute(string attributeName);
        object GetRequestProperty(string propertyName);
    }
}
