/*
 * Creates a new certificate service instance. Run first confirms that none of the instance's name
 * variants is registered yet. It then stores the subject name, the authority and its name
 * variants, and saves the transaction. Only after the save does it create the two CRL publication
 * tasks and write default configuration. All state comes through Current: repository, authority,
 * authority name, navigator and transaction. SetDefaultSettings fills CSP, hash, period, schedule
 * and logging properties on the navigator and commits. Only after that does it copy the running
 * settings into the configured ones.
 */
using System;
using System.Collections.Generic;
using System.Data.Objects;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

using CertificateService.BusinessEntities;
using CertificateService.BusinessLogic.Properties;
using CertificateService.CrlIssuer;
using CryptoPro.CertEncode;
using CryptoPro.Configuration;
using CryptoPro.Native;
using CryptoPro.Schedule;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Процесс создания нового экземпляра служб сертификатов.
    /// </summary>
    [CLSCompliant(false)]
    public class NewAuthorityTransaction: CertScript
    {
        /// <summary>
        /// Реализация бизнес-логики для создания нового экземпляра службы сертификатов.
        /// </summary>
        public void Run(Name name, string parentCAConfig, AuthorityType type, VariableTimeSpan validity, CspParameters cspParameters, int hashAlgorithm)
        {
            // A null name fails here, before any lookup or write takes place.
            Guard.IsNotNull(name, "baseName");

            CertificateServiceRepository repository = Current.Repository;

            // Проверяем, можно ли регистрировать данный экземпляр
            string authorityName = Current.AuthorityName;
            // Every name variant is checked, so a clash on the sanitized or short form also blocks
            // creation, not just a clash on the exact name.
            IEnumerable<string> authorityNameValues = GetNames(authorityName);
            ConfirmAuthorityNotExists(repository, authorityNameValues);

            // Регистрируем субъект экземпляра
            repository.AddToNames(name);

            // Регистрируем данные экземпляра
            Authority authority = Current.Authority;
            // The subject name was added to the repository just above; the authority refers to it
            // as BaseName before the authority itself is added.
            authority.BaseName = name;
            repository.AddToAuthorities(authority);
            
            // Регистрируем наименования экземпляра
            AddAuthorityNames(authorityNameValues);

            // Сохраняем изменения в базе данных
            Current.Transaction.Save();

            // Регистрируем задачи по публикации списков отзыва
            CrlPublicationTaskScheduler scheduler = CrlPublicationTaskScheduler.Create();
            // Two tasks are created, the first with delta false and the second with delta true,
            // each named by the scheduler from the authority id. SetDefaultSchedule later builds
            // the same names to read the schedules back.
            var taskFullName = scheduler.TaskName(authority.AuthorityId, false);
            scheduler.InitialCreateTask(taskFullName, authorityName, Utility.Certutil2, false);
            var taskDeltaFullName = scheduler.TaskName(authority.AuthorityId, true);
            scheduler.InitialCreateTask(taskDeltaFullName, authorityName, Utility.Certutil2, true);

            // Регистрируем параметры
            SetDefaultSettings(parentCAConfig, type, validity, cspParameters, hashAlgorithm);
        }

        /// <summary>
        /// Returns the authority name followed by its sanitized and short forms, each kept only
        /// when it differs from the names before it, so the result has one to three distinct
        /// strings. For example, if the sanitized form equals the original but the short form
        /// differs, names holds [authority, short, null] and Take(2) returns the first two.
        /// </summary>
        static IEnumerable<string> GetNames(string authority)
        {
            int i = 0;
            string[] names = new string[3];
            names[i++] = authority;

            var sanitizedName = new CryptoPro.Configuration.SanitizedName(authority).ToString();
            if (!sanitizedName.Equals(authority))
                names[i++] = sanitizedName;

            var shortName = new CryptoPro.Configuration.SanitizedShortName(authority).ToString();
            if (!shortName.Equals(authority) && !shortName.Equals(sanitizedName))
                names[i++] = shortName;

            // Take(i) drops the unused null slots of the fixed three-element array.
            return names.Take(i);
        }

        // Убедиться, что наименование экземпляра не существует
        static void ConfirmAuthorityNotExists(CertificateServiceRepository repository, IEnumerable<string> authorityNames)
        {
            // Names are compared by hash. Each candidate is hashed with AuthorityName.HashName and
            // the AuthorityNames set is searched for an entry with that hash. The first match
            // throws, reporting the variant that clashed.
            byte[] nameHash;

            ObjectSet<AuthorityName> names;
            foreach (var name in authorityNames)
            {
                names = repository.AuthorityNames;
                nameHash = AuthorityName.HashName(name);
                if (names.Any(n => n.NameHash == nameHash))
                    ThrowAuthorityAlreadyExists(name);
            }
        }

        static void ThrowAuthorityAlreadyExists(string name)
        {
            const string message = "Экземпляр службы сертификатов с таким именем уже зарегистрирован в базе данных";

            // The clashing name is passed as the exception's actual value, so callers can see
            // which variant was already taken.
            throw new ArgumentOutOfRangeException("name", name, message);
        }

        /// <summary>
        /// Установить значение по умолчанию для имени файла запроса.
        /// Задает как диск с установленной операционной системой.
        /// </summary>
        static void SetDefaultRequestFileName(IConfigEntryNavigator navigator)
        {
            // The request file goes in the root of the drive that holds the system directory; for
            // example, a system directory on drive C gives C:\ followed by the file pattern.
            string sysDir = Environment.SystemDirectory;
            // Под Mono (Linux) SystemDirectory пуст: берётся корень файловой системы.
            if (string.IsNullOrEmpty(sysDir)) sysDir = Path.GetTempPath();
            string rootDir = Path.GetPathRoot(sysDir);
            // Path.Combine keeps the percent tokens as literal text in the stored value.
            navigator.SetPropertyValue(string.Empty, "RequestFileName", Path.Combine(rootDir, "%1_%7%4_%16.req"));
        }

        static void SetDefaultEKUPolicy(IConfigEntryNavigator navigator, string eku,
            string validityPeriod, int validityPeriodUnits,
            string privateKeyValidityPeriod, int privateKeyValidityPeriodUnits)
        {
            string policy = @"PolicyModules\CryptoPro.Default\EKUPolicy\" + eku;
            navigator.SetPropertyValue(policy, "ValidityPeriod", validityPeriod);
            navigator.SetPropertyValue(policy, "ValidityPeriodUnits", validityPeriodUnits);
            navigator.SetPropertyValue(policy, "PrivateKeyValidityPeriod", privateKeyValidityPeriod);
            navigator.SetPropertyValue(policy, "PrivateKeyValidityPeriodUnits", privateKeyValidityPeriodUnits);
        }

        /// <summary>
        /// Stores the task name and its serialized schedule under the full-CRL or delta-CRL
        /// property pair, chosen by the delta flag. The task name is built the same way as in Run,
        /// so the schedule read here is the one for the task created there.
        /// </summary>
        static void SetDefaultSchedule(IConfigEntryNavigator navigator, Authority ca, bool delta)
        {
            CrlPublicationTaskScheduler scheduler = CrlPublicationTaskScheduler.Create();

            var taskName = scheduler.TaskName(ca.AuthorityId, delta);
            Schedule schedule = scheduler.GetScheduleOrDefault(taskName);

            navigator.SetPropertyValue(string.Empty, delta ? "CrlDeltaPublicationTask" : "CrlPublicationTask", taskName);
            navigator.SetPropertyValue(string.Empty, delta ? "CrlDeltaPublicationSchedule" : "CrlPublicationSchedule", schedule.Serialize());
        }

        // Регистрируем наименования экземпляра
        void AddAuthorityNames(IEnumerable<string> names)
        {
            // Each name variant becomes its own AuthorityName entity. The entities are attached
            // only through the authority's AuthorityNames collection, not added to the repository
            // directly.
            Authority authority = Current.Authority;
            foreach (string n in names)
            {
                var authorityName = new AuthorityName();
                authorityName.SetName(n);
                authority.AuthorityNames.Add(authorityName);
            }
        }

        #region SettingDefaultsEtc
        /// <summary>
        /// All properties are written through Current.Navigator inside one AssemblyResolver scope,
        /// and the navigator is committed once at the end of that scope.
        /// </summary>
        void SetDefaultSettings(string parentCaConfig, AuthorityType type, VariableTimeSpan validity, CspParameters cspParameters, int hashAlgorithm)
        {
            string authorityName = Current.AuthorityName;
            Authority ca = Current.Authority;
            ConfigEntryNavigator navigator = Current.Navigator;
            using (new AssemblyResolver())
            {
                // Базовые параметры экземпляра

                navigator.SetPropertyValue(string.Empty, "CAType", (int)type);

                // CommonName is set to the authority name from Current, not to the subject name
                // passed to Run.
                navigator.SetPropertyValue(string.Empty, "CommonName", authorityName);

                navigator.SetPropertyValue("PolicyModules", "Active", "CertificateAuthority_MicrosoftDefault.Policy");

                navigator.SetPropertyValue(@"PolicyModules\CertificateAuthority_MicrosoftDefault.Policy", "RequestDisposition", 1);

                navigator.SetPropertyValue(string.Empty, "CAServerName", CryptoPro.Shared.Computer.FullyQualifiedDnsName);

                // При создании подчиненного уц второй раз не задается сертификат родителя, вернее он задается, но заменяется на любой, который попадется
                if (type == AuthorityType.Subordinate && !string.IsNullOrEmpty(parentCaConfig))
                {
                    // The parent config is split on backslashes: "host\CA" gives machine "host"
                    // and name "CA". A string with no backslash is taken as a name on localhost,
                    // and segments beyond the second are ignored.
                    string[] parentCAConfigElements = parentCaConfig.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    string parentName = null;
                    string parentMachine = null;
                    if (parentCAConfigElements.Length > 1)
                    {
                        parentMachine = parentCAConfigElements[0];
                        parentName = parentCAConfigElements[1];
                    }
                    else
                    {
                        parentMachine = "localhost";
                        parentName = parentCaConfig;
                    }


                    navigator.SetPropertyValue(string.Empty, "ParentCAMachine", parentMachine);
                    navigator.SetPropertyValue(string.Empty, "ParentCAName", parentName);
                }
                else if (type == AuthorityType.Root && validity != null && validity.UnitCount > 0)
                {
                    // For a root authority with a positive unit count, the renewal period is
                    // stored as the UnitType member name as text, together with the unit count.
                    string periodType = Enum.GetName(typeof(UnitType), validity.PeriodType);
                    navigator.SetPropertyValue(string.Empty, "RenewalValidityPeriod", periodType);
                    navigator.SetPropertyValue(string.Empty, "RenewalValidityPeriodUnits", validity.UnitCount);
                }

                // Settings are read here to supply the instance's CSP defaults for the provider
                // and hash choices below.
                var settings = InstanceSettings.GetSettings(navigator);

                // Свойства CSP

                InstanceCSPSettings CSP = settings.CSP;

                // The three checks fill in the provider step by step. With neither name nor type,
                // the type comes from the settings. With a name but no type, the type is derived
                // from the name. With a type but no name, the machine default provider for that
                // type is used. With empty input the first check can set a positive type, so the
                // third check then also fills in the name.
                if (string.IsNullOrEmpty(cspParameters.ProviderName) && cspParameters.ProviderType == 0)
                    cspParameters.ProviderType = CSP.ProviderType;

                if (!string.IsNullOrEmpty(cspParameters.ProviderName) && cspParameters.ProviderType == 0)
                {
                    string provider = cspParameters.ProviderName;

                    int providerType = CryptProvider.DeriveTypeFromName(provider);
                    cspParameters.ProviderType = providerType;
                }

                if (string.IsNullOrEmpty(cspParameters.ProviderName) && cspParameters.ProviderType > 0)
                {
                    string providerName = CryptProvider.DefaultMachine(cspParameters.ProviderType);
                    cspParameters.ProviderName = providerName;
                }

                // With hashAlgorithm 0, the settings' hash is used if the provider supports a
                // signature with it, and otherwise the provider's default hash is used. A non-zero
                // value must be supported, or an InvalidOperationException is thrown.
                string hashOid = null;
                if (hashAlgorithm == 0)
                {
                    string defaultHash = OidInfoFinder.GetHashOid(CSP.HashAlgorithm).Value;
                    if (OidInfoFinder.HasSignatureAlgorithm(cspParameters, defaultHash))
                        hashOid = defaultHash;
                    else
                    {
                        hashOid = CryptProvider.GetDefaultHashAlgorithm(cspParameters.ProviderType, cspParameters.ProviderName);
                    }
                }
                else
                {
                    hashOid = OidInfoFinder.GetHashOid(hashAlgorithm).Value;
                    if (!OidInfoFinder.HasSignatureAlgorithm(cspParameters, hashOid))
                        throw new InvalidOperationException("Указанный алгоритм хэша несовместим с заданным криптопровайдером");
                }

                // The chosen OID is stored as its algorithm id, not as OID text.
                int hashAlgId = OidInfoFinder.GetHashAlgIdByOid(hashOid);
                
                navigator.SetPropertyValue("CSP", "HashAlgorithm", hashAlgId);

                // CspParameters is a class, so the provider fields filled in above have also
                // changed the caller's object.
                navigator.SetPropertyValue("CSP", "ProviderType", cspParameters.ProviderType);

                navigator.SetPropertyValue("CSP", "Provider", cspParameters.ProviderName);

                // В AdcsWrapper это значение записывается в обратном смысле
                navigator.SetPropertyValue("CSP", "Exportable", !cspParameters.Flags.HasFlag(CspProviderFlags.UseNonExportableKey) ? 1 : 0);

                // The default key length is computed from the final provider parameters after type
                // and name have been filled in.
                navigator.SetPropertyValue("CSP", "RenewalKeyLength", OidInfoEnumerator.GetDefaultKeyLength(cspParameters));

                // Мы снова заново инициализируем CSP настройки после изменении cspParameters, 
                // так как WriteConfig -> SetConfigurationProperties сам не обновляет MachineKeyset,
                // а полагается исключительно на значение cspParameters
                settings = InstanceSettings.GetSettings(navigator);

                // Период отзыва

                navigator.SetPropertyValue(string.Empty, "CRLPeriod", settings.CRLPeriod);
                // The CRL period and its units are read from the re-read settings and written back
                // as explicit properties; SetDefaultSchedule below depends on CRLPeriod being set
                // first.
                navigator.SetPropertyValue(string.Empty, "CRLPeriodUnits", settings.CRLPeriodUnits);

                // Период для дельты не задается, если значение дельты равно нулю, то просто не создается файл с дельтой
                navigator.SetPropertyValue(string.Empty, "CRLDeltaPeriodUnits", 0);

                // Корневой каталог диска

                SetDefaultRequestFileName(navigator);

                // Расписания, требует предварительной установки значения CRLPeriod

                SetDefaultSchedule(navigator, ca, false);
                // The delta schedule is written as well, even though CRLDeltaPeriodUnits was set
                // to 0 above.
                SetDefaultSchedule(navigator, ca, true);

                // Параметры окончания срока действия

                navigator.SetPropertyValue(string.Empty, "ValidityPeriod", settings.ValidityPeriod);
                // The validity, clock skew and overlap values that follow are all taken from the
                // re-read settings and stored as explicit properties.
                navigator.SetPropertyValue(string.Empty, "ValidityPeriodUnits", settings.ValidityPeriodUnits);
                navigator.SetPropertyValue(string.Empty, "PrivateKeyValidityPeriod", settings.PrivateKeyValidityPeriod);
                navigator.SetPropertyValue(string.Empty, "PrivateKeyValidityPeriodUnits", settings.PrivateKeyValidityPeriodUnits);

                // Параметры расхождения по времени

                navigator.SetPropertyValue(string.Empty, "ClockSkewMinutes", settings.ClockSkewMinutes);

                // Параметры перекрытия

                navigator.SetPropertyValue(string.Empty, "CRLOverlapPeriod", settings.CRLOverlapPeriod);
                navigator.SetPropertyValue(string.Empty, "CRLOverlapPeriodUnits", settings.CRLOverlapPeriodUnits);
                navigator.SetPropertyValue(string.Empty, "CRLDeltaOverlapPeriod", settings.CRLDeltaOverlapPeriod);
                navigator.SetPropertyValue(string.Empty, "CRLDeltaOverlapPeriodUnits", settings.CRLDeltaOverlapPeriodUnits);

                // Параметры детализации журнала

                navigator.SetPropertyValue(string.Empty, "LogLevel", 1);

                // This single Commit persists every property set inside this block.
                navigator.Commit();
            }

            // В AdcsAdmin заполняется также свойство RunningSettings в дополнение к ConfiguredSettings
            // Это следует выполнять только после полной конфигурации, так как свойство ConfiguredSettings доступно только для чтения
            ca.ConfiguredSettings = ca.RunningSettings;
        }
        #endregion
    }
}
