/*
 * Holds the per-script state for one certificate authority: the repository, a transaction, the
 * authority entity, its configuration navigator and its settings, plus helpers that check
 * certificates and locate a usable signing key. OpenAuthority has to run before the
 * authority-dependent members, because it begins the transaction and calls ReadAuthority, which
 * loads Authority, Navigator and Settings; DiscardChanges reloads all three. VerifyCertificate
 * checks a certificate against its request disposition in the database, its private key usage
 * period and its chain, and throws a distinct nested exception for each failure. FindSigningCert
 * matches the authority's signing certificates against a key service by thumbprint and keeps the
 * last hit in MemoryCache. FindOrAcquireSigningCert falls back to loading a key through
 * AcquirePrivateKeyTransaction when the settings allow it.
 */
namespace CertificateService.BusinessLogic
{
    using System;
    using System.Linq;
    using CertificateService.BusinessEntities;
    using CryptoPro.ComTypes;
    using CryptoPro.Data;
    using CryptoPro.CertEncode;
    using CryptoPro.Native;
    using BusinessEntities = CertificateService.BusinessEntities;
    using CertificateService.BusinessEntitiesCommon;
    using System.Security.Cryptography.X509Certificates;
    using CertificateService.BusinessLogic.Properties;
    using CryptoPro.ComTypes.Authority;
    using CryptoPro.ComTypes.CertificateRequest;
    using System.Runtime.Caching;
    using System.Data.Objects;

    public class CertScriptContext : ScriptContext<CertificateServiceRepository>
    {
        /// <summary>
        /// Common base for the failures VerifyCertificate throws, so a caller can catch all of them
        /// with one clause.
        /// </summary>
        public class CertScriptContextVerifyCertificateException : Exception { }

        public sealed class CertificateNotFoundInDatabaseException : CertScriptContextVerifyCertificateException { }

        public sealed class CertificateNotValidInDatabaseException : CertScriptContextVerifyCertificateException
        {
            /// <summary>
            /// Carries the database disposition that was found instead of Issued.
            /// </summary>
            public DBDispositionId CertStatus { get; set; }
        }

        public sealed class CertificatePrivateKeyNotTimeValidException : CertScriptContextVerifyCertificateException { }
        public sealed class CertificateChainNotValidException : CertScriptContextVerifyCertificateException
        {
            /// <summary>
            /// Carries the status entries of the chain build that failed.
            /// </summary>
            public X509ChainStatus[] ChainStatus { get; set; }
        }

        /// <summary>
        /// Value that FindSigningCert stores in MemoryCache: the signing certificate row id and its
        /// thumbprint, which is enough to retry the key service lookup without scanning every row.
        /// </summary>
        private class SigningCertDesc
        {
            public SigningCertDesc(Guid id, string thumbprint)
            {
                this.Id = id;
                this.Thumbprint = thumbprint;
            }

            public Guid Id { get; private set; }

            public string Thumbprint { get; private set; }
        }

        /// <summary>
        /// Factory used by the parameterless constructor; it wraps any failure to create the
        /// repository or the transaction in a ScriptContextException that names the step and keeps
        /// the inner exception.
        /// </summary>
        private class CertScriptContextFactory : ScriptContextFactory<CertificateServiceRepository>
        {
            public override CertificateServiceRepository CreateRepository()
            {
                try
                {
                    return base.CreateRepository();
                }
                catch (Exception exception)
                {
                    throw new ScriptContextException("Failed to create CertificateServiceRepository", exception);
                }
            }

            public override ITransactionContext CreateTransaction(CertificateServiceRepository repository)
            {
                try
                {
                    return base.CreateTransaction(repository);
                }
                catch (Exception exception)
                {
                    throw new ScriptContextException("Failed to create CertificateService transaction", exception);
                }
            }
        }

