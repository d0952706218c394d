// Stand-in for the outside library CryptoPro.Cmc (not available here): the CMS (PKCS #7) layers wrapped around a PKCS #10 request.
using System.Collections.Generic;
using System.Security.Cryptography.Pkcs;

namespace CryptoPro.Cmc
{
    public class CmcSignedRequest
    {
        internal CmcSignedRequest(IList<SignedCms> foldedCms)
        {
            this.FoldedCms = foldedCms;
        }

        /// <summary>Вложенные друг в друга SignedData, начиная с внешнего.</summary>
        public IList<SignedCms> FoldedCms { get; private set; }
    }
}
