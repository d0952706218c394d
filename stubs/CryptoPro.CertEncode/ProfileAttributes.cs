// Stand-in for the outside library CryptoPro.CertEncode (not available here): a requester profile, attribute values by OID.
using System;
using System.Collections;
using System.Collections.Generic;
using CryptoPro.Native;

namespace CryptoPro.CertEncode
{
    /// <summary>
    /// Профиль пользователя (CpRaRequesterProfile): значения атрибутов по OID (атрибуты имени,
    /// UPN, DNS, e-mail...). Несколько значений одного OID хранятся через '\n'.
    /// </summary>
    public class ProfileAttributes : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();

        public ProfileAttributes()
        {
        }

        public ProfileAttributes(DistinguishedNameDecoder decoder)
        {
            Guard.IsNotNull(decoder, "decoder");
            foreach (var rdn in decoder)
            {
                foreach (var attribute in rdn)
                {
                    this.Add(attribute.Key, attribute.Value);
                }
            }
        }

        /// <summary>Значение атрибута или null.</summary>
        public string this[string oid]
        {
            get
            {
                string result = null;
                foreach (var pair in this.values)
                {
                    if (string.Equals(pair.Key, oid, StringComparison.Ordinal))
                    {
                        result = result == null ? pair.Value : result + "\n" + pair.Value;
                    }
                }

                return result;
            }
        }

        public void Add(string oid, string value)
        {
            Guard.IsNotNullOrEmpty(oid, "oid");
            this.values.Add(new KeyValuePair<string, string>(oid, value ?? string.Empty));
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            return this.values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
