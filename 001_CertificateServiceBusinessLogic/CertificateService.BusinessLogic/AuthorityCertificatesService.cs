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
    /// The certificates of the signing keys of the authority of a context: by version, with their
    /// chains and CRLs, and the cross certificates between consecutive keys.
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

        /// <summary>
        /// The backward cross certificate of a version: the certificate for the key of the version
        /// before it, signed by this version's key; null when there is none.
        /// </summary>
        public byte[] GetBackwardCrossCert(int certVersionId)
        {
            X509Certificate2 crossCert = this.FindCrossCert(certVersionId, certVersionId - 1);
            return crossCert != null ? crossCert.RawData : null;
        }

        /// <summary>
        /// New when there is no backward cross certificate (the first version, the previous
        /// version uses the same key, or none is installed); otherwise whether it is in its
        /// validity period (Valid) or not (CertExpired).
        /// </summary>
        public SigningCertDispositionId GetBackwardCrossCertState(int certVersionId, int signingCertCount)
        {
            if (certVersionId >= signingCertCount)
            {
                return SigningCertDispositionId.New;
            }

            return GetCrossCertState(this.FindCrossCert(certVersionId, certVersionId - 1));
        }

        /// <summary>
        /// The forward cross certificate of a version: the certificate for the key of the version
        /// after it, signed by this version's key; null when there is none.
        /// </summary>
        public byte[] GetForwardCrossCert(int certVersionId)
        {
            X509Certificate2 crossCert = this.FindCrossCert(certVersionId, certVersionId + 1);
            return crossCert != null ? crossCert.RawData : null;
        }

        /// <summary>
        /// New when there is no forward cross certificate (the last version, the next version
        /// uses the same key, or none is installed); otherwise whether it is in its validity
        /// period (Valid) or not (CertExpired).
        /// </summary>
        public SigningCertDispositionId GetForwardCrossCertState(int certVersionId, int signingCertCount)
        {
            if (certVersionId + 1 >= signingCertCount)
            {
                return SigningCertDispositionId.New;
            }

            return GetCrossCertState(this.FindCrossCert(certVersionId, certVersionId + 1));
        }

        /// <summary>
        /// The certificate of the signing key with this version; null when the authority has none.
        /// </summary>
        public X509Certificate2 GetSignCert(int certVersionId)
        {
            SigningCert signingCert = this.context.Repository.GetSigningCert(this.context.Authority.AuthorityId, certVersionId);
            return signingCert != null && signingCert.SstCertificate != null ? signingCert.SstCertificate.X509Certificate : null;
        }

        /// <summary>
        /// The chain of the signing certificate (see GetSignCertChainCertCrlCollections) as a
        /// PKCS #7 without signatures.
        /// </summary>
        public byte[] GetSignCertChain(int certVersionId)
        {
            X509Certificate2Collection certs;
            X509CrlCollection crls;
            this.GetSignCertChainCertCrlCollections(certVersionId, false, out certs, out crls);

            var pkcs7 = new X509StorePkcs7();
            pkcs7.AddUnique(certs);
            return pkcs7.Encode();
        }

        /// <summary>
        /// The chain of the signing certificate, the certificate itself first, as far as it builds
        /// in the machine context (at least the certificate); with includeCrls, the CRLs installed
        /// in the machine's CA store that the CAs above it signed. The CA's own CRLs are the caller's.
        /// </summary>
        public void GetSignCertChainCertCrlCollections(int certVersionId, bool includeCrls, out X509Certificate2Collection certs, out X509CrlCollection crls)
        {
            X509Certificate2 certificate = this.GetRequiredSignCert(certVersionId);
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

        /// <summary>
        /// The chain of the signing certificate with the CRLs of its chain and the newest base and
        /// delta CRL that this version's key issued, as a PKCS #7 without signatures.
        /// </summary>
        public byte[] GetSignCertCrlChain(int certVersionId)
        {
            X509Certificate2Collection certs;
            X509CrlCollection crls;
            this.GetSignCertChainCertCrlCollections(certVersionId, true, out certs, out crls);

            var ownCrls = new X509CrlCollection();
            var properties = CertScript<GetCAPropertyTransaction>.Create(this.context);
            foreach (bool delta in new[] { false, true })
            {
                byte[] rawCrl = properties.FindLatestCrlRaw(certVersionId, delta);
                if (rawCrl.Length > 0)
                {
                    ownCrls.Add(new X509Crl(rawCrl));
                }
            }

            var pkcs7 = new X509StorePkcs7();
            pkcs7.AddUnique(certs);
            pkcs7.AddUnique(ownCrls);
            pkcs7.AddUnique(crls);
            return pkcs7.Encode();
        }

        private X509Certificate2 GetRequiredSignCert(int certVersionId)
        {
            X509Certificate2 certificate = this.GetSignCert(certVersionId);
            if (certificate == null)
            {
                throw new InvalidOperationException(string.Format("Сертификат ЦС версии {0} не найден", certVersionId));
            }

            return certificate;
        }

        /// <summary>
        /// The cross certificate that the key of one version issued for the key of another, as the
        /// CA administrator installs it in the machine's CA store: the name of the subject
        /// version, the issuer named by the issuing version, the subject version's public key, and
        /// a signature that the issuing version's key verifies; the one valid longest when there
        /// are several. Null when either version is missing, both share a key, or none is installed.
        /// </summary>
        private X509Certificate2 FindCrossCert(int issuerVersionId, int subjectVersionId)
        {
            if (issuerVersionId < 0 || subjectVersionId < 0)
            {
                return null;
            }

            CertificateServiceRepository repository = this.context.Repository;
            Guid authorityId = this.context.Authority.AuthorityId;
            SigningCert issuer = repository.GetSigningCert(authorityId, issuerVersionId);
            SigningCert subject = repository.GetSigningCert(authorityId, subjectVersionId);
            if (issuer == null || subject == null || issuer.SstCertificate == null || subject.SstCertificate == null
                || issuer.PrivateKeyVersionId == subject.PrivateKeyVersionId)
            {
                return null;
            }

            X509Certificate2 issuerCert = issuer.SstCertificate.X509Certificate;
            X509Certificate2 subjectCert = subject.SstCertificate.X509Certificate;
            using (var store = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Cast<X509Certificate2>()
                    .Where(c => c.SubjectName.RawData.SequenceEqual(subjectCert.SubjectName.RawData)
                        && c.IssuerName.RawData.SequenceEqual(issuerCert.SubjectName.RawData)
                        && IsSameKey(c.PublicKey, subjectCert.PublicKey)
                        && IsSignedBy(c, issuerCert.PublicKey))
                    .OrderByDescending(c => c.NotAfter)
                    .FirstOrDefault();
            }
        }

        private static SigningCertDispositionId GetCrossCertState(X509Certificate2 crossCert)
        {
            if (crossCert == null)
            {
                return SigningCertDispositionId.New;
            }

            // Local time, as X509Certificate2 reports NotBefore and NotAfter.
            DateTime now = DateTime.Now;
            return now < crossCert.NotBefore || now > crossCert.NotAfter
                ? SigningCertDispositionId.CertExpired
                : SigningCertDispositionId.Valid;
        }

        private static bool IsSameKey(PublicKey first, PublicKey second)
        {
            return first.Oid.Value == second.Oid.Value && first.EncodedKeyValue.RawData.SequenceEqual(second.EncodedKeyValue.RawData);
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

        private static bool IsSignedBy(X509Certificate2 certificate, PublicKey issuerKey)
        {
            try
            {
                X509Utils.VerifyCertificateSignature(certificate, issuerKey);
                return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }
}
