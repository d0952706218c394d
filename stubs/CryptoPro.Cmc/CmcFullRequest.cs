// Stand-in for the outside library CryptoPro.Cmc (not available here): a full CMC request (RFC 5272 PKIData) with its signed layers.
using System.Collections.Generic;
using System.Security.Cryptography.Pkcs;

namespace CryptoPro.Cmc
{
    public class CmcFullRequest
    {
        internal CmcFullRequest(PkiData pkiData, IDictionary<BodyPartPath, SignedCms> signedCmsCollection)
        {
            this.PkiData = pkiData;
            this.SignedCmsCollection = signedCmsCollection;
        }

        public PkiData PkiData { get; private set; }

        /// <summary>
        /// Все подписанные сообщения запроса: внешние (путь пустой) первыми, затем вложенные в
        /// cmsSequence (путь - их BodyPartID).
        /// </summary>
        public IDictionary<BodyPartPath, SignedCms> SignedCmsCollection { get; private set; }
    }
}
