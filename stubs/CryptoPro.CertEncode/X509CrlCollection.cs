// Stand-in for the outside library CryptoPro.CertEncode (not available here): a list of CRLs.
using System.Collections;
using System.Collections.Generic;
using CryptoPro.Native;

namespace CryptoPro.CertEncode
{
    public class X509CrlCollection : IEnumerable<X509Crl>
    {
        private readonly List<X509Crl> crls = new List<X509Crl>();

        public int Count
        {
            get { return this.crls.Count; }
        }

        public void Add(X509Crl crl)
        {
            Guard.IsNotNull(crl, "crl");
            this.crls.Add(crl);
        }

        public IEnumerator<X509Crl> GetEnumerator()
        {
            return this.crls.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
