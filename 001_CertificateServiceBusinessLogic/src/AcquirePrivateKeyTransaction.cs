/*
 * Loads a certification authority's private key for a signing certificate into the key service and
 * records which usages the key now serves. Run resolves the signing certificate and builds a list
 * of conditions whose Verify methods throw on failure. After those checks it finds or creates the
 * key registration, reloads the key with the PIN and stores the merged usage flags. When asked, it
 * then publishes queued CRLs and issues approved requests. Failures are logged under the authority
 * name and rethrown, and AutoLoadKeyForCrlSigning reuses the same path in background mode with no
 * PIN and no follow-up work.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Transactions;
using System.Globalization;
using CryptoPro.ComTypes;
using CertificateService.BusinessEntities;
using CryptoPro.CertEncode;
using System.Configuration;
using System.Data.Objects;
using CryptoPro.Schedule;
using CryptoPro.PkiValidator;
using Unity;
using System.Threading;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Транзакция получения закрытого ключа
    /// </summary>
    public class AcquirePrivateKeyTransaction : CertScript
    {
        /// <summary>
        /// Выполнить загрузку закрытого ключа
        /// </summary>
        /// <param name="certVersionId">Идентификатор сертификата</param>
        /// <param name="pin">PIN-код, защищающий закрытый ключ</param>
        /// <param name="requiredKeyUsage">Требуемое использование закрытого ключа</param>
        public void Run(int certVersionId, String pin, AuthorityKeyUsage requiredKeyUsage)
        {
            // Interactive load: CRL publishing and issuing of approved requests follow a
            // successful load, and the key-owner check stays active for certificate-signing loads.
            Run(certVersionId, pin, requiredKeyUsage, true, false);
        }

        /// <summary>
        /// Фоновый автозапуск ассоциации ключа с сертификатом ИКМ, если имеются учетные данные 
        /// владельца ключа.
        /// 
        /// PIN-код используется из реестра.
        /// </summary>
        /// <param name="context">Текущий контекст</param>
        /// <param name="sc">Сертификат ИКМ с привязанным закрытым ключом</param>
        /// <returns><c>true</c> в случае, если выполнена попытка ассоциации</returns>
        internal static bool AutoLoadKeyForCrlSigning(CertScriptContext context, SigningCert sc)
        {
            // Any non-zero setting enables auto-loading; with zero nothing is attempted and the
            // caller gets false.
            if (context.Settings.KeyAutoLoading != 0)
            {
                AcquirePrivateKeyTransaction t =
                    CertScript<AcquirePrivateKeyTransaction>.Create(context);
                // No PIN is passed, follow-up publishing and issuing are skipped, and
                // isAutoLoading drops the key-owner check. An exception from Run propagates to the
                // caller rather than turning into false.
                t.Run(sc.CertVersionId, null, AuthorityKeyUsage.CrlSigning, false, true);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The two flags are independent: issueCertsAndPublishCrls controls only the work after
        /// loading, and isAutoLoading only changes which conditions are flagged for checking.
        /// </summary>
        internal void Run(int certVersionId, String pin, AuthorityKeyUsage requiredKeyUsage, 
            bool issueCertsAndPublishCrls, bool isAutoLoading)
        {
            // Имя удостоверяющего центра.
            string authorityName = Current.AuthorityName;

            // Сертификат, для которого осуществляется загрузка ключа.
            var sc = GetSigningCert(certVersionId);
            // The certificate is resolved before the try, so a lookup failure is logged only by
            // GetSigningCert and not again by the catch below.
            var certificate = sc.SstCertificate.X509Certificate;

            try
            {
                // Usage is a flag set, so a combined request such as CertificateSigning|CrlSigning
                // counts as a certificate-signing load here.
                bool isCsLoading = requiredKeyUsage.HasFlag(AuthorityKeyUsage.CertificateSigning);
                bool isEnciphermentLoading = requiredKeyUsage.HasFlag(AuthorityKeyUsage.PublicKeyEncipherment);

                using (var keySrvClient = new KeySrvClient())
                {
                    CryptoPro.Configuration.Validation validation = new CryptoPro.Configuration.Validation();
                    // Ключ шифрования допустим только для самоподписанного сертификата.
                    validation.Add(new SelfSignedCondition(certificate), isEnciphermentLoading);

                    // Запрещенные сертификаты не могут быть загружены.
                    validation.Add(new ChainStatusAllowabilityCondition(certificate, authorityName, certVersionId), !isEnciphermentLoading);

                    // For an encipherment load, the flags passed with the conditions are true for
                    // the self-signed check and false for the chain, basic-constraints and
                    // required-usage checks; other loads get the opposite pair. AuthKuCondition
                    // and PkuExCondition are added without a flag.
                    validation.Add(new AcquirePrivateKeyTransaction.AuthKuCondition(sc, requiredKeyUsage));

                    validation.Add(new CryptoPro.Configuration.CertBcExCondition(certificate), !isEnciphermentLoading);

                    validation.Add(new RequiredAuthKeyUsageCondition(certificate, requiredKeyUsage), !isEnciphermentLoading);

                    // Проверка владельца ключа выполняется не в фоновом режиме.
                    validation.Add(new CallingPersonCondition(sc, this), isCsLoading && !isAutoLoading);

                    // Проверка срока действия закрытого ключа.
                    validation.Add(new PkuExCondition(certificate, sc, keySrvClient, this));

                    // В режиме совместимости с MSCA допустим только один загруженный ключ.
                    validation.Add(new AcquiredOnlyOneKeyForCertContidion(sc, this), isCsLoading || isEnciphermentLoading);

                    // The conditions signal failure by throwing from Verify, and registration and
                    // loading below happen only after Do returns.
                    validation.Do();

                    // Регистрация ключа в СОКБ.
                    int regId = GetRegisteredKeyId(keySrvClient, sc);
                    // A request of exactly PublicKeyEncipherment replaces the usages; any other
                    // request is merged with those already recorded. Example: request CrlSigning
                    // with CertificateSigning recorded gives CertificateSigning|CrlSigning.
                    AuthorityKeyUsage keyUsage = requiredKeyUsage == AuthorityKeyUsage.PublicKeyEncipherment
                        ? requiredKeyUsage
                        : requiredKeyUsage | keySrvClient.GetKeyUsage(regId);

                    //Загрузка закрытого ключа.
                    if (!keySrvClient.KeyService.PrivateKeyAcquired(regId))
                    {
                        //предварительный сброс ключа
                        keySrvClient.KeyService.ReleasePrivateKey(regId);
                        // The merged value was read before this reset, so old usages come back
                        // after the acquire. Example: CrlSigning recorded but key not loaded,
                        // request CertificateSigning: usage is cleared to None, then set to
                        // CertificateSigning|CrlSigning below.
                        keySrvClient.SetKeyUsage(regId, AuthorityKeyUsage.None);
                    }

                    // If acquiring throws, a key that was just reset keeps usage None, and the
                    // catch logs and rethrows.
                    keySrvClient.KeyService.AcquirePrivateKey(regId, pin);
                    keySrvClient.SetKeyUsage(regId, keyUsage);
                    
                    // Публикация очереди CRL
                    if (issueCertsAndPublishCrls)
                    {
                        // Each helper checks its own flag in the requested usage, so a CRL-only
                        // load publishes without issuing and a certificate-signing load issues
                        // without publishing.
                        PublishCRLIfCRLKeyAcquiredInCompatibleMode(sc, requiredKeyUsage);

                        // Очередь выписываемых сертификатов
                        IssueApprovedIfCertificateKeyAcquired(requiredKeyUsage);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure inside the try, including failed conditions, is logged with the
                // authority name and then rethrown unchanged.
                Logger.Instance.PulseCACetInvalid(authorityName, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Поиск регистрации ключа, соответствующего заданному сертификату
        /// с регистрацией, если она еще не выполнена.
        /// </summary>
        /// <param name="client">СОКБ</param>
        /// <param name="sc">Ассоциированный сертификат</param>
        /// <returns>дескриптор ключа, <see cref="System.InvalidOperationException"/></returns>
        static int GetRegisteredKeyId(IKeySrvClient client, SigningCert sc)
        {
            // Registrations are looked up by the exact encoded certificate bytes; a negative id
            // means none exists yet.
            byte[] rawCertificate = sc.SstCertificate.X509Certificate.RawData;
            int regId = client.KeyService.FindRegistrationId(rawCertificate);

            if (regId >= 0)
            {
                return regId;
            }

            CspParameters cspParams = sc.SstCertificate.CspParameters;
            // Without CSP parameters there is no key container to register, so the call fails
            // instead of returning an id.
            if (cspParams == null)
            {
                throw new System.InvalidOperationException("У сертификата отсутствует ссылка на закрытый ключ");
            }

            // The key is registered as a machine key only when UseMachineKeyStore is set among the
            // CSP flags.
            bool isMachineFlag = (cspParams.Flags & CspProviderFlags.UseMachineKeyStore) == CspProviderFlags.UseMachineKeyStore;

            // Регистрация существующего ключа, использование ключа.
            regId = client.KeyService.Register(
                rawCertificate,
                cspParams.KeyContainerName,
                cspParams.ProviderName,
                cspParams.ProviderType,
                isMachineFlag,
                sc.HashAlgorithm);

            // A new registration starts with no usages; callers set the usages after loading the
            // key.
            client.SetKeyUsage(regId, AuthorityKeyUsage.None);
            return regId;
        }

        /// <summary>
        /// Публикация CRL при загрузке ключа для режима совместимости MSCA.
        /// </summary>
        /// <param name="sc">ИКМ</param>
        /// <param name="keyUsage">Загружаемый тип ключа</param>
        void PublishCRLIfCRLKeyAcquiredInCompatibleMode(SigningCert sc, AuthorityKeyUsage keyUsage)
        {
            // Запуск публикации CRL.
            if ((keyUsage & AuthorityKeyUsage.CrlSigning) == 0)
            {
                return;
            }

            // Only reached when the requested usage includes CrlSigning; the publishing
            // transaction shares the current context.
            PublishCrlsTransaction transaction = CertScript<PublishCrlsTransaction>.Create(Current);
            transaction.PublishCrlOnKeyLoad(sc);
        }

        /// <summary>
        /// Запускает выпуск одобренных запросов на сертификаты
        /// с помощью <see cref="IssueApprovedQueueTransaction"/>.
        /// </summary>
        /// <param name="keyUsage">Использование закрытого ключа</param>
        void IssueApprovedIfCertificateKeyAcquired(AuthorityKeyUsage keyUsage)
        {
            if ((keyUsage & AuthorityKeyUsage.CertificateSigning) == 0)
            {
                return;
            }

            // The lookup uses the full requested usage, so issuing starts only if the context now
            // resolves a valid signing certificate for that combination.
            if (Current.FindSigningCert(keyUsage).IsValid)
            {
                IssueApprovedQueueTransaction transaction = CertScript<IssueApprovedQueueTransaction>.Create(Current);
                transaction.Run();
            }
        }

        /// <summary>
        /// Получить ИКМ
        /// </summary>
        /// <param name="certVersionId">Идентификатор IKM</param>
        /// <returns>Сертификат ИКМ</returns>
        SigningCert GetSigningCert(int certVersionId)
        {
            var context = Current.Repository;
            var authorityName = Current.AuthorityName;
            var authorityId = Current.Authority.AuthorityId;
            try
            {
                return ExtensionMethodGetSigningCertByCertVersionId.GetSigningCert(context, authorityId, certVersionId);
            }
            catch (System.Exception)
            {
                // The id is logged in invariant culture, and the original exception is rethrown
                // after logging.
                string s = certVersionId.ToString(CultureInfo.InvariantCulture);
                Logger.Instance.PulseCACertNoInAuth(s, authorityName);
                throw;
            }
        }

        /// <summary>
        /// Условие сертификат, заверяющий себя
        /// </summary>
        class SelfSignedCondition : CryptoPro.Configuration.ICondition
        {
            private X509Certificate2 certificate;

            public SelfSignedCondition(X509Certificate2 certificate)
            {
                this.certificate = certificate;
            }

            #region ICondition Members

            void CryptoPro.Configuration.ICondition.Verify()
            {
                // Only self-signed certificates pass; any other certificate fails with a
                // CryptographicException.
                if (!X509Utils.IsSelfSignedCertificate(certificate))
                {
                    string msg = "Сертификат не может использоваться кроме операций самоподписи";
                    throw new CryptographicException(msg);
                }
            }

            #endregion
        }

        /// <summary>
        /// Условие использования назначения ключа
        /// </summary>
        class AuthKuCondition : CryptoPro.Configuration.ICondition
        {
            private Func<bool> verify;

            public AuthKuCondition(SigningCert sc, AuthorityKeyUsage requaredFlags)
            {
                // The check is deferred to Verify, so the certificate's acceptability is read when
                // validation runs, not when the condition is built.
                verify = () => sc.IsAcceptableFor(requaredFlags);
            }

            #region ICondition Members

            void CryptoPro.Configuration.ICondition.Verify()
            {
                if (!verify())
                {
                    string msg = "Сертификат не может использоваться для операций подписи";
                    throw new CryptographicException(msg);
                }
            }

            #endregion
        }

        /// <summary>
        /// Условие соблюдения срока действия закрытого ключа
        /// </summary>
        class PkuExCondition : CryptoPro.Configuration.ICondition
        {
            private Func<bool> verify;

            public PkuExCondition(X509Certificate2 certificate, SigningCert sc, IKeySrvClient keyClient, CertScript parent)
            {
                verify = () =>
                {
                    X509Extension extension = certificate.Extensions["2.5.29.16"];
                    if (extension == null) { return true; }

                    X509PrivateKeyUsagePeriodExtension pkuEx =
                        new X509PrivateKeyUsagePeriodExtension(extension, extension.Critical);

                    DateTimeOffset utcNow = DateTimeOffset.UtcNow;

                    // Закрытый ключ вступит в действие после начала срока действия
                    if (pkuEx.NotBefore.HasValue && pkuEx.NotBefore > utcNow)
                    {
                        // A future NotBefore throws directly from the delegate instead of
                        // returning false, so this case carries its own message rather than the
                        // expiry message.
                        throw new System.InvalidOperationException("Срок действия закрытого ключа еще наступил");
                    }

                    // A missing NotAfter means no expiry. Example: NotAfter yesterday falls
                    // through to the release below, while NotAfter tomorrow passes.
                    if (!pkuEx.NotAfter.HasValue || utcNow < pkuEx.NotAfter)
                    {
                        return true;
                    }

                    // Срок действия истек: ключ выгружается из СОКБ
                    int regId = GetRegisteredKeyId(keyClient, sc);
                    keyClient.KeyService.ReleasePrivateKey(regId);
                    sc.KeyUsage = AuthorityKeyUsage.None;
                    parent.Current.Transaction.Save();

                    return false;
                };
            }

            #region ICondition Members

            void CryptoPro.Configuration.ICondition.Verify()
            {
                if (!verify())
                {
                    string msg = "Срок действия закрытого ключа истек";
                    throw new System.InvalidOperationException(msg);
                }
            }

            #endregion
        }


        /// <summary>
        /// Условие наличия единственного закрытого ключа в базе данных для корректного совместимости разными версиями УЦ.
        /// </summary>
        class AcquiredOnlyOneKeyForCertContidion : CryptoPro.Configuration.ICondition
        {
            private Func<bool> verify;

            public AcquiredOnlyOneKeyForCertContidion(SigningCert sc, CertScript parent)
            {
                verify = () =>
                {
                    // Passes when no valid certificate is found for certificate signing or
                    // encipherment, or when the one found is this same certificate, so reloading
                    // the current key is allowed.
                    AcquiredSigningCertInfo asc = parent.Current.FindSigningCert(AuthorityKeyUsage.CertificateSigning | AuthorityKeyUsage.PublicKeyEncipherment);
                    if (asc.IsValid && asc.SigningCert.CertVersionId != sc.CertVersionId)
                    {
                        return false;
                    }

                    return true;
                };
            }

            #region ICondition Members

            void CryptoPro.Configuration.ICondition.Verify()
            {
                if (!verify())
                {
                    string msg = @"В режиме совместимости с MSCA допустима загрузка только одного ключа для изготовления сертификатов";
                    throw new System.InvalidOperationException(msg);
                }
            }

            #endregion
        }

        /// <summary>
        /// Условие проверки загружающего пользователя
        /// </summary>
        class CallingPersonCondition : CryptoPro.Configuration.ICondition
        {
            private Func<bool> verify;

            public CallingPersonCondition(SigningCert sc, CertScript parent)
            {
                verify = () =>
                {
                    var authorityName = parent.Current.AuthorityName;
                    // The thread principal's name is preferred; the Windows process identity is
                    // used only when that name is null or empty.
                    var callingName = Thread.CurrentPrincipal.Identity.Name;
                    if (string.IsNullOrEmpty(callingName))
                    {
                        callingName = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                    }

                    var repository = parent.Current.Repository;
                    var authority = parent.Current.Authority;
                    var person = ExtensionMethodGetAuthPersonByPersonName.GetAuthPerson(repository, authority.AuthorityId, authorityName, callingName);

                    // The owning person is loaded on demand before its account name is compared.
                    if (!sc.AuthPersonReference.IsLoaded)
                    {
                        sc.AuthPersonReference.Load();
                    }

                    // String equality here is ordinal and case-sensitive, comparing the caller's
                    // resolved account with the certificate owner's.
                    return person.AccountName == sc.AuthPerson.AccountName;
                };
            }

            #region ICondition Members

            void CryptoPro.Configuration.ICondition.Verify()
            {
                if (!verify())
                {
                    string msg = @"Загрузка ключа для изготовления сертификатов разрешена только владельцу ключа";
                    throw new System.InvalidOperationException(msg);
                }
            }

            #endregion
        }
    }
}
