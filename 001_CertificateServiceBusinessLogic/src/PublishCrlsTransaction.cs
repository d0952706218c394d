/*
 * Issues and publishes certificate revocation lists, base and delta, for a certificate authority,
 * with one set per signing certificate, and stores them as repository rows. Each entry point
 * checks the license and builds a next-update strategy from two scheduler tasks. For each signing
 * certificate it then creates a mediator that hands repository data, settings, a fixed current
 * time, a CRL number and signing to a CRL production line. The resulting rows are saved first and
 * then propagated to the certificate store and to file URLs, after which exit modules are
 * notified. Nested adapters present repository entities and certificates through the interfaces
 * the production line consumes.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Transactions;
using CertificateService.BusinessEntities;
using CertificateService.BusinessEntitiesCommon;
using CertificateService.BusinessLogic.Properties;
using CertificateService.CrlIssuer;
using CryptoPro.CertEncode;
using CryptoPro.ComTypes;
using CryptoPro.Configuration;
using CryptoPro.Native;
using CryptoPro.Schedule;
using X509ChainStatusFlags = System.Security.Cryptography.X509Certificates.X509ChainStatusFlags;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Every entry point works against the context exposed as Current: its repository, authority,
    /// settings, navigator and ambient transaction.
    /// </summary>
    public class PublishCrlsTransaction : CertScript
    {
        #region Inner classes
        /// <summary>
        /// Presents a revoked request as a row for the CRL issuer. The revocation-effective time,
        /// reason, revocation time and NotAfter must already be set on the request, because each
        /// property reads the nullable field through .Value and throws InvalidOperationException
        /// when it is empty.
        /// </summary>
        internal class RevokedCertificateRowAdapter : IRevokedCertificateRow
        {
            private Request request;

            public RevokedCertificateRowAdapter(Request request)
            {
                this.request = request;
            }

            public DBDispositionId DBDisposition
            {
                get { return request.DBDisposition; }
            }

            /// <summary>
            /// The CRL entry date comes from the effective revocation time, not from RevokedWhen,
            /// which is exposed separately.
            /// </summary>
            public DateTimeOffset RevocationDate
            {
                get { return request.RevokedEffectiveWhen.Value; }
            }

            public int RevokedReason
            {
                get { return request.RevokedReason.Value; }
            }

            public DateTimeOffset RevokedWhen
            {
                get { return request.RevokedWhen.Value; }
            }

            public DateTimeOffset NotAfter
            {
                get { return request.NotAfter.Value; }
            }

            /// <summary>
            /// The serial number is stored as hex text, and the decoded bytes are returned in
            /// reverse order. For example, if the text decodes to {0x01, 0xA2}, the caller receives
            /// {0xA2, 0x01}.
            /// </summary>
            public byte[] GetSerialNumber()
            {
                byte[] serialNumberBytes = Hex.DecodeHexString(request.SerialNumber);
                Array.Reverse(serialNumberBytes);
                return serialNumberBytes;
            }
        }

        /// <summary>
        /// Wraps a Crl entity as ICrlRow, and every setter writes straight into the entity. Rows
        /// built without a repository (the query results below) get a no-op AcceptChanges, so their
        /// edits persist only through some later save of the same repository.
        /// </summary>
        internal class CrlRowAdapter : ICrlRow
        {
            private Crl crl;
            private CertificateServiceRepository repository;

            public CrlRowAdapter(Crl crl)
            {
                this.crl = crl;
            }

            public CrlRowAdapter(Crl crl, CertificateServiceRepository repository)
            {
                this.crl = crl;
                this.repository = repository;
            }

            public Guid RowId
            {
                get { return crl.RowId; }
                set { crl.RowId = value; }
            }

            public int CrlNumber
            {
                get { return crl.Number; }
                set { crl.Number = value; }
            }

            /// <summary>
            /// A positive MinBase also marks the row as a delta. Zero or a negative value leaves
            /// IsDelta untouched, so this setter never clears the flag. Elsewhere in the class a
            /// row counts as a delta whenever MinBase != 0.
            /// </summary>
            public int MinBase
            {
                get { return crl.MinBase; }
                set
                {
                    crl.MinBase = value;
                    if (value > 0)
                    {
                        crl.IsDelta = 1;
                    }
                }
            }

            public int Count
            {
                get { return crl.EntryCount; }
                set { crl.EntryCount = value; }
            }

            public DateTimeOffset ThisUpdate
            {
                get { return crl.ThisUpdate; }
                set { crl.ThisUpdate = value; }
            }

            public DateTimeOffset NextUpdate
            {
                get { return crl.NextUpdate; }
                set { crl.NextUpdate = value; }
            }

            public DateTimeOffset ThisPublish
            {
                get { return crl.ThisPublish; }
                set { crl.ThisPublish = value; }
            }

            public DateTimeOffset NextPublish
            {
                get { return crl.NextPublish; }
                set { crl.NextPublish = value; }
            }

            public DateTimeOffset? Effective
            {
                get { return crl.Effective; }
                set { crl.Effective = value; }
            }

            public DateTimeOffset PropagationComplete
            {
                get { return crl.PropagationComplete; }
                set { crl.PropagationComplete = value; }
            }

            public DateTimeOffset? LastPublished
            {
                get { return crl.LastPublished; }
                set { crl.LastPublished = value; }
            }

            public int PublishAttempts
            {
                get { return crl.PublishAttempts; }
                set { crl.PublishAttempts = value; }
            }

            /// <summary>
            /// The flags are stored as an int and cast in both directions, so the |= updates made
            /// during publishing land in the entity.
            /// </summary>
            public CrlPublishIndications PublishInfo
            {
                get { return (CrlPublishIndications)crl.PublishInfo; }
                set { crl.PublishInfo = (Int32)value; }
            }

            public int PublishStatusCode
            {
                get { return crl.PublishStatusCode; }
                set { crl.PublishStatusCode = value; }
            }

            public string PublishError
            {
                get { return crl.PublishError; }
                set
                {
                    crl.PublishError = value;
                }
            }

            public byte[] GetRawCrl()
            {
                return crl.RawCrl;
            }

            public void SetRawCrl(byte[] rawCrl)
            {
                crl.RawCrl = rawCrl;
            }

            /// <summary>
            /// Saves the whole repository context, not just this row.
            /// </summary>
            public void AcceptChanges()
            {
                if (repository != null)
                {
                    repository.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Read-only view of the CA certificate that the CRL issuer uses for validity dates,
        /// subject name and key identifier.
        /// </summary>
        internal class CACertificateInfoAdapter : ICACertificateInfo
        {
            private readonly X509Certificate2 certificate;

            public CACertificateInfoAdapter(X509Certificate2 certificate)
            {
                this.certificate = certificate;
            }

            /// <summary>
            /// Parses the encoded certificate bytes into an X509Certificate2 and wraps it.
            /// </summary>
            public CACertificateInfoAdapter(byte[] binary)
                : this(new X509Certificate2(binary))
            {
            }

            public DateTimeOffset NotBefore
            {
                get { return certificate.NotBefore; }
            }

            public DateTimeOffset NotAfter
            {
                get { return certificate.NotAfter; }
            }

            public X500DistinguishedName Subject
            {
                get { return certificate.SubjectName; }
            }

            /// <summary>
            /// Scans the extensions for the subject key identifier OID and returns the first match.
            /// It returns null when the certificate carries no such extension.
            /// </summary>
            public string SubjectKeyIdentifier
            {
                get
                {
                    foreach (X509Extension extension in certificate.Extensions)
                    {
                        if (string.Equals(extension.Oid.Value, "2.5.29.14", StringComparison.Ordinal))
                        {
                            X509SubjectKeyIdentifierExtension ski =
                                (X509SubjectKeyIdentifierExtension)extension;
                            return ski.SubjectKeyIdentifier;
                        }
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Per-signing-certificate bridge between this script and the CRL production line. The time
        /// and the CRL number are fixed at construction, so every query during one issuance sees
        /// the same instant. When it is built without a signing certificate, serverPolicy stays
        /// null, and only the schedule, settings and overlap queries can be used.
        /// </summary>
        private class CrlIssuerInstanceMediator : ICrlIssuerInstanceMediator
        {
            private CertScriptContext current;
            private SigningCert signingCert;
            private DateTimeOffset currentTime;
            /// <summary>
            /// Handed to the production line unchanged. Run passes the same firstCrlNumber to every
            /// mediator it builds.
            /// </summary>
            private int currentCrlNumber = -1;
            private bool manualPublication;
            private INextUpdateStrategy nextUpdateStrategy;
            private IServerPolicy serverPolicy;

            public CrlIssuerInstanceMediator(
                CertScriptContext current, DateTimeOffset currentTime, int crlNumber, bool manualPublication,
                INextUpdateStrategy nextUpdateStrategy, SigningCert sc = null)
            {
                this.current = current;
                this.signingCert = sc;
                this.currentTime = currentTime;
                currentCrlNumber = crlNumber;
                this.manualPublication = manualPublication;
                this.nextUpdateStrategy = nextUpdateStrategy;

                if (sc != null)
                {
                    var caProperties = new AuthorityProperties(current, sc.CertVersionId);
                    serverPolicy = new CertServerPolicy(caProperties);
                }
            }

            /// <summary>
            /// First applies any due hold, unhold or pending revocation to the candidate requests
            /// and saves the result. It then selects the rows to list. For a base CRL these are the
            /// revoked requests. For a delta they also include issued requests with reason -1,
            /// provided they were revoked no earlier than the oldest unexpired base CRL's
            /// ThisUpdate.
            /// </summary>
            public Collection<IRevokedCertificateRow> QueryRevokedCertificateList(bool delta)
            {
                const int dbDispositionIssued = (int)DBDispositionId.Issued;
                const int dbDispositionRevoked = (int)DBDispositionId.Revoked;

                DateTimeOffset? oldestUnexpiredBaseCrlThisUpdate = null;
                if (delta)
                {
                    oldestUnexpiredBaseCrlThisUpdate = QueryOldestUnexpiredBaseCrl().ThisUpdate;
                }

                DateTimeOffset? lastCrlThisPublish = null;
                ICrlRow lastBaseCrl = QueryLastBaseCrl();
                if (lastBaseCrl != null)
                {
                    lastCrlThisPublish = lastBaseCrl.ThisPublish;
                }
                // Captured as a plain bool so the query can drop the expiry filter when no base
                // CRL exists yet. Otherwise certificates that expired before the last base's
                // ThisPublish are left out.
                bool lastCrlIsNull = lastBaseCrl == null;

                Authority ca = current.Authority;
                InstanceSettings settings = current.Settings;
                CertificateServiceRepository repository = current.Repository;
                DateTimeOffset currentTime = QueryCurrentTime();
                // A non-zero IncludeAllCertsInCrl widens both queries from this signing
                // certificate's requests to every request of the authority.
                bool includeAllCerts = settings.IncludeAllCertsInCrl != 0;

                // Picks requests whose unhold, pending-revocation or pending-hold time has been
                // reached, compared against the mediator's fixed time rather than the clock.
                var revokedRequestList = from r in repository.Requests
                                         where r.Authority.AuthorityId == ca.AuthorityId && r.RawCertificate != null &&
                                             (r.SigningCert.SigningCertId == signingCert.SigningCertId ||
                                             includeAllCerts)
                                         where r.UnholdWhen <= currentTime || r.PendingRevocationDate <= currentTime || r.PendingHoldDate <= currentTime
                                         select r;

                // The changes are saved before the second query runs, so that query selects on the
                // updated dispositions.
                RevokeCertificateTransaction revokeTransaction = CertScript<RevokeCertificateTransaction>.Create(current);
                foreach (Request request in revokedRequestList)
                {
                    revokeTransaction.DoNecessaryActions(request);
                }

                repository.SaveChanges();

                // Example: for a delta whose oldest unexpired base has ThisUpdate T0, a request
                // revoked at T0 plus one hour is listed, while one revoked before T0 is not. For a
                // base CRL the RevokedWhen filter is skipped entirely.
                IQueryable<Request> requests = from r in repository.Requests
                                               where r.Authority.AuthorityId == ca.AuthorityId &&
                                                     r.RawCertificate != null &&
                                                     (r.SigningCert.SigningCertId == signingCert.SigningCertId ||
                                                     includeAllCerts)
                                               select r
                                               into r1
                                               where r1.Disposition == dbDispositionRevoked ||
                                                     (delta && r1.Disposition == dbDispositionIssued &&
                                                      r1.RevokedReason == -1)
                                               where !delta || r1.RevokedWhen >= oldestUnexpiredBaseCrlThisUpdate
                                               where lastCrlIsNull || r1.NotAfter >= lastCrlThisPublish
                                               select r1;

                var result = new Collection<IRevokedCertificateRow>();
                foreach (var request in requests)
                {
                    result.Add(new RevokedCertificateRowAdapter(request));
                }

                return result;
            }

            /// <summary>
            /// Returns the lowest-numbered base CRL of this signing certificate whose NextUpdate is
            /// not before the fixed current time, or null when there is none.
            /// </summary>
            public ICrlRow QueryOldestUnexpiredBaseCrl()
            {
                CertificateServiceRepository repository = current.Repository;
                Authority ca = current.Authority;
                var query = from crl in repository.Crls
                                 where crl.Authority.AuthorityId == ca.AuthorityId &&
                                         crl.SigningCert.SigningCertId == signingCert.SigningCertId &&
                                         crl.NextUpdate >= currentTime && crl.MinBase == 0
                                 orderby crl.Number
                                 select crl;
                var crlRow = query.FirstOrDefault();

                if (crlRow == null)
                {
                    return null;
                }
                else
                {
                    return new CrlRowAdapter(crlRow);
                }
            }

            public ICrlRow QueryLastBaseCrl()
            {
                return QueryLastCrl(false);
            }

            /// <summary>
            /// The expression (MinBase == 0) == !delta selects base rows when delta is false and
            /// delta rows when it is true. The highest Number wins, and null is returned when no
            /// row matches.
            /// </summary>
            public ICrlRow QueryLastCrl(bool delta)
            {
                CertificateServiceRepository repository = current.Repository;
                Authority ca = current.Authority;
                var query = from crl in repository.Crls
                                 where crl.Authority.AuthorityId == ca.AuthorityId && crl.SigningCert.SigningCertId == signingCert.SigningCertId &&
                                       (crl.MinBase == 0) == !delta
                                 orderby crl.Number descending
                                 select crl;
                var crlRow = query.FirstOrDefault();

                if (crlRow == null)
                {
                    return null;
                }
                else
                {
                    return new CrlRowAdapter(crlRow);
                }
            }

            /// <summary>
            /// For example, ClockSkewMinutes of 10 yields a TimeSpan of 10 minutes.
            /// </summary>
            public TimeSpan QueryClockSkew()
            {
                InstanceSettings settings = current.Settings;
                return TimeSpan.FromMinutes(settings.ClockSkewMinutes);
            }

            /// <summary>
            /// The validity is the distance from the fixed current time to the strategy's next run.
            /// For example, a current time of 12:00 and a next run at 18:00 give 6 hours.
            /// </summary>
            public TimeSpan QueryCrlValidityPeriod(bool delta)
            {
                DateTimeOffset referenceTime = QueryCurrentTime();
                DateTimeOffset nextUpdate = nextUpdateStrategy.GetNextUpdate(referenceTime, delta);
                return nextUpdate - referenceTime;
            }

            /// <summary>
            /// The configured overlap is turned into a duration by adding it to the end of the new
            /// validity window and subtracting, so its length depends on where that window ends.
            /// When the relevant units setting is zero or less, the overlap stays zero. That
            /// overlap, the previous validity period and the clock skew then go to
            /// CrlOverlapPeriodAlgorithm, which produces the result.
            /// </summary>
            public TimeSpan QueryCrlOverlapPeriod(bool delta)
            {
                DateTimeOffset referenceTime = QueryCurrentTime();
                DateTimeOffset validityNextUpdate = referenceTime + QueryCrlValidityPeriod(delta);
                InstanceSettings settings = current.Settings;
                var overlapPeriod = TimeSpan.Zero;
                VariableTimeSpan crlOverlapTimeSpan;
                VariableTimeSpan crlDeltaOverlapTimeSpan;
                if (!delta && settings.CRLOverlapPeriodUnits > 0)
                {
                    crlOverlapTimeSpan = new VariableTimeSpan(settings.CRLOverlapPeriod,
                        settings.CRLOverlapPeriodUnits);
                    overlapPeriod = crlOverlapTimeSpan.AddTo(validityNextUpdate) - validityNextUpdate;
                }
                else if (delta && settings.CRLDeltaOverlapPeriodUnits > 0)
                {
                    crlDeltaOverlapTimeSpan = new VariableTimeSpan(settings.CRLDeltaOverlapPeriod,
                        settings.CRLDeltaOverlapPeriodUnits);
                    overlapPeriod = crlDeltaOverlapTimeSpan.AddTo(validityNextUpdate) -
                                    validityNextUpdate;
                }

                // When the task has never been scheduled there is no previous run, and the fixed
                // current time is used instead. Example: a previous run at 00:00 with the next at
                // 06:00:30 gives 6h0m30s, which is rounded up to 361 minutes.
                DateTimeOffset oldThisUpdate = nextUpdateStrategy.GetPreviousUpdate(delta) ?? QueryCurrentTime();
                DateTimeOffset oldNextUpdate = nextUpdateStrategy.GetNextUpdate(oldThisUpdate, delta);
                TimeSpan oldValidityPeriod = oldNextUpdate - oldThisUpdate;
                TimeSpan oldValidityPeriodCeiling = TimeSpan.FromMinutes(
                    Math.Ceiling(oldValidityPeriod.TotalMinutes));

                var clockSkew = QueryClockSkew();
                CrlOverlapPeriodAlgorithm algorithm = new CrlOverlapPeriodAlgorithm(overlapPeriod,
                    oldValidityPeriodCeiling, clockSkew);

                return algorithm.Query();
            }

            /// <summary>
            /// The signing certificate is linked through its entity key without loading it. The row
            /// is added to the repository and wrapped with that repository, so the production
            /// line's AcceptChanges saves it.
            /// </summary>
            public ICrlRow CreateCrlTableRow()
            {
                CertificateServiceRepository repository = current.Repository;
                Authority ca = current.Authority;
                var crl = new Crl
                {
                    Authority = ca
                };
                crl.SigningCertReference.EntityKey = signingCert.EntityKey;
                repository.AddToCrls(crl);
                return new CrlRowAdapter(crl, repository);
            }

            public ICACertificateInfo QueryCACertificate()
            {
                return new CACertificateInfoAdapter(signingCert.SstCertificate.X509Certificate);
            }

            /// <summary>
            /// Takes the issuing-distribution-point patterns from CRLPublicationURLs and expands
            /// them through serverPolicy, so it needs a mediator built with a signing certificate.
            /// </summary>
            public StringCollection QueryIdpEntryList()
            {
                InstanceSettings settings = current.Settings;
                var urlPatternCollection = new UrlPatternCollection(settings.CRLPublicationURLs);

                var patternSubstitute = new UrlPatternSubstitute(serverPolicy, true);
                return patternSubstitute.Substitute(urlPatternCollection[UrlPrefix.CertIssuedIdpEntry]);
            }

            public StringCollection QueryFreshestCrlEntryList()
            {
                InstanceSettings settings = current.Settings;
                var urlPatternCollection = new UrlPatternCollection(settings.CRLPublicationURLs);

                var patternSubstitute = new UrlPatternSubstitute(serverPolicy, true, true);
                return patternSubstitute.Substitute(urlPatternCollection[UrlPrefix.FreshestCrlEntry]);
            }

            public int QueryCAVersion()
            {
                return signingCert.CertRevision.ToCAVersion();
            }

            /// <summary>
            /// A delta picks the delta URL patterns and passes the delta flag to the substitution.
            /// A base picks the CRL patterns of issued certificates.
            /// </summary>
            public StringCollection QueryPublishedCrlLocationList(bool delta)
            {
                InstanceSettings settings = current.Settings;
                var urlPatternCollection = new UrlPatternCollection(settings.CRLPublicationURLs);

                var patternSubstitute = new UrlPatternSubstitute(serverPolicy, true, delta);
                StringCollection urls =
                    delta
                        ? urlPatternCollection[UrlPrefix.DeltaCrlEntry]
                        : urlPatternCollection[UrlPrefix.CertIssuedCrlEntry];
                return patternSubstitute.Substitute(urls);
            }

            /// <summary>
            /// Signing is delegated to a separate transaction, identified by this signing
            /// certificate's id.
            /// </summary>
            public byte[] SignAndEncode(byte[] encodedToBeSigned)
            {
                SignAndEncodeTransaction transaction = CertScript<SignAndEncodeTransaction>.Create(current);
                return transaction.Run(signingCert.SigningCertId, encodedToBeSigned);
            }

            public AlgorithmIdentifier QuerySignatureAlgorithm()
            {
                return signingCert.SignatureAlgorithm;
            }

            public int QueryNextCrlNumber()
            {
                return currentCrlNumber;
            }

            public DateTimeOffset QueryCurrentTime()
            {
                return currentTime;
            }

            public bool IsManualPublication()
            {
                return manualPublication;
            }

            /// <summary>
            /// Deltas count as enabled only when CRLDeltaPeriodUnits is positive. The same test in
            /// HasFreshestCrlWhenDeltaDisabled treats any non-zero value as enabled.
            /// </summary>
            public bool IsDeltaEnabled()
            {
                InstanceSettings settings = current.Settings;
                return settings.CRLDeltaPeriodUnits > 0;
            }

            public bool IsNextPublishDisabled()
            {
                InstanceSettings settings = current.Settings;
                return settings.CRLDisableNextPublish > 0;
            }
        }


        /// <summary>
        /// Derives CRL update times from two scheduler task schedules, one for base CRLs and one
        /// for deltas. Both are required at construction.
        /// </summary>
        private class NextUpdateScheduleStrategy : INextUpdateStrategy
        {
            private Schedule schedule;
            private Schedule deltaSchedule;

            public NextUpdateScheduleStrategy(Schedule schedule, Schedule deltaSchedule)
            {
                Guard.IsNotNull(schedule, "schedule");
                Guard.IsNotNull(deltaSchedule, "deltaSchedule");

                this.schedule = schedule;
                this.deltaSchedule = deltaSchedule;
            }

            /// <summary>
            /// The comparison uses local time. A base always takes the base schedule's next run. A
            /// delta takes the earlier of the base and delta runs: with a base at 18:00 and a delta
            /// at 13:00 it gets 13:00. A result before the current time throws
            /// InvalidOperationException.
            /// </summary>
            public DateTimeOffset GetNextUpdate(DateTimeOffset currentTime, bool delta)
            {
                var currentTimeToCompare = currentTime.LocalDateTime;
                var nextRunTime = schedule.NextRunTimeAfter(currentTimeToCompare);
                var result = new DateTimeOffset(nextRunTime);
                if (delta)
                {
                    var deltaNextRunTime = deltaSchedule.NextRunTimeAfter(currentTimeToCompare);
                    var deltaNextRunTimeOffset = new DateTimeOffset(deltaNextRunTime);
                    if (result > deltaNextRunTimeOffset)
                    {
                        result = deltaNextRunTimeOffset;
                    }
                }

                if (result < currentTime)
                {
                    throw new InvalidOperationException("Задача не будет выполняться");
                }

                return result;
            }

            public DateTimeOffset? GetPreviousUpdate(bool delta)
            {
                if (!delta)
                {
                    return GetPreviousUpdate(schedule);
                }
                else
                {
                    return GetPreviousUpdate(deltaSchedule);
                }
            }

            /// <summary>
            /// Returns the task's most recent run time, or null when its status says it is not
            /// scheduled.
            /// </summary>
            private static DateTimeOffset? GetPreviousUpdate(Schedule schedule)
            {
                Schedule.TaskStatus status = schedule.Status;
                if (status != Schedule.TaskStatus.SCH_S_TASK_NOT_SCHEDULED)
                {
                    var logicalResult = schedule.MostRecentRunTime();
                    return new DateTimeOffset(logicalResult);
                }
                else
                {
                    return null;
                }
            }
        }

        internal interface INextUpdateStrategy
        {
            DateTimeOffset GetNextUpdate(DateTimeOffset currentTime, bool delta);
            DateTimeOffset? GetPreviousUpdate(bool delta);
        }

        #endregion

        #region Public entry points

        /// <summary>
        /// Issues the requested CRL kinds for every signing certificate, or only for certVersionId
        /// when one is given, then propagates them and notifies exit modules. Order matters:
        /// license check, schedule, key check, snapshot check, issuance, save, propagation.
        /// republishExisting re-propagates the latest stored rows instead of creating new ones.
        /// </summary>
        public void Run(bool createBaseCrl, bool createDeltaCrl, bool republishExisting, DateTimeOffset? nextUpdate,
                        int? certVersionId)
        {
            // Neither kind was requested, so the exception for this HRESULT is thrown before any
            // work is done.
            if (!createBaseCrl && !createDeltaCrl)
            {
                Marshal.ThrowExceptionForHR(unchecked((Int32)0x80070057));
            }

            if (!CALicense.Check(Current.Repository))
            {
                string pulseMessage = ("Лицензия недействительна или истекла");
                Logger.Instance.PulseCrlCreationError(Current.AuthorityName, pulseMessage);
                throw new InvalidOperationException(pulseMessage);
            }

            // Every mediator of this run shares one UTC start time as its current time.
            DateTimeOffset start = DateTimeOffset.UtcNow;
            GetSigningCertCountTransaction countSigningCertTransaction =
                CertScript<GetSigningCertCountTransaction>.Create(Current);
            int signingCertCount = countSigningCertTransaction.Run();
            var repository = Current.Repository;
            var caData = Current.Authority;
            var settings = Current.Settings;
            var nextUpdateStrategy = GetNextUpdateStrategy(settings.CrlPublicationTask,
                                                           settings.CrlDeltaPublicationTask);

            // Republishing signs nothing, so loading or checking keys is skipped.
            if (!republishExisting)
            {
                CheckCrlKeysLoaded(certVersionId);
            }

            var mediators = new CrlIssuerInstanceMediator[signingCertCount];
            var baseCrls = new ICrlRow[signingCertCount];
            var deltaCrls = new ICrlRow[signingCertCount];
            // The maximum number across the authority's CRLs plus one, computed once and given to
            // every mediator.
            int firstCrlNumber = GetNextCrlNumber();

            // Issuance requires an ambient transaction at snapshot isolation. This check runs
            // after key auto-loading, so it never prevents that loading.
            if (Transaction.Current.IsolationLevel != IsolationLevel.Snapshot)
            {
                string exceptionMessage = "Выпуск CRL должен производится с уровнем изоляции SNAPSHOT";
                Logger.Instance.PulseCrlCreationError(this.Current.AuthorityName, exceptionMessage);
                throw new InvalidOperationException(exceptionMessage);
            }

            // The loop index serves both as the version matched against certVersionId and as the
            // version passed to GetSigningCert. Versions with no signing certificate leave null
            // slots in the arrays.
            for (int i = 0; i < signingCertCount; i++)
            {
                if (!certVersionId.HasValue || certVersionId.Value == i)
                {
                    SigningCert sc = repository.GetSigningCert(caData.AuthorityId, i);
                    if (sc != null)
                    {
                        mediators[i] = new CrlIssuerInstanceMediator(Current, start, firstCrlNumber, true,
                                                                     nextUpdateStrategy, sc);
                        IssueCrlBySigningCert(sc, mediators[i], createBaseCrl, createDeltaCrl, republishExisting,
                                              nextUpdate, out baseCrls[i], out deltaCrls[i]);
                        // The log parameter is overwritten on each iteration. UpdatePublishError
                        // reads whatever was stored last during the propagation loop below.
                        string keyIndex = sc.CertRevision.KeyIndex.ToString(CultureInfo.InvariantCulture);
                        Logger.Instance.PutLogParam(LogParam.KeyIndex, keyIndex);
                    }
                }
            }

            // The newly issued rows are saved before any publishing happens. A republish creates
            // no rows and skips this.
            if (!republishExisting)
            {
                Current.Transaction.Save();
            }

            // Within each version the base is propagated before its delta. The delta also receives
            // the base row, so a base file-copy failure can mark it.
            for (int i = 0; i < signingCertCount; i++)
            {
                if (!certVersionId.HasValue || certVersionId.Value == i)
                {
                    if (baseCrls[i] != null)
                    {
                        PropagateCrl(mediators[i], baseCrls[i], null);
                    }
                    if (deltaCrls[i] != null)
                    {
                        PropagateCrl(mediators[i], deltaCrls[i], baseCrls[i]);
                    }
                }
            }

            // The exit notification is built from version 0 authority properties regardless of
            // which versions were issued.
            var authorityProperties = new AuthorityProperties(Current, 0);
            var policy = new CertServerPolicy(authorityProperties);
            using (
                var moduleManager = new ModuleManager())
            {
                moduleManager.InitializeExits(Current.Navigator);

                var exit = new ServerExitDecorator(policy);
                moduleManager.ExitNotify(exit, ExitModuleEvents.CRLIssued);
            }
        }

        /// <summary>
        /// Runs after a signing key is loaded, without manual publication. It issues only the kinds
        /// whose current CRL is missing or overdue, then saves, propagates and notifies exit
        /// modules using this certificate's version.
        /// </summary>
        public void PublishCrlOnKeyLoad(SigningCert sc)
        {
            if (!CALicense.Check(Current.Repository))
            {
                string pulseMessage = ("Лицензия недействительна или истекла");
                Logger.Instance.PulseCrlCreationError(Current.AuthorityName, pulseMessage);
                throw new InvalidOperationException(pulseMessage);
            }

            InstanceSettings settings = Current.Settings;
            sc.EnsureAuthPersonAuthorityLoaded();
            DateTimeOffset start = DateTimeOffset.UtcNow;
            int firstCrlNumber = GetNextCrlNumber();

            var nextUpdateStrategy = GetNextUpdateStrategy(settings.CrlPublicationTask, settings.CrlDeltaPublicationTask);
            var mediator = new CrlIssuerInstanceMediator(Current, start, firstCrlNumber, false, nextUpdateStrategy, sc);

            // Here true means a new base is needed: there is none yet, or its NextPublish is not
            // after start. A base that is not yet due is still reissued when deltas are disabled
            // but that base advertises a freshest CRL.
            bool isBasePublished = true;
            ICrlRow currentBaseCrl = mediator.QueryLastCrl(false);
            if (currentBaseCrl != null && currentBaseCrl.NextPublish > start)
            {
                if (!HasFreshestCrlWhenDeltaDisabled(currentBaseCrl, settings))
                {
                    isBasePublished = false;
                }
            }

            bool isDeltaPublished = true;
            ICrlRow currentDeltaCrl = mediator.QueryLastCrl(true);
            if (currentDeltaCrl != null && currentDeltaCrl.NextPublish > start)
            {
                isDeltaPublished = false;
            }

            // Nothing is due, so the method returns without saving, publishing or notifying.
            if (!isBasePublished && !isDeltaPublished)
            {
                return;
            }

            ICrlRow baseCrl, deltaCrl;
            IssueCrlBySigningCert(sc, mediator, isBasePublished, isDeltaPublished, false, null, out baseCrl, out deltaCrl);
            Current.Transaction.Save();

            var keyIndex = sc.CertRevision.KeyIndex.ToString(CultureInfo.InvariantCulture);
            Logger.Instance.PutLogParam(LogParam.KeyIndex, keyIndex);

            if (baseCrl != null)
            {
                PropagateCrl(mediator, baseCrl, null);
            }
            if (deltaCrl != null)
            {
                PropagateCrl(mediator, deltaCrl, baseCrl);
            }

            int caVersion = sc.CertVersionId;
            var authorityProperties = new AuthorityProperties(Current, caVersion);
            var policy = new CertServerPolicy(authorityProperties);
            using (var moduleManager = new ModuleManager())
            {
                moduleManager.InitializeExits(Current.Navigator);

                var exit = new ServerExitDecorator(policy);
                moduleManager.ExitNotify(exit, ExitModuleEvents.CRLIssued);
            }
        }

        /// <summary>
        /// Computes the next publish time from the schedule, then evaluates the overlap as if that
        /// time were now. The mediator has no signing certificate, which is why only its overlap
        /// query is used.
        /// </summary>
        public CrlPubInfo GetCrlPubInfo(bool delta)
        {
            InstanceSettings settings = Current.Settings;
            var nextUpdateStrategy = GetNextUpdateStrategy(settings.CrlPublicationTask, settings.CrlDeltaPublicationTask);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            DateTimeOffset nextPublish = nextUpdateStrategy.GetNextUpdate(now, delta);
            int firstCrlNumber = GetNextCrlNumber();
            CrlIssuerInstanceMediator mediator = new CrlIssuerInstanceMediator(
                Current, nextPublish, firstCrlNumber, false, nextUpdateStrategy);
            TimeSpan crlOverlapPeriod = mediator.QueryCrlOverlapPeriod(delta);
            return new CrlPubInfo()
                       {
                           NextPublish = nextPublish,
                           ActingCRLOverlapPeriod = crlOverlapPeriod
                       };
        }

        #endregion

        #region Private helpers

        /// <summary>
        /// Returns true only when deltas are disabled (units equal zero) and the stored CRL carries
        /// a freshest-CRL pointer.
        /// </summary>
        private static bool HasFreshestCrlWhenDeltaDisabled(ICrlRow crlRow, InstanceSettings settings)
        {
            if (settings.CRLDeltaPeriodUnits != 0)
            {
                return false;
            }
            var encodedCrl = new X509Crl(crlRow.GetRawCrl());
            return encodedCrl.HasFreshestCrl();
        }

        /// <summary>
        /// Produces new base and/or delta rows for one signing certificate, or the latest stored
        /// ones when republishing. Both outputs are null when the key cannot sign CRLs and this is
        /// not a republish, and callers skip propagation for null rows.
        /// </summary>
        private static void IssueCrlBySigningCert(
            SigningCert sc, CrlIssuerInstanceMediator mediator, bool createBaseCrl, bool createDeltaCrl,
            bool republishExisting, DateTimeOffset? nextUpdate, out ICrlRow baseCrlOut, out ICrlRow deltaCrlOut)
        {
            Guard.IsExpressionTrue(createBaseCrl || createDeltaCrl, "createBaseCrl == true || createDeltaCrl == true");

            // Re-check acceptability to account for existing technician's keys.
            bool isPrivateKeyAcquiredForCrlIssuing =
                sc.IsAcceptableFor(AuthorityKeyUsage.CrlSigning) &&
                AuthorityPrivateKeyStatusTransaction.IsPrivateKeyAcquiredForCrlIssuing(sc);

            if (!republishExisting && !isPrivateKeyAcquiredForCrlIssuing)
            {
                baseCrlOut = null;
                deltaCrlOut = null;
                return;
            }

            var issuer = new CrlProductionLine(mediator);

            // Сперва определим, требуется ли разностный CRL:
            bool deltaRequired = false;
            // Read before a new base is created, so it reflects the base that preceded this run. A
            // pointer to the freshest CRL there means a delta is expected.
            ICrlRow lastBaseCrl = mediator.QueryLastBaseCrl();
            if (lastBaseCrl != null)
            {
                X509Crl encodedLastBaseCrl = new X509Crl(lastBaseCrl.GetRawCrl());
                deltaRequired = encodedLastBaseCrl.HasFreshestCrl();
            }

            ICrlRow newBaseCrl = null;
            if (createBaseCrl)
            {
                newBaseCrl = republishExisting 
                    ? mediator.QueryLastCrl(false)
                    : issuer.CreateBaseCrl(nextUpdate);
            }

            ICrlRow newDeltaCrl = null;
            // While deltas are enabled, a delta is produced whenever anything is requested,
            // including a base-only request. While they are disabled, one is still produced if the
            // prior base advertised a freshest CRL. Example: deltas disabled, createBaseCrl true,
            // prior base with that pointer: a new base and a new delta are produced.
            bool toCreateNewDeltaCrl = mediator.IsDeltaEnabled() && (createDeltaCrl || createBaseCrl);
            bool reissueDeltaCrlWhenDeltaDisabled = mediator.IsDeltaEnabled() ? false : deltaRequired;
            if (toCreateNewDeltaCrl)
            {
                newDeltaCrl = republishExisting
                    ? mediator.QueryLastCrl(true)
                    : issuer.CreateDeltaCrl(nextUpdate);
            }
            else if (reissueDeltaCrlWhenDeltaDisabled)
            {
                // несмотря на отключенные разностные CRL, принудительно создаем новый CRL
                // (при повторной публикации - берем последний выпущенный).
                newDeltaCrl = republishExisting
                    ? mediator.QueryLastCrl(true)
                    : issuer.CreateDeltaCrl(nextUpdate);
            }

            baseCrlOut = newBaseCrl;
            deltaCrlOut = newDeltaCrl;
        }

        /// <summary>
        /// Installs the CRL into the certificate store. Any exception is caught and recorded on the
        /// row as a publish error, so URL publishing still proceeds.
        /// </summary>
        private static void PublishCrlToStore(ICrlRow crl, bool delta)
        {
            try
            {
                var encodedCrl = new X509Crl(crl.GetRawCrl());
                InstallCACrlTransaction.Run(encodedCrl);
                if (!delta)
                {
                    Logger.Instance.PulseBaseCrlPublished();
                }
                else
                {
                    Logger.Instance.PulseDeltaCrlPublished();
                }
            }
            catch (Exception ex)
            {
                crl.PublishInfo |= CrlPublishIndications.CR_PUB_PUBLISHERROR;
                UpdatePublishError(crl, Marshal.GetHRForException(ex),
                                   "хранилище сертификатов", delta);
            }
        }

        /// <summary>
        /// Only the first error code is kept, because a non-zero PublishStatusCode is never
        /// overwritten. Each call appends one line for the location to PublishError and emits a
        /// base or delta error pulse tagged with the current key-index log parameter.
        /// </summary>
        private static void UpdatePublishError(ICrlRow crl, int hr, string location, bool delta)
        {
            if (crl.PublishStatusCode == 0)
            {
                crl.PublishStatusCode = hr;
            }

            if (String.IsNullOrEmpty(crl.PublishError))
            {
                crl.PublishError = "Опубликовано " + Thread.CurrentPrincipal.Identity.Name;
            }

            var errorSb = new StringBuilder();
            errorSb.AppendFormat("{0}Публикация по адресу: {1} завершилась с ошибкой 0x{2:x8}\n",
                        crl.PublishError, location, hr);
            crl.PublishError = errorSb.ToString();
            string keyIndex = Logger.Instance.GetLogParam(LogParam.KeyIndex);

            if (!delta)
            {
                Logger.Instance.PulseBaseCrlPublicationError(keyIndex, location, crl.PublishError, String.Empty, String.Empty, String.Empty);
            }
            else
            {
                Logger.Instance.PulseDeltaCrlPublicationError(keyIndex, location, crl.PublishError, String.Empty, String.Empty, String.Empty);
            }
        }

        /// <summary>
        /// Writes the CRL to each absolute file URL, overwriting any existing file. A relative URL
        /// makes the Uri constructor throw out of this method. Non-file URLs are flagged and
        /// skipped. A delta whose base had a file-copy error is flagged but still written.
        /// </summary>
        private static void PublishCrlToUrls(ICrlRow crl, ICrlRow baseCrl, StringCollection urls)
        {
            bool delta = crl.MinBase != 0;
            foreach (string url in urls)
            {
                var uri = new Uri(url, UriKind.Absolute);
                if (!uri.IsFile)
                {
                    // Do not know such pattern.
                    crl.PublishInfo |= CrlPublishIndications.CR_PUB_BADURLFORMAT;
                    UpdatePublishError(crl, unchecked((int)0x80004004), url, delta);
                    continue;
                }

                if (baseCrl != null &&
                    ((baseCrl.PublishInfo & CrlPublishIndications.CR_PUB_FILECOPYERROR) ==
                     CrlPublishIndications.CR_PUB_FILECOPYERROR)
                    )
                {
                    crl.PublishInfo |= CrlPublishIndications.CR_PUB_DSBELOWBASE;
                    UpdatePublishError(crl, unchecked((Int32)0x80004004), url, delta);
                }

                try
                {
                    File.WriteAllBytes(uri.LocalPath, crl.GetRawCrl());
                    if (!delta)
                    {
                        Logger.Instance.PulseBaseCrlPublishedHostName(uri.LocalPath);
                    }
                    else
                    {
                        Logger.Instance.PulseDeltaCrlPublishedHostName(uri.LocalPath);
                    }
                }
                catch (Exception ex)
                {
                    crl.PublishInfo |= CrlPublishIndications.CR_PUB_FILECOPYERROR;
                    UpdatePublishError(crl, Marshal.GetHRForException(ex), url, delta);
                }
            }
        }

        private static unsafe byte[] GetDateTimeUtcBytes(DateTimeOffset value)
        {
            long filetime = value.ToFileTime();
            byte* bits = (byte*)&filetime;
            var result = new byte[8];
            for (int i = 0; i < sizeof(long); i++)
            {
                result[i] = *(bits + i);
            }

            return result;
        }

        /// <summary>
        /// Fetches both serialized task schedules from the key service. If either is empty it
        /// throws. Otherwise each one is deserialized into the scheduler's schedule object and both
        /// feed the strategy.
        /// </summary>
        private static NextUpdateScheduleStrategy GetNextUpdateStrategy(string crlPubTaskName, string crlDeltaPubTaskName)
        {
            Guard.IsNotNullOrEmpty(crlPubTaskName, "crlPubTaskName");
            Guard.IsNotNullOrEmpty(crlDeltaPubTaskName, "crlDeltaPubTaskName");

            using (var client = new KeySrvClient())
            {
                string sch = client.KeyService.RetrieveSchedule(crlPubTaskName);
                string deltaSch = client.KeyService.RetrieveSchedule(crlDeltaPubTaskName);

                if (string.IsNullOrEmpty(sch) || string.IsNullOrEmpty(deltaSch))
                {
                    var exceptionMessage = "В планировщике Windows отсутствуют задачи изготовления списков отзывов";
                    throw new InvalidOperationException(exceptionMessage);
                }

                var scheduler = CrlPublicationTaskScheduler.Create();

                var schedule = scheduler.GetScheduleOrDefault(crlPubTaskName);
                schedule.Deserialize(sch);

                var deltaSchedule = scheduler.GetScheduleOrDefault(crlDeltaPubTaskName);
                deltaSchedule.Deserialize(deltaSch);

                return new NextUpdateScheduleStrategy(schedule, deltaSchedule);
            }
        }

        /// <summary>
        /// Makes sure every selected signing certificate that may sign CRLs has its private key
        /// acquired, and tries to auto-load it if not. It throws if a key cannot be loaded or if a
        /// certificate may sign certificates but not CRLs. Certificates permitted to do neither are
        /// ignored.
        /// </summary>
        private void CheckCrlKeysLoaded(int? certVersionId)
        {
            GetSigningCertCountTransaction countSigningCertTransaction =
                CertScript<GetSigningCertCountTransaction>.Create(Current);
            int signingCertCount = countSigningCertTransaction.Run();
            var rep = Current.Repository;
            var ca = Current.Authority;

            for (int i = 0; i < signingCertCount; i++)
            {
                if (!certVersionId.HasValue || certVersionId.Value == i)
                {
                    SigningCert sc = rep.GetSigningCert(ca.AuthorityId, i);
                    if (sc != null)
                    {
                        if (sc.IsAcceptableFor(AuthorityKeyUsage.CrlSigning))
                        {
                            if (!AuthorityPrivateKeyStatusTransaction.IsPrivateKeyAcquiredForCrlIssuing(sc))
                            {
                                bool isLoaded = AcquirePrivateKeyTransaction.AutoLoadKeyForCrlSigning(Current, sc);
                                if (!isLoaded)
                                {
                                    string status
                                        = String.Format("Изготовление CRL невозможно, поскольку не загружены все предназначенные для изготовления CRL ключи Администраторов ЦС {0}.", Current.AuthorityName);
                                    throw new InvalidOperationException(status);
                                }
                            }
                        }
                        else if (sc.IsAcceptableFor(AuthorityKeyUsage.CertificateSigning))
                        {
                            string status = String.Format("Существует ключ ЦС {0}, на котором разрешен выпуск сертификатов, но не разрешен выпуск CRL.", Current.AuthorityName);
                            throw new InvalidOperationException(status);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts a new PublishError line naming the publishing principal, then publishes to the
        /// store and to the URLs. CR_PUB_POSTPUBLISH is added only if no error code was recorded.
        /// Finally the fixed time is stamped as LastPublished and the attempt count is incremented.
        /// </summary>
        private void PropagateCrl(CrlIssuerInstanceMediator mediator, ICrlRow crl, ICrlRow baseCrl)
        {
            if (String.IsNullOrEmpty(crl.PublishError))
            {
                crl.PublishError = string.Empty;
            }
            else
            {
                crl.PublishError += "\n";
            }

            crl.PublishError = crl.PublishError + "Опубликовано " + Thread.CurrentPrincipal.Identity.Name;

            bool delta = crl.MinBase != 0;

            PublishCrlToStore(crl, delta);
            StringCollection locations = mediator.QueryPublishedCrlLocationList(delta);
            PublishCrlToUrls(crl, baseCrl, locations);

            if (crl.PublishStatusCode == 0)
            {
                crl.PublishInfo = crl.PublishInfo | CrlPublishIndications.CR_PUB_POSTPUBLISH;
            }
            crl.LastPublished = mediator.QueryCurrentTime();
            ++crl.PublishAttempts;
        }

        /// <summary>
        /// The highest CRL number across every signing certificate of the authority, plus one. With
        /// no CRLs, FirstOrDefault yields 0, so numbering starts at 1.
        /// </summary>
        private int GetNextCrlNumber()
        {
            Authority ca = Current.Authority;
            IQueryable<int> crlNumberQuery = from crl in Current.Repository.Crls
                                             where crl.Authority.AuthorityId == ca.AuthorityId
                                             orderby crl.Number descending
                                             select crl.Number;
            uint crlNumber = (uint)(crlNumberQuery.FirstOrDefault() + 1);
            return (int)crlNumber;
        }

        #endregion Private helpers
    }
}
