/*
 * Imports a DER or Base64 certificate into the current authority's database. Run parses the blob,
 * finds its issuer through an X509 chain and looks for that issuer among the authority's signing
 * certificates. On a match the certificate is stored as issued; otherwise it is stored as
 * externally supplied, but only if foreign import is allowed. Each stored certificate gets a
 * public key entity and a request entity, written in one SaveChanges. CompatRequestId and
 * RequestId then report either the new request or the existing one matched by serial.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CertificateService.BusinessEntities;
using CertificateService.BusinessEntitiesCommon;
using CryptoPro.CertEncode;
using CryptoPro.Configuration;

namespace CertificateService.BusinessLogic
{
    public class ImportCertificateTransaction : CertScript
    {
        /// <summary>
        /// Set either after SaveChanges in CreateNewRequestAndCertificate or by a match in
        /// FindCertificateIdBySerial, including the match that makes the own-issuer path throw.
        /// </summary>
        public int CompatRequestId { get; private set; }

        public Guid RequestId { get; private set; }

        public void Run(bool importForeign, byte[] certificateBlob)
        {
            CertificateServiceRepository repository = this.Current.Repository;
            Authority ca = this.Current.Authority;

            var settings = this.Current.Settings;
            // Foreign import stays possible only while KraFlags holds the foreign-import flag (1),
            // whatever other flags it holds; without it the own-issuer path is forced.
            if ((settings.KraFlags & 1) == 0)
            {
                importForeign = false;
            }

            X509Certificate2 cert;
            try
            {
                // The constructor reads the same DER or Base64 forms as Import, which Mono refuses
                // (its X509Certificate2 is immutable). Unlike Import, it makes an empty certificate
                // of a null or empty blob, so that case is refused here.
                if (certificateBlob == null || certificateBlob.Length == 0)
                {
                    throw new ArgumentNullException("certificateBlob");
                }

                cert = new X509Certificate2(certificateBlob);
            }
            catch
            {
                throw new ArgumentException("The argument certificateBlob is not DER or BASE64 encoded.");
            }

            // A null issuer, or one that is not among the authority's signing certificates, sends
            // the certificate down the foreign path.
            var issuerCert = FindIssuer(cert);

            // SerialNumber is the hex string form and is compared as text with the stored serial.
            var serialNumber = cert.SerialNumber;
            bool certExist;

            SigningCert foundSC = null;
            if (issuerCert != null)
            {
                // Looked up by the issuer's raw bytes among this authority's signing certificates.
                foundSC = repository.GetSigningCert(ca, issuerCert.RawData);
            }

            if (null == foundSC)
            {
                if (!importForeign)
                {
                    var message = "Certificate is not signed by this CA and must be imported as foreign.";
                    throw new ArgumentException(message);
                }

                // Re-importing a foreign certificate already held is not an error; the properties
                // keep the existing request ids. Another issuer's certificate with the same serial
                // is a different certificate.
                certExist = FindCertificateIdBySerial(serialNumber, cert.GetCertHash());
                if (certExist)
                {
                    return;
                }

                CreateNewRequestAndCertificate(null, DBDispositionId.ExternallySupplied, cert);
            }
            else
            {
                // For the authority's own certificates, any request with this serial counts,
                // whatever its hash, and the import is refused.
                certExist = FindCertificateIdBySerial(serialNumber, null);
                if (certExist)
                {
                    var message = "Certificate already exist in CA.";
                    throw new ArgumentException(message);
                }

                CreateNewRequestAndCertificate(foundSC, DBDispositionId.Issued, cert);
            }
        }

        /// <summary>
        /// Returns the certificate itself when its own key verifies its signature, the chain's
        /// second element when that element's key verifies it, and null otherwise.
        /// </summary>
        private static X509Certificate2 FindIssuer(X509Certificate2 cert)
        {
            // The chain uses the machine context. The result of Build is ignored; only the
            // elements it found matter.
            var chain = new X509Chain(true);
            chain.Build(cert);

            // A single element means no issuer certificate was placed in the chain, so the
            // certificate is checked against its own key.
            if (chain.ChainElements.Count == 1)
            {
                try
                {
                    X509Utils.VerifyCertificateSignature(cert, cert.PublicKey);
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    return null;
                }
                return cert;
            }

            if (chain.ChainElements.Count > 1)
            {
                var issuer = chain.ChainElements[1].Certificate;
                try
                {
                    X509Utils.VerifyCertificateSignature(cert, issuer.PublicKey);
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    return null;
                }
                return issuer;
            }

            return null;
        }

        /// <summary>
        /// Fills the certificate columns of the request; sc is null for a foreign certificate.
        /// </summary>
        private static void CreateCertificateEntity(Request request, X509Certificate2 certificate, SigningCert sc)
        {
            request.SerialNumber = certificate.SerialNumber;
            request.RawCertificate = certificate.RawData;
            request.CertificateHash = certificate.GetCertHash();
            request.SigningCert = sc;
        }

        private static PubKey CreatePublicKeyEntity(X509Certificate2 certificate)
        {
            byte[] publicKey = certificate.GetPublicKey();
            return new PubKey
            {
                PublicKeyLength = X509KeyUtility.GetPublicKeyLength(certificate.PublicKey),
                PublicKeyAlgorithm = certificate.GetKeyAlgorithm(),
                RawPublicKeyAlgorithmParameters = certificate.GetKeyAlgorithmParameters(),
                RawPublicKey = publicKey,
            };
        }

        /// <summary>
        /// Returns the extension's hex key identifier as bytes, or null when the certificate has no
        /// such extension.
        /// </summary>
        private static byte[] GetSubjectKeyIdentifier(X509Certificate2 certificate)
        {
            X509SubjectKeyIdentifierExtension skiExt = X509SubjectKeyIdentifierExtensionUtils.GetSubjectKeyIdentifier(certificate);
            if (skiExt == null)
                return null;
            return CryptoPro.CertEncode.Hex.DecodeHexString(skiExt.SubjectKeyIdentifier);
        }

        private Request CreateRequestEntity(PubKey publicKey, X509Certificate2 certificate, DBDispositionId disposition)
        {
            var ca = this.Current.Authority;

            var subjectKeyId = GetSubjectKeyIdentifier(certificate);
            // The caller stands as requester too, as for a submitted request with no requester name
            // (EntityObjectBuilder).
            string callerName = System.Threading.Thread.CurrentPrincipal.Identity.Name;
            return new Request
            {
                Authority = ca,
                StatusCode = 0,
                Disposition = (int)disposition,
                DispositionMessage = (disposition == DBDispositionId.ExternallySupplied ? "foreign certificate imported" : "certificate imported"),
                SubmittedWhen = DateTimeOffset.UtcNow,
                ResolvedWhen = DateTimeOffset.UtcNow,
                RequesterName = callerName,
                CallerName = callerName,
                NotBefore = certificate.NotBefore,
                NotAfter = certificate.NotAfter,
                SubjectKeyIdentifier = subjectKeyId,
                CertificateName = new Name(certificate.SubjectName, DistinguishedNameEncodingSettings.ForceUtf8Unicode),
                PubKey = publicKey,
            };
        }

        /// <summary>
        /// The key entity is added before the request that references it. RequestId and
        /// CompatRequestId are read only after SaveChanges.
        /// </summary>
        private void CreateNewRequestAndCertificate(SigningCert sc, DBDispositionId disposition, X509Certificate2 cert)
        {
            var repository = this.Current.Repository;

            var publicKey = CreatePublicKeyEntity(cert);
            repository.AddToPublicKeys(publicKey);

            var request = CreateRequestEntity(publicKey, cert, disposition);
            repository.AddToRequests(request);

            CreateCertificateEntity(request, cert, sc);

            repository.SaveChanges();

            this.RequestId = request.RequestId;
            this.CompatRequestId = request.CompatRequestId;
        }

        /// <summary>
        /// Matching is by serial number within the current authority, and by the certificate hash
        /// when one is given, ignoring requests that have no certificate.
        /// </summary>
        private bool FindCertificateIdBySerial(string serial, byte[] certificateHash)
        {
            Authority ca = this.Current.Authority;
            var query = from request in this.Current.Repository.Requests
                        where request.Authority.AuthorityId == ca.AuthorityId
                        where request.RawCertificate != null
                        where request.SerialNumber == serial
                        where certificateHash == null || request.CertificateHash == certificateHash
                        select new { id = request.RequestId, cid = request.CompatRequestId };

            // The first match wins. Its ids are copied into the properties even when the caller
            // then throws.
            var ri = query.FirstOrDefault();
            if (ri == null)
                return false;

            this.RequestId = ri.id;
            this.CompatRequestId = ri.cid;
            return true;
        }
    }
}
