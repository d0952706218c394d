/*
 * Implements ICondition to fail when a CA certificate's chain cannot be accepted. The public
 * constructor binds a delegate that builds the chain for the given certificate with a ten-second
 * limit. Verify calls that delegate once and scans the returned statuses. For the first Revoked or
 * NotTimeValid entry it logs a matching pulse event and throws CryptographicException. If neither
 * status appears but the build reported failure, it logs and throws a third error.
 */
namespace CertificateService.BusinessLogic
{
    using System;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using BusinessEntities = CertificateService.BusinessEntities;
    using CertEncode = CryptoPro.CertEncode;
    using CertificateService.BusinessEntitiesCommon;
    using CryptoPro.Configuration;
    using System.Globalization;

    public class ChainStatusAllowabilityCondition : ICondition
    {
        #region private

        /// <summary>
        /// Returns whether the chain build succeeded, and outputs the chain statuses, which are
        /// null when no chain was produced.
        /// </summary>
        private delegate bool GetChainStatusDelegate(out X509ChainStatus[] status);

        private GetChainStatusDelegate getChainStatus;
        private string authority;
        private int certVersionId;


        private ChainStatusAllowabilityCondition(
            GetChainStatusDelegate getChainStatus, string authority, int certVersionId)
        {
            this.getChainStatus = getChainStatus;
            this.authority = authority;
            this.certVersionId = certVersionId;
        }

        public ChainStatusAllowabilityCondition(X509Certificate2 certificate, string authority, int certVersionId)
            : this((out X509ChainStatus[] status) => GetChainStatus(certificate, out status), authority, certVersionId)
        {
        }

        
        #endregion

        void ICondition.Verify()
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            // Formatted with the invariant culture so the id in messages and logs does not vary
            // with the thread culture.
            string certVersionId = this.certVersionId.ToString(ci);
            X509ChainStatus[] chainStatus;
            bool result = getChainStatus(out chainStatus);
            // Statuses are scanned before the build result is checked, so revocation or expiry
            // takes precedence. Example: a failed build whose statuses include Revoked throws the
            // revocation error, not the unchecked one.
            if (chainStatus != null)
            {
                foreach (var cs in chainStatus)
                {
                    // An equality test, not a flag test: only an entry whose flags are exactly
                    // Revoked matches here.
                    if (cs.Status == X509ChainStatusFlags.Revoked)
                    {
                        string msg = "Сертификат {0} в цепочке сертификатов ЦС {1} был отозван";
                        msg = string.Format(ci, msg, certVersionId, this.authority);
                        CryptographicException ex =
                            new CryptographicException(msg);
                        // The exception's full text is logged before it is thrown.
                        Logger.Instance.PulseCACertRevoked(this.authority, ex.ToString(), certVersionId);
                        throw ex;
                    }

                    if (cs.Status == X509ChainStatusFlags.NotTimeValid)
                    {
                        string msg = "Сертификат {0} в цепочке сертификатов ЦС {1} просрочен.";
                        msg = string.Format(ci, msg, certVersionId, this.authority);
                        CryptographicException ex =
                            new CryptographicException(msg);
                        Logger.Instance.PulseCACertExpired(this.authority, ex.ToString(), certVersionId);
                        throw ex;
                    }
                }

            }
            // Other statuses do not throw by themselves; they only matter when the build returned
            // false.
            if (!result)
            {
                string msg = "Не удалось проверить состояние сертификата {0} в цепочке сертификатов ЦС {1}";
                msg = string.Format(ci, msg, certVersionId, this.authority);
                Logger.Instance.PulseCACertRevocationNotchecked(this.authority, msg, certVersionId);
                throw new CryptographicException(msg);
            }


        }


        private static bool GetChainStatus(X509Certificate2 certificate, out X509ChainStatus[] status)
        {
            X509Chain chain = null;
            // Ten-second cap passed to TryBuild.
            var TimeoutMax = new TimeSpan(0, 0, 10);
            bool result = CertEncode.X509Certificate2ExBuild.TryBuild(certificate, TimeoutMax, out chain);
            // When TryBuild yields no chain, status is null and Verify skips the scan.
            status = (chain != null) ? chain.ChainStatus : null;
            return result;
        }

    }

    
}
