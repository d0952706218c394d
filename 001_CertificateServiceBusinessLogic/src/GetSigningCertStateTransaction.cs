/*
 * Classifies a signing certificate of the current authority as New, CertExpired, CertRevoked or
 * Good. Both public methods load the certificate by version id and call the internal GetState:
 * GetState returns the disposition, and GetStatusCode returns the numeric status beside it. The
 * internal GetState first checks the validity window, then builds the chain through the
 * authority's navigator and checks it against the PKUP policy.
 */
using CryptoPro.CertEncode;
using CryptoPro.PkiValidator;
using System;
using System.Security.Cryptography.X509Certificates;

namespace CertificateService.BusinessLogic
{
    using BE = CertificateService.BusinessEntities;

    public class GetSigningCertStateTransaction : CertScript
    {
        public BE.SigningCertDispositionId GetState(int certVersionId)
        {
            var repository = this.Current.Repository;
            var authorityId = this.Current.Authority.AuthorityId;
            var signingCert = repository.GetSigningCert(authorityId, certVersionId);

            int status;
            return this.GetState(signingCert, out status);
        }

        public int GetStatusCode(int certVersionId)
        {
            var repository = this.Current.Repository;
            var authorityId = this.Current.Authority.AuthorityId;
            var signingCert = repository.GetSigningCert(authorityId, certVersionId);

            int status;
            GetState(signingCert, out status);
            return status;
        }

        internal BE.SigningCertDispositionId GetState(BE.SigningCert sc, out int signingCertStatus)
        {
            // A status of zero means there is no verification status, and it stays zero for New,
            // CertExpired and Good.
            signingCertStatus = 0;
            if (sc == null)
            {
                // A missing record is treated as a certificate that has not been issued yet.
                return BE.SigningCertDispositionId.New;
            }

            var certificate = sc.SstCertificate.X509Certificate;
            var now = DateTime.Now;
            // Either bound outside the window counts as expired, including a certificate that is
            // not yet valid.
            if (now < certificate.NotBefore || now > certificate.NotAfter)
            {
                return BE.SigningCertDispositionId.CertExpired;
            }

            // The chain builder below reads sc.AuthPerson.Authority, so that relation has to be
            // loaded first.
            sc.EnsureAuthPersonAuthorityLoaded();

            try
            {
                var navigator = this.Current.Navigator;
                X509Chain chain = AuthorityValidator.BuildChain(sc.AuthPerson.Authority, navigator, certificate, fIgnoreRenewCert: true);

                var pkupPolicyValidator = new ChainPKUPPolicyValidator(chain) { UseExtraStatus = true, SkipEndCert = false };
                // An unknown revocation state for the end certificate is tolerated. Any other
                // failure reports the validator's status code and CertRevoked.
                if (!pkupPolicyValidator.Verify(X509VerificationFlags.IgnoreEndRevocationUnknown))
                {
                    signingCertStatus = pkupPolicyValidator.VerificationStatus.StatusCode;
                    return BE.SigningCertDispositionId.CertRevoked;
                }

                return BE.SigningCertDispositionId.Good;
            }
            catch (Exception x)
            {
                // An exception while building or validating the chain is also reported as
                // CertRevoked, with the exception's HRESULT as the status code.
                signingCertStatus = System.Runtime.InteropServices.Marshal.GetHRForException(x);
                return BE.SigningCertDispositionId.CertRevoked;
            }
        }
    }
}
