/*
 * IssuingCertScript is a base for scripts that issue a certificate for a stored Request. Its
 * outputs read the disposition, the message and the encoded certificate straight from Request, so
 * Request has to be set before they are read. CreateCmcResponseBuilder chooses the full CMC
 * builder only when OutFullCmc is set and the issuing service is ready; otherwise it chooses the
 * simple one. IssuingCertScript<T> creates the script through CertScript<T>.Create and then sets
 * IncludeCrls and OutFullCmc.
 */
namespace CertificateService.BusinessLogic
{
    using System.Diagnostics.Contracts;
    using CertificateService.BusinessEntities;
    using CertificateService.BusinessEntitiesCommon;
    using CryptoPro.ComTypes;
    using CryptoPro.Data;
    using CryptoPro.Native;
    using CertificateService.BusinessLogic.Properties;
    using System.Security.Cryptography.X509Certificates;
    using CryptoPro.CertEncode;
    using System.Data.Objects;

    public class IssuingCertScript : Script<CertScriptContext, CertificateServiceRepository>
    {
        public virtual ReqDispositionId RegDisposition
        {
            get { return Request.ReqDispositionId; }
        }

        public string DispositionMessage
        {
            get { return Request.DispositionMessage; }
        }

        // out parameters
        public byte[] EncodedCert
        {
            get { return Request.RawCertificate; }
        }

        /// <summary>
        /// The base never sets this; derived scripts do.
        /// </summary>
        public byte[] FullResponse { get; protected set; }

        // instance parameters
        internal bool IncludeCrls { get; set; }

        internal bool OutFullCmc { get; set; }

        // procedure's state
        internal Request Request { get; set; }

        // procedure's factory methods

        protected virtual ICertificateIssuingService CreateIssuingService()
        {
            // Builds the service over this script's context; overridable by derived scripts.
            return new CertificateIssuingService(base.Current);
        }

        /// <summary>
        /// A service that is passed in is reused; otherwise one is created only when OutFullCmc is
        /// set. Example: OutFullCmc is true but the service is not ready, so the simple builder is
        /// returned.
        /// </summary>
        protected virtual CmcResponseBuilder CreateCmcResponseBuilder(ICertificateIssuingService issuingService = null)
        {
            CmcResponseBuilder responseBuilder = null;
            if (this.OutFullCmc)
            {
                if (issuingService == null)
                    issuingService = CreateIssuingService();

                if (issuingService.IsReadyForIssuing)
                    responseBuilder = new CmcFullResponseBuilder(this.IncludeCrls, issuingService);
            }

            if (responseBuilder == null)
                responseBuilder = new CmcSimpleResponseBuilder(this.IncludeCrls);
            return responseBuilder;
        }
    }

    public class IssuingCertScript<T> where T : IssuingCertScript, new()
    {
        public static T Create(
            CertScriptContext current,
            bool includeCrls,
            bool outFullCmc)
        {
            Guard.IsNotNull(current, "current");
            T script = CertScript<T>.Create(current);
            script.IncludeCrls = includeCrls;
            script.OutFullCmc = outFullCmc;
            return script;
        }

        /// <summary>
        /// Uses the ambient CertScriptContext.Current. A non-null authority must equal its
        /// AuthorityName under Guard.AreEqual, and null skips the check.
        /// </summary>
        public static T Create(string authority, bool includeCrls, bool outFullCmc)
        {
            CertScriptContext current = CertScriptContext.Current;
            if (authority != null)
                Guard.AreEqual<string>(current.AuthorityName, authority, "authority");
            return IssuingCertScript<T>.Create(current, includeCrls, outFullCmc);
        }
    }
}
