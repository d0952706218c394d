using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CertificateService.BusinessEntities;
using CryptoPro.CertEncode;
using CryptoPro.Native;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// The certificates (and their chains) of the signing keys of the authority of a context.
    /// </summary>
    public class AuthorityCertificatesService
    {
        private static readonly TimeSpan ChainBuildTimeout = TimeSpan.FromSeconds(10);

        private readonly CertScriptContext context;

        public AuthorityCertificatesService(CertScriptContext context)
        {
            Guard.IsNotNull(context, "context");
            this.context = context;
        }

        public byte[] GetBackwardCrossCert(int certVersionId) { throw new NotImplementedException(); }
        public SigningCertDispositionId GetBackwardCrossCertState(int certVersionId, int signingCertCount) { throw new NotImplementedException(); }
        public byte[] GetForwardCrossCert(int certVersionId) { throw new NotImplementedException(); }
        public SigningCertDispositionId GetForwardCrossCertState(int certVersionId, int signingCertCount) { throw new NotImplementedException(); }
        /// <summary>
        /// The certificate of the signing key with this version; InvalidOperationException when the
        /// authority has none.
        /// </summary>
        public X509Certificate2 GetSignCert(int certVersionId)
        {
            SigningCert signingCert = this.context.Repository.GetSigningCert(this.context.Authority.AuthorityId, certVersionId);
            if (signingCert == null || signingCert.SstCertificate == null)
            {
                throw new InvalidOperationException(string.Format("Сертификат ЦС версии {0} не найден", certVersionId));
            }

            return signingCert.SstCertificate.X509Certificate;
        }

        public byte[] GetSignCertChain(int certVersionId) { throw new NotImplementedException(); }
        /// <summary>
        /// The chain of the signing certificate, the certificate itself first, as far as it builds
        /// in the machine context (at least the certificate); with includeCrls, the CRLs installed
        /// in the machine's CA store that the CAs above it signed. The CA's own CRLs are the caller's.
        /// </summary>
        public void GetSignCertChainCertCrlCollections(int certVersionId, bool includeCrls, out X509Certificate2Collection certs, out X509CrlCollection crls)
        {
            X509Certificate2 certificate = this.GetSignCert(certVersionId);
            certs = new X509Certificate2Collection();
            crls = new X509CrlCollection();

            X509Chain chain;
            X509Certificate2ExBuild.TryBuild(certificate, ChainBuildTimeout, out chain);
            if (chain == null || chain.ChainElements.Count == 0)
            {
                certs.Add(certificate);
                return;
            }

            foreach (X509ChainElement element in chain.ChainElements)
            {
                certs.Add(element.Certificate);
            }

            if (includeCrls)
            {
                using (var store = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine))
                {
                    foreach (X509Crl crl in X509StoreUtility.RetrieveCrlsFromStore(store))
                    {
                        if (certs.Cast<X509Certificate2>().Skip(1).Any(issuer => IsSignedBy(crl, issuer)))
                        {
                            crls.Add(crl);
                        }
                    }
                }
            }
        }

        private static bool IsSignedBy(X509Crl crl, X509Certificate2 issuer)
        {
            try
            {
                crl.Verify(issuer);
                return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        public byte[] GetSignCertCrlChain(int certVersionId) { throw new NotImplementedException(); }
    }
}