        /// <summary>
        /// Compiled once per process. Returns the authority's signing certificate with the highest
        /// CertVersionId whose UsingStatus shares at least one bit with keyUsageNum, or null.
        /// Example: if versions 1 and 2 are both flagged for the usage, version 2 is returned.
        /// Include loads AuthPerson together with the row.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, Guid, int, SigningCert> CompiledGetMaxCertVertionSigningCertWithKeyUsage = CompiledQuery.Compile(
                    (CertificateServiceRepository repository, Guid authorityId, int keyUsageNum) =>
                    repository.SigningCerts
                    .Include("AuthPerson")
                    .Where(sc => sc.AuthPerson.AuthorityId == authorityId)
                    .Where(sc => (sc.UsingStatus & keyUsageNum) > 0)
                    .OrderByDescending(sc => sc.CertVersionId)
                    .FirstOrDefault());

        public CertScriptContext()
            : base(new CertScriptContextFactory())
        { }

        public CertScriptContext(IScriptContextFactory<CertificateServiceRepository> factory)
            : base(factory)
        { }

        /// <summary>
        /// Hides the base Current to expose it typed; because of the as cast, the getter returns
        /// null when the current context is another ScriptContext subclass.
        /// </summary>
        public static new CertScriptContext Current
        {
            get { return ScriptContext<CertificateServiceRepository>.Current as CertScriptContext; }
            set { ScriptContext<CertificateServiceRepository>.Current = value; }
        }

        public string AuthorityName { get; private set; }

        public Authority Authority { get; private set; }

        public ConfigEntryNavigator Navigator { get; private set; }

        public InstanceSettings Settings { get; internal set; }

        /// <summary>
        /// When true, ReadAuthority creates a new Authority instead of loading one by name.
        /// </summary>
        private bool NewAuthorityEntity { get; set; }

        public override void Open()
        {
            try
            {
                base.Open();
            }
            catch (Exception exception)
            {
                throw new ScriptContextException("Failed to open CertificateServiceRepository", exception);
            }
        }

        /// <summary>
        /// After the base discards its changes, the authority, navigator and settings are read
        /// again, so they no longer hold state from the discarded work.
        /// </summary>
        public override void DiscardChanges()
        {
            base.DiscardChanges();
            this.ReadAuthority();
        }

        /// <summary>
        /// Returns the first request of the current authority that has a raw certificate with
        /// exactly this serial number, or null. Authority must already be set, so OpenAuthority has
        /// to run first.
        /// </summary>
        public Request FindRequestByCertificate(string serialNumber)
        {
            Guard.IsNotNullOrEmpty(serialNumber, "serialNumber");

            // Copied into a local so the query captures a plain Guid value and not the Authority
            // property.
            Guid authorityId = Authority.AuthorityId;
            return base.Repository.Requests
                .Where(r => r.Authority.AuthorityId == authorityId)
                .Where(r => r.RawCertificate != null)
                .Where(r => r.SerialNumber == serialNumber).FirstOrDefault();
        }

        /// <summary>
        /// The checks run in a fixed order: database disposition, then private key usage period,
        /// then chain. The first failure throws its matching exception; returning normally means
        /// all three checks passed.
        /// </summary>
        public void VerifyCertificate(X509Certificate2 certificate)
        {
            CertificateServiceRepository repo = this.Repository;
            //verification by sigining cert db state
            DBDispositionId status = repo.GetRequestDispositionByCertificate(certificate);
            if (status == DBDispositionId.NotFound)
                throw new CertificateNotFoundInDatabaseException();

            // Only Issued is accepted; every other known status throws with the status attached.
            if (status != DBDispositionId.Issued)
                throw new CertificateNotValidInDatabaseException()
                {
                    CertStatus = status
                };
            
            //verification by sigining cert date validity 
            var extension = certificate.Extensions["2.5.29.16"];
            // The extension is optional, and without it this check is skipped. Each bound is
            // optional as well: a NotBefore later than now fails, and so does a NotAfter earlier
            // than now.
            if (extension != null)
            {
                DateTimeOffset now = DateTimeOffset.Now;
                var pkusageExtension = new X509PrivateKeyUsagePeriodExtension(extension, extension.Critical);
                if ((pkusageExtension.NotBefore.HasValue
                    && pkusageExtension.NotBefore.Value > now)
                  || (pkusageExtension.NotAfter.HasValue
                    && pkusageExtension.NotAfter.Value < now))
                {
                    throw new CertificatePrivateKeyNotTimeValidException();
                }
            }

            //verification by sigining cert chain
            X509Chain certificateChain = new X509Chain(true);
            // The chain is built in the machine context. ExcludeRoot checks revocation for every
            // element except the root, and the other policy fields keep their defaults.
            certificateChain.ChainPolicy = new X509ChainPolicy()
            {
                RevocationFlag = X509RevocationFlag.ExcludeRoot //OCSP-implicit
            };

            if (!certificateChain.Build(certificate))
            {
                // The chain's status array goes into the exception so the caller can see which
                // checks failed.
                throw new CertificateChainNotValidException { ChainStatus = certificateChain.ChainStatus };
            }
        }

