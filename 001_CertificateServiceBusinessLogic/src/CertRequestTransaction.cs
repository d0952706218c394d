/*
 * Runs one certificate request through parsing, policy, issuance and storage, and leaves the
 * encoded CMC reply in FullResponse. A strategy object supplies the Request entity: either a new
 * row inserted as incomplete, or an existing row looked up by id. ProcessRequest parses incomplete
 * requests, records parse failures, and then hands the request to SubmitRequestAndSave.
 * SubmitRequestAndSave checks the license and key uniqueness, runs policy modules, may issue,
 * saves, and then notifies exit modules. The whole attempt is repeated on one specific SQL update
 * error. A parse failure is carried across a rollback so that a freshly fetched record receives
 * the failure.
 */
namespace CertificateService.BusinessLogic
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Objects.DataClasses;
    using System.Data.SqlClient;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Pkcs;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Permissions;
    using System.Text;
    using System.Threading;
    using CertificateService.BusinessEntities;
    using CertificateService.BusinessEntitiesCommon;
    using CryptoPro.Cmc;
    using CryptoPro.Configuration;
    using CryptoPro.Native;

    /// <summary>
    /// Works through the inherited Current context, Request entity and FullResponse. Request is
    /// replaced on every pass of the ProcessRequest loop, so the two id properties reflect the
    /// request most recently fetched or created there.
    /// </summary>
    public class CertRequestTransaction : IssuingCertScript
    {
        public int CompatRequestId
        {
            get { return this.Request.CompatRequestId; }
        }

        public Guid RequestId
        {
            get
            {
                return this.Request.RequestId;
            }
        }

        /// <summary>
        /// Takes the CpRaUserCountEstimate attribute out of the attribute text before any record
        /// exists, so a non-integer value throws without creating a row. The remaining attributes
        /// are stored on the new request, and the count is checked later against the license.
        /// </summary>
        public void SubmitRequest(byte[] encodedRequest, int requestType, string inputAttributes)
        {
            int? raUserCount;
            string filtered = FilterAttributes(inputAttributes, out raUserCount);
            var strategy = new MakeIncompleteRequestStrategy(
                this.Current,
                this.IncludeCrls,
                this.OutFullCmc,
                requestType,
                encodedRequest,
                filtered);
            this.ProcessRequest(strategy, true, raUserCount);
        }

        /// <summary>
        /// The id may be a numeric compat id or a GUID. newRequest is false and no user count is
        /// passed, so the license user count check is skipped.
        /// </summary>
        public void ResubmitRequest(string requestId)
        {
            var strategy = new FindExistingRequestStrategy(this.Current, requestId);
            this.ProcessRequest(strategy, false, null);
        }

        /// <summary>
        /// The steps run in order: license, public key uniqueness, policy modules, user count,
        /// issuance, save, exit notification. Each early return saves first, so the disposition it
        /// sets is persisted.
        /// </summary>
        internal void SubmitRequestAndSave(bool newRequest, ICertificateIssuingService issuingService, int? raUserCount = null)
        {
            if (!CALicense.Check(this.Current.Repository))
            {
                // When the license fails, the request is left Pending rather than Denied, so it
                // stays open for a later resubmission.
                var reason = "Лицензия недействительна или истекла";
                var requestId = this.Request.RequestId;
                Logger.Instance.PulseProcessRequestFailed(requestId.ToString(), reason);
                this.Request.DBDisposition = DBDispositionId.Pending;
                this.Request.DispositionMessage = reason;
                this.Current.Transaction.Save();
                return;
            }
            
            // Compares PublicKeyId with other requests. It is skipped when SkipPubKey is set, and
            // any duplicate denies the request before the policy modules run.
            if (!this.Request.SkipPubKey && this.Current.Repository.ExistsAnotherRequestWithSamePubKeyId(this.RequestId, this.Request.PubKey.PublicKeyId))
            {
                this.DenyRequest("неуникальный открытый ключ");
                this.Current.Transaction.Save();
                return;
            }

            // A version id of 0 is passed when the issuing service is not ready to sign.
            int authVersionId = issuingService.IsReadyForIssuing ? issuingService.SigningCert.CertVersionId : 0;
            var requestSourceContext = new AuthorityProperties(this.Current, authVersionId);
            var serverPolicy = new CertServerPolicy(this.Request, requestSourceContext);
            using (var moduleManager = new ModuleManager())
            {
                var policyProvider = new InstancePolicyProvider(this.Current.Navigator, this.Current.Repository.GetPki(true));
                // Ключ, загруженный только для самоподписи, выпускает собственный сертификат ЦС.
                policyProvider.IsSelfSigning = issuingService.IsReadyForIssuing && issuingService.SigningCert.IsForSelfSigningOnly;
                moduleManager.InitializePolicies(policyProvider);
                ExitModuleEvents exitEvent = ExecutePolicies(moduleManager, serverPolicy, this.Request, newRequest);
                // Runs after the policy modules, so it can turn a Granted result into Denied.
                // TryIssue then declines to issue, because it only acts on Granted.
                if (raUserCount.HasValue && !this.CheckUserCount(raUserCount.Value))
                {
                    var message = "превышено допустимое количество пользователей";
                    this.DenyRequest(message);
                    Logger.Instance.PulseProcessRequestFailed(this.Request.RequestId.ToString(), message);
                }

                if (TryIssue(this.Request, issuingService))
                {
                    exitEvent = ExitModuleEvents.CertIssued;
                }

                // Saved before exit modules are notified, so they observe the stored disposition
                // and any issued certificate.
                this.Current.Transaction.Save();
                if (exitEvent != ExitModuleEvents.NoExecute)
                {
                    moduleManager.InitializeExits(this.Current.Navigator);
                    var serverExitDecorator = new ServerExitDecorator(serverPolicy);
                    moduleManager.ExitNotify(serverExitDecorator, exitEvent);
                }
            }
        }       
 
        /// <summary>
        /// Keeps the first item of each name group in Extensions and Attributes and removes the
        /// rest. Example: extensions A, B, A lose the second A. The denial comment joins one phrase
        /// per kind of duplicate found, each followed by a space, then a closing phrase. With no
        /// duplicates, the disposition is left untouched.
        /// </summary>
        internal void ResolveRequestConstraints()
        {
            StringBuilder details = new StringBuilder();
            EntityCollection<Extension> extensions = this.Request.Extensions;
            var duplicatedExts =
                from Extension e in extensions
                group e by e.ExtensionName into g
                where g.Count() > 1
                select g.Skip(1);

            if (duplicatedExts.Count() > 0)
            {
                foreach (var duplicates in duplicatedExts)
                {
                    foreach (var extension in duplicates)
                    {
                        extensions.Remove(extension);
                    }
                }

                details.Append("повторяющийся OID расширения");
                details.Append(' ');
            }

            EntityCollection<Attrib> attributes = this.Request.Attributes;
            var duplicatedAttribs =
                from Attrib a in attributes
                group a by a.AttributeName into g
                where g.Count() > 1
                select g.Skip(1);

            if (duplicatedAttribs.Count() > 0)
            {
                foreach (var duplicates in duplicatedAttribs)
                {
                    foreach (var attribute in duplicates)
                    {
                        attributes.Remove(attribute);
                    }
                }
                
                details.Append("повторяющееся имя атрибута");
                details.Append(' ');
            }

            if (details.Length != 0)
            {
                details.Append("в запросе");
                this.DenyRequest(details.ToString());
            }
        }

        /// <summary>
        /// Turns the policy verdict into a disposition, a disposition message and an exit event,
        /// and writes the first two onto the request. On Failure the message becomes "request
        /// denied - &lt;last error&gt;" when the module manager has a last error. Any other verdict
        /// is logged and thrown, and the request's fields are then left as they were.
        /// </summary>
        private static ExitModuleEvents ExecutePolicies(
            ModuleManager moduleManager,
            CertServerPolicy serverPolicy,
            Request request,
            bool newRequest)
        {
            var disposition = request.DBDisposition;
            string comment = request.DispositionMessage;
            ExitModuleEvents exitEvent = ExitModuleEvents.NoExecute;

            var requestId = request.RequestId.ToString();
            switch (moduleManager.Verify(serverPolicy, newRequest))
            {
                case VerifyRequestDisposition.Success:
                    exitEvent = ExitModuleEvents.RequestApproved;
                    disposition = DBDispositionId.Granted;
                    comment = "request approved";
                    break;
                case VerifyRequestDisposition.Pending:
                    exitEvent = ExitModuleEvents.RequestApproved;
                    disposition = DBDispositionId.Pending;
                    comment = "request pending";
                    Logger.Instance.PulseRegPending(requestId);
                    break;
                case VerifyRequestDisposition.Failure:
                    exitEvent = ExitModuleEvents.RequestDenied;
                    disposition = DBDispositionId.Denied;
                    var lastError = moduleManager.GetLastError();
                    comment = lastError == null ? 
                        "request denied" : 
                        string.Format("{0} - {1}", "request denied", lastError.Message);
                    Logger.Instance.PulseDNCertDenied(requestId, comment);
                    break;
                default:
                    var error = new InvalidOperationException("Неопределенное завершение модуля политики.");
                    Logger.Instance.PulsePolicyException(string.Empty, "ModuleManager.Verify", error.Message, error.StackTrace);
                    throw error;
            }

            if(disposition == DBDispositionId.Granted || disposition == DBDispositionId.Pending)
            {
                // фиксируем иначе следующие обращения вернут сохраненный запрос с пустыми изменениями 
                serverPolicy.AcceptChanges();
            }

            request.DBDisposition = disposition;
            request.DispositionMessage = comment;

            return exitEvent;
        }

        /// <summary>
        /// Issues only when the request is Granted and the service holds a usable signing
        /// certificate; otherwise it returns false without side effects. A CrossCA template,
        /// matched case-insensitively, is logged with the signing certificate index instead of the
        /// request id. Exceptions are logged and rethrown, so ProcessRequest decides between
        /// retrying and marking the request Failed.
        /// </summary>
        private static bool TryIssue(Request request, ICertificateIssuingService issuingService)
        {
            Guard.IsNotNull(request, "request");
            Guard.IsNotNull(issuingService, "issuingService");

            try
            {
                if (request.DBDisposition == DBDispositionId.Granted && issuingService.IsReadyForIssuing)
                {
                    issuingService.Issue(request);

                    // Логируем запрос на кросс-сертификат
                    var template = request.CertificateTemplate;
                    if (!string.IsNullOrEmpty(template) && template.Equals("CrossCA", StringComparison.OrdinalIgnoreCase))
                    {
                        var index = issuingService.SigningCert.CertRevision.CertificateIndex;
                        var certId = index.ToString(CultureInfo.InvariantCulture);
                        var logParam = Logger.Instance.GetLogParam(LogParam.Authority);
                        Logger.Instance.PulseCrossCertEnroll(logParam, certId);
                    }
                    else
                    {
                        var requestGuid = request.RequestId.ToString();
                        Logger.Instance.PulseCertEnroll(requestGuid);
                    }

                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                if (!string.IsNullOrEmpty(request.CertificateTemplate) && 
                    request.CertificateTemplate.Equals("CrossCA", StringComparison.OrdinalIgnoreCase))
                {
                    var comment = request.DispositionMessage;
                    var index = issuingService.SigningCert.CertRevision.CertificateIndex;
                    var crossCertDesc = index.ToString(CultureInfo.InvariantCulture);
                    Logger.Instance.PulseCannotCreateCrossCert(crossCertDesc, comment, e.Message);
                }
                else
                {
                    Logger.Instance.PulseCannotBuildCertOrChain(e.Message);
                }

                throw;
            }
        }

        /// <summary>
        /// Parses the submitted attribute text, pulls out CpRaUserCountEstimate (name matched
        /// case-insensitively), and rebuilds the rest as "name:value" lines. Example: A=1,
        /// CpRaUserCountEstimate=5, B=2 gives "A:1", a newline, "B:2", with raUserCount 5. If the
        /// count attribute repeats, the last value wins. If it is absent, raUserCount stays null.
        /// </summary>
        private static string FilterAttributes(string inputAttributes, out int? raUserCount)
        {
            raUserCount = null;

            StringBuilder sb = new StringBuilder();
            foreach (Attrib attrib in Utility.ParseSubmitRequestAttributes(inputAttributes))
            {
                if (string.Equals(attrib.AttributeName, "CpRaUserCountEstimate", StringComparison.OrdinalIgnoreCase))
                {
                    int value;
                    if (!int.TryParse(attrib.AttributeValue, out value))
                    {
                        string message = "неверный формат атрибута {0}";
                        throw new ArgumentOutOfRangeException(string.Format(message, "CpRaUserCountEstimate"));
                    }

                    raUserCount = value;
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }

                sb.AppendFormat("{0}:{1}", attrib.AttributeName, attrib.AttributeValue);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns true only for an UpdateException whose inner SqlException has number 3960. The
        /// inner handlers in ProcessRequest rethrow such errors so that the outer UpdateException
        /// handler can discard changes and start the attempt again.
        /// </summary>
        private static bool CanRetryOnException(Exception e)
        {
            var updateException = e as UpdateException;
            if (updateException != null)
            {
                var sqlException = updateException.InnerException as SqlException;
                if (sqlException != null && sqlException.Number == 3960)
                {
                    // Если транзакция была отменена, то нельзя использовать тот же сервис.
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Each pass builds a new issuing service and response builder and calls the strategy
        /// again. For a new submission, every pass therefore inserts a fresh request row. The flag
        /// wasDeadlockException drives both the SQL retry and the second pass after a parse
        /// failure. Every exit path sets FullResponse before leaving the loop.
        /// </summary>
        private void ProcessRequest(
            IGetRequestStrategy getInitialRequestStrategy,
            bool newRequest,
            int? raUserCount)
        {
            Logger.Instance.PutLogParam(LogParam.Authority, this.Current.AuthorityName);

            bool wasDeadlockException = true;
            // The post-decrement allows five retries: the counts 5, 4, 3, 2, 1 pass the test, and
            // at 0 the exception is rethrown, so there are at most six attempts. A parse-failure
            // rerun does not use up a retry.
            int deadlockRetriesLeft = 5;
            Tuple<string, int> deferredFailure = null;
            while (wasDeadlockException)
            {
                wasDeadlockException = false;
                var issuingService = CreateIssuingService();
                CmcResponseBuilder cmcResponseBuilder = this.CreateCmcResponseBuilder(issuingService);
                this.Request = getInitialRequestStrategy.GetOrCreateRequest();

                try
                {
                    // Only requests that have not been parsed yet, or that are being rewritten as
                    // parse failures, go through parsing. Resubmitted requests in other states
                    // skip straight to the policy stage.
                    if (this.Request.DBDisposition == DBDispositionId.IncompleteRequest ||
                        this.Request.DBDisposition == DBDispositionId.ParseFailedFatal)
                    {
                        if (deferredFailure == null)
                        {
                            try
                            {
                                this.FillRequestFromEncoded(this.Request.RawRequest);
                            }
                            catch (Exception e)
                            {
                                this.Current.DiscardChanges();
                                this.Request = null;  // Выше запись полученного запроса. В случае отката, записываем отказ.
                                // Keeps the parse error message and HRESULT so that the next pass,
                                // which has a fresh request, records them as ParseFailedFatal
                                // instead of parsing again.
                                deferredFailure = Tuple.Create(Utility.ExtractExceptionMessage("request failed", e), Marshal.GetHRForException(e));
                                wasDeadlockException = true;
                                continue;
                            }
                        }
                        else
                        {
                            this.Request.DBDisposition = DBDispositionId.ParseFailedFatal;
                            this.Request.DispositionMessage = deferredFailure.Item1;
                            this.Request.StatusCode = deferredFailure.Item2;
                        }

                        // Denied at this point comes from ResolveRequestConstraints. Such
                        // requests, and parse failures, are saved and answered here without
                        // running the policy modules.
                        if (this.Request.DBDisposition == DBDispositionId.Denied ||
                            this.Request.DBDisposition == DBDispositionId.ParseFailedFatal)
                        {
                            try
                            {
                                this.Current.Transaction.Save();
                            }
                            catch (Exception e)
                            {
                                if (CanRetryOnException(e))
                                {
                                    throw;
                                }

                                // A save failure that cannot be retried is stored as a fatal parse
                                // failure carrying the save error, and the request is answered
                                // with that.
                                this.Request.DBDisposition = DBDispositionId.ParseFailedFatal;
                                this.Request.DispositionMessage = Utility.ExtractExceptionMessage("request failed", e);
                                this.Request.StatusCode = Marshal.GetHRForException(e);
                                this.Current.Transaction.Save();

                                Logger.Instance.PulseProcessRequestFailed(this.Request.RequestId.ToString(), this.Request.DispositionMessage);
                                this.FullResponse = cmcResponseBuilder.Build(this.Current, this.Request);
                                break;
                            }

                            Logger.Instance.PulseDNCertDenied(this.Request.RequestId.ToString(), this.Request.DispositionMessage);
                            this.FullResponse = cmcResponseBuilder.Build(this.Current, this.Request);
                            break;
                        }
                    }

                    // Only these dispositions reach the policy stage. A request still in any other
                    // state after parsing falls through, and only a response is built for it.
                    if (this.Request.DBDisposition == DBDispositionId.Pending ||
                        this.Request.DBDisposition == DBDispositionId.Granted ||
                        this.Request.DBDisposition == DBDispositionId.Denied ||
                        this.Request.DBDisposition == DBDispositionId.Failed)
                    {
                        try
                        {
                            this.SubmitRequestAndSave(newRequest, issuingService, raUserCount);
                        }
                        catch (Exception e)
                        {
                            if (CanRetryOnException(e))
                            {
                                throw;
                            }

                            // Any error that cannot be retried while processing marks the request
                            // Failed with the error text and HRESULT. This outcome is persisted
                            // and answered instead of propagating.
                            this.Request.DBDisposition = DBDispositionId.Failed;
                            this.Request.DispositionMessage = Utility.ExtractExceptionMessage("request failed", e);
                            this.Request.StatusCode = Marshal.GetHRForException(e);
                            this.Current.Transaction.Save();

                            Logger.Instance.PulseProcessRequestFailed(this.Request.RequestId.ToString(), this.Request.DispositionMessage);
                            this.FullResponse = cmcResponseBuilder.Build(this.Current, this.Request);
                            break;
                        }
                    }
                }
                catch (UpdateException e)
                {
                    if (CanRetryOnException(e) && deadlockRetriesLeft-- > 0)
                    {
                        // Ошибка вызвана взаимоблокировкой транзакций.
                        // Повторяем попытку.
                        this.Current.DiscardChanges();
                        wasDeadlockException = true;
                        continue;
                    }

                    throw;
                }

                // Normal end of a pass: wasDeadlockException is false, so the loop ends after this
                // response is built.
                this.FullResponse = cmcResponseBuilder.Build(this.Current, this.Request);
            }
        }

        /// <summary>
        /// Decodes the CMC data, verifies the signer, and fills the request and a new PubKey from
        /// the message and the stored attributes. The guard requires that filling did not already
        /// attach a key, because ResolvePublicKeyUniqueness assigns it last. Any exception here
        /// becomes the deferred parse failure in ProcessRequest.
        /// </summary>
        private void FillRequestFromEncoded(byte[] encodedRequest)
        {
            var pubKey = new PubKey();
            var cmsRequest = new CmcRequest(encodedRequest);
            this.VerifySignedRequest(cmsRequest);
            EntityObjectBuilder.FillRequestAndPubKeyFromCmc(this.Request, pubKey, cmsRequest, this.Request.RequestAttributes);

            Guard.IsExpressionNull(this.Request.PubKey, "this.request.PubKey");
            this.ResolveRequestConstraints();
            this.ResolvePublicKeyUniqueness(pubKey);
        }

        /// <summary>
        /// A Full CMC request must carry exactly one body, either one CMS or one PKCS#10, no
        /// OtherMsg parts, and at most three signed CMS messages. Example: one CMS and zero PKCS#10
        /// passes, zero of both fails, and one of each fails. Only the first signer of the first
        /// signed message is checked. PKCS#7 allows at most three folded levels, and the first
        /// level's first signer is checked only if signers exist. Other request types pass without
        /// a signer check.
        /// </summary>
        private void VerifySignedRequest(CmcRequest request)
        {
            if (request.RequestType == CryptoPro.Cmc.CmcRequestType.Full)
            {
                PkiData pkiData = request.FullRequest.PkiData;
                if (pkiData.CmsSequence.Count > 1)
                {
                    throw new ArgumentOutOfRangeException("Full CMC запрос имеет больше одного CMS вложения.");
                }

                if (pkiData.ReqSequence.Count > 1)
                {
                    throw new ArgumentOutOfRangeException("Full CMC запрос имеет больше одного PKCS#10 вложения.");
                }

                if (pkiData.OtherMsgSequence.Count > 0)
                {
                    throw new ArgumentOutOfRangeException("Full CMC запрос имеет прочие (OtherMsg) вложения.");
                }

                if (pkiData.ReqSequence.Count == pkiData.CmsSequence.Count)
                {
                    if (pkiData.ReqSequence.Count == 0)
                    {
                        throw new ArgumentException("Full CMC запрос не имеет вложений.");
                    }

                    throw new ArgumentException("Full CMC запрос имеет одновременно PKCS#10 и CMC вложения.");
                }

                if (request.FullRequest.SignedCmsCollection.Count > 3)
                {
                    string message = string.Format(@"Превышено количество вложенных подписанных сообщений. Обнаружено {0}. Ожидалось не более 3.",
                        request.FullRequest.SignedCmsCollection.Count);
                    throw new ArgumentOutOfRangeException(message);
                }

                var cmsRequest = request.FullRequest.SignedCmsCollection.First().Value;
                this.VerifySigner(cmsRequest.SignerInfos[0]);
                return;
            }

            if (request.RequestType == CryptoPro.Cmc.CmcRequestType.Pkcs7)
            {
                if (request.SignedRequest.FoldedCms.Count > 3)
                {
                    throw new ArgumentOutOfRangeException("PKCS#7 запрос имеет больше трех уровней вложенности.");
                }

                var cms = request.SignedRequest.FoldedCms.First();
                if (cms.SignerInfos.Count > 0)
                {
                    this.VerifySigner(cms.SignerInfos[0]);
                }
            }
        }

        /// <summary>
        /// Translates the context's certificate check failures into InvalidOperationException or
        /// ArgumentException with a readable message. For chain errors, the message lists each
        /// chain status entry's information text and value on its own line.
        /// </summary>
        private void VerifySigner(SignerInfo signer)
        {
            try
            {
                this.Current.VerifyCertificate(signer.Certificate);
            }
            catch (CertScriptContext.CertificateNotFoundInDatabaseException)
            {
                throw new InvalidOperationException(
                    "Сертификат, которым подписан запрос, не найден в базе данных центра сертификации.");
            }
            catch (CertScriptContext.CertificateNotValidInDatabaseException certificateNotValidException)
            {
                throw new InvalidOperationException(
                    string.Format("Сертификат, которым подписан запрос, недействителен. Статус : {0}", certificateNotValidException.CertStatus));
            }
            catch (CertScriptContext.CertificatePrivateKeyNotTimeValidException)
            {
                string message = string.Format("Закрытый ключ сертификата, которым подписан запрос, недействителен.");
                throw new ArgumentException(message);
            }
            catch (CertScriptContext.CertificateChainNotValidException exception)
            {
                var sb = new StringBuilder();
                sb.AppendLine("Ошибка проверки цепочки сертификатов");
                if (exception.ChainStatus != null)
                {
                    for (int i = 0; i < exception.ChainStatus.Length; i++)
                    {
                        sb.AppendLine(string.Format("{0} ({1})", exception.ChainStatus[i].StatusInformation, exception.ChainStatus[i]));
                    }
                }

                throw new ArgumentException(sb.ToString());
            }
        }

        /// <summary>
        /// The guard forbids overwriting a Failed disposition. The stored message has the form
        /// "request denied - &lt;comment&gt;".
        /// </summary>
        private void DenyRequest(string denyComment)
        {
            Guard.AreNotEqual(DBDispositionId.Failed, this.Request.DBDisposition, "this.Request.DBDisposition");
            this.Request.DBDisposition = DBDispositionId.Denied;
            this.Request.DispositionMessage = string.Format("{0} - {1}", "request denied", denyComment);
        }

        /// <summary>
        /// Reuses an already stored key entity with the same raw public key bytes, so requests for
        /// one key share a single PubKey record. The new entity is used only when no match exists.
        /// </summary>
        private void ResolvePublicKeyUniqueness(PubKey pubkey)
        {
            var repository = this.Current.Repository;
            var existPubKey = repository.GetPublicKeyByRawData(pubkey.RawPublicKey);
            if (existPubKey == null)
            {
                this.Request.PubKey = pubkey;
            }
            else
            {
                this.Request.PubKey = existPubKey;
            }
        }

        private bool CheckUserCount(int raUserCount)
        {
            var repository = this.Current.Repository;
            var currentRa = this.Current.Authority;
            var hasAny = this.Request.Extensions.Any(x => string.Equals(x.ExtensionName, "1.2.643.2.2.49.2", StringComparison.Ordinal));
            if (!hasAny)
            {
                hasAny = this.Request.Extensions.Where(x => string.Equals(x.ExtensionName, "2.5.29.37", StringComparison.Ordinal))
                                 .Select(x => new X509EnhancedKeyUsageExtension(new AsnEncodedData(x.ExtensionRawValue), false))
                                 .Any(x => x.EnhancedKeyUsages["1.2.643.2.2.34.2"] != null);
            }

            return hasAny || CALicense.CheckWithCurrentRa(repository, currentRa, raUserCount + 1);
        }

        // Создает заявку в хранилище.
        private class MakeIncompleteRequestStrategy : IGetRequestStrategy
        {
            /// <summary>
            /// The context supplies the owning authority and the repository in which the new row is
            /// saved.
            /// </summary>
            private readonly CertScriptContext context;
            private readonly bool includeCrls;
            private readonly bool outFullCmc;
            private readonly int requestType;
            private readonly byte[] encodedRequest;
            private readonly string inputAttributes;

            public MakeIncompleteRequestStrategy(
                CertScriptContext context,
                bool includeCrls,
                bool outFullCmc,
                int requestType,
                byte[] encodedRequest,
                string inputAttributes)
            {
                this.context = context;
                this.includeCrls = includeCrls;
                this.outFullCmc = outFullCmc;
                this.requestType = requestType;
                this.encodedRequest = encodedRequest;
                this.inputAttributes = inputAttributes;
            }

            /// <summary>
            /// Combines the caller's request type with bit 0x80000 when includeCrls is set and bit
            /// 0x40000 when outFullCmc is set. Example: type 1 with both flags gives 0xC0001. The
            /// row is saved at once as IncompleteRequest, so the raw request is stored before
            /// parsing can fail.
            /// </summary>
            public Request GetOrCreateRequest()
            {
                int requestTypeFlags = requestType;
                requestTypeFlags |= this.includeCrls ? 0x80000 : 0;
                requestTypeFlags |= this.outFullCmc ? 0x40000 : 0;

                var result = new Request
                {
                    Authority = this.context.Authority,
                    RawRequest = this.encodedRequest,
                    RequestAttributes = this.inputAttributes,
                    RequestType = requestTypeFlags,
                    SubmittedWhen = DateTimeOffset.UtcNow,
                    StatusCode = 0,
                    DBDisposition = DBDispositionId.IncompleteRequest,
                    DispositionMessage = "request incomplete"
                };
                    
                this.context.Authority.Requests.Add(result);
                this.context.Repository.Requests.AddObject(result);
                this.context.Repository.SaveChanges();
                return result;
            }
        }

        private class FindExistingRequestStrategy : IGetRequestStrategy
        {
            private readonly CertScriptContext context;
            private readonly string requestId;

            public FindExistingRequestStrategy(CertScriptContext context, string requestId)
            {
                this.context = context;
                this.requestId = requestId;
            }

            /// <summary>
            /// The lookup is limited to the current authority and loads the related entities that
            /// later processing reads. Text that parses as an unsigned integer is always treated as
            /// a compat id, and GUID parsing is tried only otherwise. Convert.ToInt32 throws
            /// OverflowException for values above int.MaxValue. Text that fits neither form throws
            /// the invalid id exception.
            /// </summary>
            public Request GetOrCreateRequest()
            {
                var request = this.context.Repository.Requests.Include("Authority").Include("Extensions")
                    .Include("Attributes").Include("PubKey").Include("RequestName").Include("CertificateName")
                    .Where(i => i.AuthorityId == this.context.Authority.AuthorityId);

                uint compatReqId;
                Guid requestGuid;
                if (uint.TryParse(this.requestId, out compatReqId))
                {
                    int compatRequestId = Convert.ToInt32(compatReqId);
                    request = request.Where(r => r.CompatRequestId == compatRequestId);
                }
                else if (Guid.TryParse(this.requestId, out requestGuid))
                {
                    request = request.Where(r => r.RequestId == requestGuid);
                }
                else
                {
                    throw Utility.CreateInvalidRequestIdException(this.requestId);
                }

                var result = request.FirstOrDefault();
                if (result == null)
                {
                    throw new InvalidOperationException("Запрос не найден");
                }

                // Resubmitting a denied request demands the Admin role for the current principal,
                // and PrincipalPermission.Demand throws a SecurityException if the role is
                // missing.
                if (result.DBDisposition == DBDispositionId.Denied)
                {
                    var currentPrincipal = Thread.CurrentPrincipal.Identity.Name;
                    var permission = new PrincipalPermission(currentPrincipal, "Admin");
                    permission.Demand();
                }

                return result;
            }
        }

        /// <summary>
        /// ProcessRequest calls GetOrCreateRequest once per loop pass, so implementations must cope
        /// with repeated calls within one submission.
        /// </summary>
        private interface IGetRequestStrategy
        {
            Request GetOrCreateRequest();
        }
    }
}
