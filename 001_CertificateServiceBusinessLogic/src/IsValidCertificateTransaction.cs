/*
 * Reports whether a certificate of the current authority is valid, given its serial number. Run
 * calls RevokeCertificateTransaction.DoNecessaryActions on the found request before reading its
 * disposition. It then maps that disposition to a SigningCertDispositionId. When a revocation has
 * already taken effect, the stored reason is recorded in RevReason.
 */
using System;
using CertificateService.BusinessEntities;
using CertificateService.BusinessEntitiesCommon;
using CryptoPro.CertEncode;

namespace CertificateService.BusinessLogic
{
    public sealed class IsValidCertificateTransaction : CertScript
    {
        /// <summary>
        /// Stays at its default unless the revocation is effective at now.
        /// </summary>
        private RevocationReason revocationReason;
        private DateTimeOffset now;

        public RevocationReason RevReason
        {
            get { return this.revocationReason; }
        }

        public SigningCertDispositionId Run(string serialNumber)
        {
            var request = this.Current.FindRequestByCertificate(serialNumber);
            if (request == null)
            {
                return SigningCertDispositionId.NotFound;
            }

            var revokeTran = CertScript<RevokeCertificateTransaction>.Create(this.Current);
            revokeTran.DoNecessaryActions(request);

            var databaseDisposition = (DBDispositionId)request.Disposition;
            // Run and GetDisposition share one timestamp, so both compare against the same
            // instant.
            this.now = DateTimeOffset.UtcNow;

            if (databaseDisposition == DBDispositionId.Revoked)
            {
                if (request.RevokedEffectiveWhen != null)
                {
                    if (request.RevokedEffectiveWhen.Value <= now)
                    {
                        // Requires RevokedReason to be set for an effective revocation, or Value
                        // throws.
                        this.revocationReason = (RevocationReason)request.RevokedReason.Value;
                    }
                }
            }

            return GetDisposition(databaseDisposition, request.RevokedEffectiveWhen);
        }

        private SigningCertDispositionId GetDisposition(DBDispositionId id, DateTimeOffset? revokedEffectiveWhen)
        {
            switch (id)
            {
                case DBDispositionId.Issued:
                    // An issued, unrevoked certificate is valid.
                    return SigningCertDispositionId.Valid;
                case DBDispositionId.Revoked:
                    // A revocation time in the future, such as now plus one hour, yields
                    // NotValidYet and leaves the reason at its default. A revoked request with no
                    // time throws.
                    if (revokedEffectiveWhen == null)
                    {
                        throw new ArgumentOutOfRangeException("revokedEffectiveWhen", revokedEffectiveWhen, "Для отозванного сертификата должно быть указано время отзыва.");
                    }
                    if (revokedEffectiveWhen.Value > this.now)
                    {
                        return SigningCertDispositionId.NotValidYet;
                    }
                    return SigningCertDispositionId.RevokedOrExpired;
                // Denied requests are reported as not found, and any disposition without a case
                // here gives Error.
                case DBDispositionId.Denied:
                    return SigningCertDispositionId.NotFound;
                default:
                    return SigningCertDispositionId.Error;
            }
        }
    }
}
