// Stand-in for the outside library CryptoPro.Configuration.Extensions (not available here): the (name, XML) rows a PKI policy is stored as.
using System.Collections.Generic;

namespace CryptoPro.Configuration.Extensions
{
    public static class PkiValueExtensions
    {
        public static KeyValuePair<string, string> ToStringPair(this PkiCertTemplate template)
        {
            return new KeyValuePair<string, string>(template.Name, template.ToXml());
        }

        public static KeyValuePair<string, string> ToStringPair(this PkiOidValue rdn)
        {
            return new KeyValuePair<string, string>(rdn.Name, rdn.ToXml());
        }

        public static KeyValuePair<string, string> ToStringPair(this PkiStringValue value)
        {
            return new KeyValuePair<string, string>(value.Name, value.ToXml());
        }
    }
}