        /// <summary>
        /// Returns Invalid when auto-loading is 0, when the authority has no SignCert candidate, or
        /// when loading the key throws CryptographicException or AggregateException. Any other
        /// exception propagates.
        /// </summary>
        internal AcquiredSigningCertInfo FindOrAcquireSigningCert()
        {
            var info = FindSigningCert(CryptoPro.ComTypes.AuthorityKeyUsage.SignCert);
            if (info.IsValid)
                return info;

            Guard.IsExpressionNotNull(Settings, "current.Settings");
            if (Settings.KeyAutoLoading == 0)
                return AcquiredSigningCertInfo.Invalid;

            //Попытка загрузить ключ.
            Guard.IsExpressionNotNull(Repository, "Repository");
            Guard.IsExpressionNotNull(Authority, "Authority");
            // Picks the candidate with the highest CertVersionId, so the key of the newest
            // certificate version is the one loaded.
            var signCert = CompiledGetMaxCertVertionSigningCertWithKeyUsage.Invoke(Repository, Authority.AuthorityId,
                                                                                       (int)AuthorityKeyUsage.SignCert);
            if (signCert == null)
                return AcquiredSigningCertInfo.Invalid;
            try
            {
                var tran = CertScript<AcquirePrivateKeyTransaction>.Create(this);
                tran.Run(signCert.CertVersionId, null, AuthorityKeyUsage.SignCert, true, true);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return AcquiredSigningCertInfo.Invalid;
            }
            catch (AggregateException)
            {
                return AcquiredSigningCertInfo.Invalid;
            }

            // Searches again instead of building the result from signCert, so the registration id
            // comes from the key service after loading; the result can still be Invalid.
            return FindSigningCert(CryptoPro.ComTypes.AuthorityKeyUsage.SignCert);
        }

        /// <summary>
        /// Cache key per authority and key-usage flags, so different usages of one authority are
        /// cached separately.
        /// </summary>
        const string RegIdCacheKeyFormat = "RegId_{0}_{1}";

