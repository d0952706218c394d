/*
 * Registers a placeholder signing record for a renewal request and numbers it per authority. The
 * record has an empty blob and the renewing flag set. The import transaction clears that flag when
 * it completes a pending request.
 */
using System;
using System.Data.Objects;
using System.Linq;
using System.Linq.Expressions;

using CertificateService.BusinessEntities;
using CryptoPro.ComTypes;
using CryptoPro.Native;

namespace CertificateService.BusinessLogic
{
    using C = CryptoPro.Native.Guard;

    [CLSCompliant(false)]
    public class RenewingRequestTransaction : CertScript
    {
        public SigningCert RegisterRenewingRequest(Guid authPersonId)
        {
            C.IsNotNull(authPersonId, "authPersonId");

            var signingCert = new SigningCert();

            signingCert.AuthPerson =
                Current.Repository.AuthPersons.Single(ap => ap.AuthPersonId == authPersonId);
            // Placeholder usage; the import transaction overwrites it with the usage it is given.
            signingCert.KeyUsage = AuthorityKeyUsage.PublicKeyEncipherment;
            // The empty blob keeps this record out of the import's duplicate check, which skips
            // empty blobs.
            signingCert.RawSst = new byte[0];
            signingCert.CertVersionId = GetNextCertVersionId();
            signingCert.PrivateKeyVersionId = signingCert.CertVersionId;
            signingCert.RenewingRequest = true;

            // Added to the repository but not saved by this method.
            Current.Repository.AddToSigningCerts(signingCert);
            return signingCert;
        }

        /// <summary>
        /// Compiled once and shared by all instances; it selects every signing record whose
        /// authority person belongs to the given authority.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, Guid, IQueryable<SigningCert>> CompiledGetSigningCertsByAuthorityId =
            CompiledQuery.Compile<CertificateServiceRepository, Guid, IQueryable<SigningCert>>(
                (repository, authorityId) => repository.SigningCerts
                    .Where(n =>
                        n.AuthPerson.Authority.AuthorityId == authorityId));

        private short GetNextCertVersionId()
        {
            IQueryable<SigningCert> cs =
                CompiledGetSigningCertsByAuthorityId(
                    this.Current.Repository,
                    this.Current.Authority.AuthorityId);

            // Starting at -1 gives the first record of an authority id 0; with a highest id of 5
            // the next is 6, the same numbering the import transaction uses.
            int certVersionId = -1;

            SigningCert last = cs
                .OrderByDescending(x => x.CertVersionId)
                .FirstOrDefault();
            if (last != null)
            {
                certVersionId = last.CertVersionId;
            }

            return (short)(certVersionId + 1);
        }
    }
}
