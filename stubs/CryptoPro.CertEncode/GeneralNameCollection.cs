// Stand-in for the outside library CryptoPro.CertEncode (not available here): GeneralNames (RFC 5280) over BouncyCastle.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

namespace CryptoPro.CertEncode
{
    public class GeneralNameCollection : IEnumerable<GeneralName>
    {
        private readonly List<GeneralName> names = new List<GeneralName>();

        public GeneralNameCollection()
        {
        }

        internal GeneralNameCollection(GeneralNames names)
        {
            foreach (var name in names.GetNames())
            {
                this.names.Add(new GeneralName(name));
            }
        }

        public int Count
        {
            get { return this.names.Count; }
        }

        public void Add(GeneralName name)
        {
            this.names.Add(name);
        }

        public void AddRange(GeneralNameCollection names)
        {
            this.names.AddRange(names);
        }

        public IEnumerator<GeneralName> GetEnumerator()
        {
            return this.names.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        internal GeneralNames ToAsn1()
        {
            return new GeneralNames(this.names.Select(n => n.ToAsn1()).ToArray());
        }
    }
}
