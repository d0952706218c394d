// Stand-in for the outside library CryptoPro.CertEncode (not available here): the CA versions of an authority's certificates.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CryptoPro.CertEncode
{
    /// <summary>
    /// The CA versions of an authority, in certificate order.
    /// </summary>
    public class CertRevisionCollection : ReadOnlyCollection<CertRevision>
    {
        public CertRevisionCollection(IList<CertRevision> revisions)
            : base(revisions)
        {
        }
    }
}
