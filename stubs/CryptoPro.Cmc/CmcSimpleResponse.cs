// Stand-in for the outside library CryptoPro.Cmc (not available here): a simple CMC response (RFC 5272 4.1), a certs-only CMS SignedData.
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.CertEncode;

namespace CryptoPro.Cmc
{
    public class CmcSimpleResponse
    {
        private readonly List<byte[]> certificates = new List<byte[]>();

        private readonly List<byte[]> crls = new List<byte[]>();

        public void AddCertificateRange(X509Certificate2Collection certificates)
        {
            this.certificates.AddRange(certificates.Cast<X509Certificate2>().Select(c => c.RawData));
        }

        public void AddCrlRange(X509CrlCollection crls)
        {
            this.crls.AddRange(crls.Select(c => c.RawData));
        }

        /// <summary>ContentInfo SignedData без подписей; сертификаты в порядке добавления.</summary>
        public byte[] Encode()
        {
            return X509StorePkcs7.EncodeSignedData(null, null, this.certificates, this.crls);
        }
    }
}