        /// <summary>
        /// Returns the first signing certificate of the current authority whose UsingStatus shares
        /// a bit with keyUsage and whose thumbprint the key service maps to a registration id of 0
        /// or more; otherwise it returns Invalid. MemoryCache.Default is process-wide, so the
        /// cached hit is shared by every context.
        /// </summary>
        internal AcquiredSigningCertInfo FindSigningCert(CryptoPro.ComTypes.AuthorityKeyUsage keyUsage)
        {
            Guard.IsExpressionNotNull(Authority, "Authority");
            
            var repo = Repository;

            //optimistic phase
            Guid authorityId = Authority.AuthorityId;
            int flags = (int)keyUsage;
            var cache = MemoryCache.Default;
            string cacheKey = String.Format(RegIdCacheKeyFormat, authorityId, flags);
            // Null when the entry is missing, has expired or is not a SigningCertDesc.
            var desc = cache[cacheKey] as SigningCertDesc;
            // Disposed in the finally block on every path, including the early returns.
            var client = new KeySrvClient();

            try
            {
                //confirm
                var signCerts = repo.SigningCerts.Where(i => i.AuthPerson.AuthorityId == authorityId)
                //optimistic
                .Where(i => (i.UsingStatus & flags) != 0);

                if (desc != null)
                {

                    var regId = client.KeyService.FindRegistrationIdByThumbprint(desc.Thumbprint, true, flags);
                    // A negative id means the key service has no key for this thumbprint, and the
                    // code falls through to the full scan.
                    if (regId >= 0)
                    {
                        var signCert = signCerts.FirstOrDefault(i => i.SigningCertId == desc.Id );
                       
                        // If the cached row no longer matches, the scan below runs, and a new hit
                        // overwrites the stale entry.
                        if (signCert != null)
                        {
                            return new AcquiredSigningCertInfo(regId, signCert);
                        }
                    }
                }

                //pesimistic
                foreach (var signCert in signCerts)
                {
                    var regId = client.KeyService.FindRegistrationIdByThumbprint(signCert.SstCertificate.X509Certificate.Thumbprint, true, flags);
                    if (regId >= 0)
                    {
                        // The sliding expiration keeps the entry alive for as long as it is read
                        // at least once an hour.
                        var policy = new CacheItemPolicy() { SlidingExpiration = TimeSpan.FromHours(1) };
                        desc = new SigningCertDesc(signCert.SigningCertId, signCert.SstCertificate.X509Certificate.Thumbprint);
                        cache.Set(cacheKey, desc, policy);
                        return new AcquiredSigningCertInfo(regId, signCert);
                    }
                }
            }
            finally
            {
                client.Dispose();
            }


            // Reached when there are no candidates or none of them has a key registered.
            return AcquiredSigningCertInfo.Invalid;
        }

        public void OpenAuthority(string authority)
        {
            this.OpenAuthority(authority, false);
        }

        /// <summary>
        /// The transaction begins before ReadAuthority, so the authority is read inside it.
        /// Logger.Register uses the Settings that ReadAuthority loads, so it has to come last.
        /// </summary>
        public void OpenAuthority(string authority, bool newAuthorityEntity)
        {
            NewAuthorityEntity = newAuthorityEntity;
            base.Transaction.Begin();

            // open authority
            this.AuthorityName = authority;
            this.ReadAuthority();

            int auditFilter = this.Settings.AuditFilter;
            int logLevel = this.Settings.LogLevel;
            Logger.Register(auditFilter, logLevel);

        }

        /// <summary>
        /// Guard rejects a null or empty AuthorityName. The navigator wraps the Authority and the
        /// settings come from the navigator, so all three are replaced together.
        /// </summary>
        private void ReadAuthority()
        {
            Guard.IsExpressionNotNullOrEmpty(this.AuthorityName, "this.AuthorityName");
            this.Authority = NewAuthorityEntity ? new Authority() : this.Repository.GetAuthority(this.AuthorityName);
            this.Navigator = new ConfigEntryNavigator(this.Authority);
            this.Settings = InstanceSettings.GetSettings(this.Navigator);
        }
    }

    /// <summary>
    /// Invalid is the default value: a null SigningCert and RegistrationId 0. IsValid looks only at
    /// SigningCert, so an id of 0 with a row counts as valid.
    /// </summary>
    internal struct AcquiredSigningCertInfo
    {
        public static readonly AcquiredSigningCertInfo Invalid = default(AcquiredSigningCertInfo);
        /// <summary>
        /// The chained this() initializes the struct before its auto-property setters run.
        /// </summary>
        public AcquiredSigningCertInfo(int registrationId, SigningCert signingCert)
            :this()
        {
            RegistrationId = registrationId;
            SigningCert = signingCert;
        }

        public SigningCert SigningCert { get; private set; }
        public int RegistrationId { get; private set; }        

        public bool IsValid
        {
            get { return SigningCert != null; }
        }
    }


}
