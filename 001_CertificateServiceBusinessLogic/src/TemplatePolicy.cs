/*
 * Builds the body of a certificate for one request from the certificate template that the request
 * names. VerifyRequest finds the template and sets the subject name and the validity dates. It
 * then turns the request's own extensions on or off, and gives each template extension a value
 * taken from the template, the request or a request tag. Last, it adjusts the authority key
 * identifier, CRL distribution point and authority information access extensions. Initialize must
 * run first, because the validity code reads settings and the template lookup uses pki;
 * requestTags is rebuilt on each VerifyRequest call before the extension loop reads it.
 */
namespace CertificateService.BusinessLogic
{
    using CryptoPro.Configuration;
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Linq;
    using System.Globalization;
    using CryptoPro.CertEncode;
    using CertificateService.BusinessLogic.Properties;

    /// <summary>
    /// Политика, которая в зависимости от расширения ENROLL_CERTTYPE_EXTENSION,
    /// пришедшего в запросе на сертификат, выполняет построение тела
    /// сертификата.
    /// </summary>
    internal class TemplatePolicy : DefaultPolicyAndManageModule
    {
        private const string PN = "Модуль политики Contoso для обработки запроса по шаблону";
        private const string PD = "В зависимости от расширения ENROLL CERTTYPE EXTENSION, пришедшего " 
                                + "в запросе на сертификат, выполняет построение тела сертификата.";
        /// <summary>
        /// URL patterns used only by UpdateCertDistPointExtension when a non-root request ends up
        /// with no CRL distribution points extension; null turns that fallback off.
        /// </summary>
        private readonly UrlPatternCollection crlPublicationURLs;
        /// <summary>
        /// URL patterns used only by UpdateAuthorityInformationAccessExtension when a non-root
        /// request ends up with no AIA extension; null turns that fallback off.
        /// </summary>
        private readonly UrlPatternCollection certPublicationURLs;
        /// <summary>
        /// Set by Initialize and passed to the template lookup in VerifyRequest, so VerifyRequest
        /// cannot resolve a template before Initialize has run.
        /// </summary>
        private Pki pki;
        /// <summary>
        /// Per-instance settings loaded in Initialize; UpdateValidity reads the clock skew and the
        /// minute-rounding switch from it.
        /// </summary>
        private InstanceSettings settings;
        /// <summary>
        /// Maps an extension OID to a tag value from the request; ProccesExtension reads it, so it
        /// must be filled by InitRequestTagsCollection before the extension loop.
        /// </summary>
        private Dictionary<string, string> requestTags; // Метки запроса из CpRaExtensions

        /// <summary>
        /// Инициализирует новый объект класса <see cref="TemplatePolicy"/>.
        /// </summary>
        public TemplatePolicy()
            : this(null, null)
        {
        }

        /// <summary>
        /// Отражение для интеграции с макросистемой.
        /// Параметры конструктора будут заполняться системой макроподстановок в полиси.
        /// </summary>
        /// <param name="crlPublicationURLs">Коллекция URL сервера ЦР</param>
        /// <param name="certPublicationURLs">Коллекция URL сервера сертификатов</param>
        public TemplatePolicy(UrlPatternCollection crlPublicationURLs, UrlPatternCollection certPublicationURLs)
            : base(PN, PD, Utility.ProductVersion)
        {
            // Either collection may be null, for example through the parameterless constructor;
            // the CDP and AIA fallbacks check for null before using them.
            this.crlPublicationURLs = crlPublicationURLs;
            this.certPublicationURLs = certPublicationURLs;
        }

        #region IPolicyModule implementation

        /// <summary>
        /// Выполняет инициализацию модуля при запуске инстанции модуля управления
        /// политикой для конкретного клиента.
        /// </summary>
        /// <param name="navigator">
        /// Интерфейс <see cref="IConfigEntryNavigator"/>, предоставляющий доступ к записям конфигурации для
        /// конкретного клиента.
        /// </param>
        /// <param name="pkiPolicy">Экземпляр объекта <see cref="Pki"/></param>
        public override void Initialize(IConfigEntryNavigator navigator, Pki pkiPolicy)
        {
            // Both fields are instance state that VerifyRequest depends on, so calling
            // VerifyRequest before Initialize leaves settings null and UpdateValidity fails.
            settings = InstanceSettings.GetSettings(navigator);
            pki = pkiPolicy;
        }

        /// <include file="DocsDesktop.xml" path="//class[@name='DefaultPolicyAndManageModule']/method[@name='VerifyRequest' and not(@params)]/*" />
        public override VerifyRequestDisposition VerifyRequest(
            IServerPolicy sp,
            bool newRequest)
        {
            // A request whose template cannot be found is refused with Deny after a log entry,
            // while every later rule violation is raised as an exception that leaves this method
            // uncaught.
            var template = ExtensionGetTemplate.GetPkiCertTemplate(pki, sp);
            if (template == null)
            {
                var requestId = sp.GetRequestProperty("RequestID");
                var msgFormat = "Не удалось определить шаблон сертификата для запроса {0}. Выпуск сертификата по запросу невозможен.";
                var msg = string.Format(CultureInfo.CurrentCulture, msgFormat, requestId);
                Logger.Instance.PulsePolicyLogMessage(Description, msg);
                return VerifyRequestDisposition.Deny;
            }

            // The subject and the dates must be set before the extension loop, because
            // GetKeyValidity reads the NotBefore and NotAfter properties that UpdateValidity
            // writes.
            UpdateSubjectName(sp, template);
            UpdateValidity(sp, template);

            // For a root CA every extension that came in the request stays enabled; otherwise all
            // of them are disabled first, so only extensions that ProccesExtension re-enables from
            // the template, the request or a tag reach the certificate.
            if (template.GeneralEnrollmentIsRootCA)
            {
                EnableAllRequestExtensions(sp, true);
            }
            else
            {
                // Отключим все полезные расширения из запроса
                // чтобы выполнить настройку значениями из шаблона.
                EnableAllRequestExtensions(sp, false);
            }

            // Rebuilt on every call, so tags from an earlier request do not leak into this one.
            InitRequestTagsCollection(sp);

            // Each template extension is resolved in template order, and any of them may throw and
            // stop the whole request.
            foreach (var extension in template.Extensions)
            {
                ProccesExtension(
                    extension,
                    sp,
                    template);
            }

            // These run after the loop so they see its result: for a root CA they switch off AKI,
            // CDP and AIA, and otherwise the CDP and AIA fallbacks add an extension only when none
            // is present at this point.
            UpdateAuthorityKeyIdentifierExtension(sp, template);
            UpdateCertDistPointExtension(sp, template);
            UpdateAuthorityInformationAccessExtension(sp, template);
            return VerifyRequestDisposition.Accept;
        }

        #endregion

        #region Template logic
        /// <summary>
        /// Chooses the certificate validity span: the template span by default, or the request span
        /// when the template gives the period a role. A request span without a role, or a role that
        /// is not optional with no request span, is an error, and the request span may not reach
        /// past the template span. Example: template one year, request six months gives six months;
        /// request two years throws a conflict.
        /// </summary>
        private static VariableTimeSpan GetValiditySpan(
            IServerPolicy sp,
            PkiCertTemplate template)
        {
            var validityIsOptional = false;
            var validityRole = RoleList.None;
            VariableTimeSpan validitySpan = null;
            // With no ValidityPeriod in the template the role stays None and the span stays null,
            // so any period sent in the request then counts as a conflict.
            if (template.ValidityPeriod != null)
            {
                validitySpan = new VariableTimeSpan(
                    template.ValidityPeriod.UnitType.ToString(),
                    template.ValidityPeriod.Value);
                validityIsOptional = template.ValidityPeriod.Optional;
                validityRole = template.ValidityPeriod.Role;
            }

            // периоду действия из запроса доверяем больше чем шаблону
            var unitsFromRequest = sp.GetRequestAttribute("CpRaCertPeriodUnits");
            var valueFromRequest = sp.GetRequestAttribute("CpRaCertPeriod");
            // The period counts as present if either the units or the value attribute is
            // non-empty; VariableTimeSpan receives both strings as they are, even if one is empty.
            var isValidityPeriodInRequest = !string.IsNullOrEmpty(unitsFromRequest)
                || !string.IsNullOrEmpty(valueFromRequest);

            if (isValidityPeriodInRequest && validityRole == RoleList.None)
            {
                ThrowCertificateValidityPeriodConflictException();
            }

            if (!isValidityPeriodInRequest && validityRole != RoleList.None && !validityIsOptional)
            {
                ThrowCertificateValidityPeriodMissing();
            }

            // A role other than None only comes from a non-null ValidityPeriod, so validitySpan is
            // not null when it is added here.
            if (isValidityPeriodInRequest && validityRole != RoleList.None)
            {
                var validitySpanFromRequest = new VariableTimeSpan(unitsFromRequest, valueFromRequest);
                var now = DateTimeOffset.Now;
                var newCertExpirationDateFromRequest = now.Add(validitySpanFromRequest);
                // Both spans are applied to the same now, so the comparison is between the two
                // lengths and not between calendar dates; equal lengths are accepted.
                var newCertExpirationDateFromTemplate = now.Add(validitySpan);
                if (newCertExpirationDateFromRequest > newCertExpirationDateFromTemplate)
                {
                    ThrowCertificateValidityPeriodConflictException();
                }

                return validitySpanFromRequest;
            }

            // May be null when the template has no period and the request sent none;
            // UpdateValidity then uses the issue time itself as the end.
            return validitySpan;
        }

        /// <summary>
        /// Returns the start date from the CpRaStartDate request attribute only when the template
        /// gives the start date a role; otherwise returns null so UpdateValidity falls back to
        /// issue time minus clock skew.
        /// </summary>
        private static DateTimeOffset? GetStartDateByRequest(IServerPolicy sp, PkiCertTemplate template)
        {
            var dateOptionalInTemplate = false;
            var dateRoleInTemplate = RoleList.None;
            if (template.ValidityStartDate != null)
            {
                // The check below uses the Optional value negated, so a missing date fails only
                // when Optional is false.
                dateOptionalInTemplate = template.ValidityStartDate.Optional;
                dateRoleInTemplate = template.ValidityStartDate.Role;
            }

            DateTimeOffset? startDateFromRequest = null;
            // The attribute must match yyyyMMddHHmmssK exactly, for example 20240101120000Z or
            // 20240101120000+03:00; any other text makes ParseExact throw FormatException, which
            // is not caught here.
            var startDate = sp.GetRequestAttribute("CpRaStartDate");
            if (!string.IsNullOrEmpty(startDate))
            {
                var invariantCulture = CultureInfo.InvariantCulture;
                startDateFromRequest = DateTimeOffset.ParseExact(
                    startDate, "yyyyMMddHHmmssK", invariantCulture);
            }

            // A start date in the request is only allowed when the template gives it a role.
            if (startDateFromRequest != null && dateRoleInTemplate == RoleList.None)
            {
                ThrowCertificateStartDateConflictException();
            }

            if (startDateFromRequest == null && dateRoleInTemplate != RoleList.None && !dateOptionalInTemplate)
            {
                ThrowCertificateStartDateMissing();
            }

            // Reached only when the checks above passed, so a non-null result always comes with a
            // role in the template.
            if (dateRoleInTemplate != RoleList.None && startDateFromRequest != null)
            {
                return startDateFromRequest;
            }
            return null;
        }

        /// <summary>
        /// Same rules as GetStartDateByRequest, applied to the CpRaExpirationDate attribute and to
        /// ValidityExpirationDate in the template; the result is an upper bound that UpdateValidity
        /// checks against the span-based end.
        /// </summary>
        private static DateTimeOffset? GetExpirationDateByRequest(IServerPolicy sp, PkiCertTemplate template)
        {
            var dateOptionalInTemplate = false;
            var dateRoleInTemplate = RoleList.None;
            if (template.ValidityExpirationDate != null)
            {
                dateOptionalInTemplate = template.ValidityExpirationDate.Optional;
                dateRoleInTemplate = template.ValidityExpirationDate.Role;
            }

            DateTimeOffset? expirationDateFromRequest = null;
            // An empty or missing attribute is treated as absent, and the result stays null.
            var expirationDate = sp.GetRequestAttribute("CpRaExpirationDate");
            if (!string.IsNullOrEmpty(expirationDate))
            {
                var invariantCulture = CultureInfo.InvariantCulture;

                // Дата конца действия
                // MM для месяца, mm для минут
                expirationDateFromRequest = DateTimeOffset.ParseExact(
                    expirationDate, "yyyyMMddHHmmssK", invariantCulture);
            }

            // The missing-date check that follows uses the Optional value negated, so a missing
            // date fails only when the template sets a role and Optional is false.
            if (expirationDateFromRequest != null && dateRoleInTemplate == RoleList.None)
            {
                ThrowCertificateExpirationDateConflictException();
            }

            if (expirationDateFromRequest == null && dateRoleInTemplate != RoleList.None && !dateOptionalInTemplate)
            {
                ThrowCertificateExpirationDateMissing();
            }

            if (dateRoleInTemplate != RoleList.None && expirationDateFromRequest != null)
            {
                return expirationDateFromRequest;
            }
            return null;
        }

        /// <summary>
        /// Each Throw helper raises ArgumentException with a fixed message, so callers read as
        /// plain checks and all validity and key-period rule violations reach the caller of
        /// VerifyRequest as the same exception type.
        /// </summary>
        private static void ThrowCertificateValidityPeriodConflictException()
        {
            throw new ArgumentException("Конфликт между периодом действия сертификата заданным в запросе и в шаблоне");
        }

        private static void ThrowCertificateStartDateConflictException()
        {
            throw new ArgumentException("Конфликт между началом действия сертификата заданным в запросе и шаблоном");
        }

        private static void ThrowCertificateExpirationDateConflictException()
        {
            throw new ArgumentException("Конфликт между концом действия сертификата заданным в запросе и шаблоном");
        }

        private static void ThrowCertificateValidityPeriodMissing()
        {
            throw new ArgumentException("В запросе отсутствует обязательный параметр - период действия сертификата");
        }

        private static void ThrowCertificateStartDateMissing()
        {
            throw new ArgumentException("В запросе отсутствует обязательный параметр - начало действия сертификата");
        }

        private static void ThrowCertificateExpirationDateMissing()
        {
            throw new ArgumentException("В запросе отсутствует обязательный параметр - конец действия сертификата");
        }

        private static void ThrowRequestValidityParametersConflictException()
        {
            throw new ArgumentException("В запросе одновременно присутствуют параметры - начало, конец и период действия сертификата");
        }

        private static void ThrowKeyUsagePeriodConflict()
        {
            throw new ArgumentException("Срок действия закрытого ключа конфликтует со сроком действия сертификата или сроком действия ключа указанным в шаблоне");
        }

        private static void ThrowKeyExpirationDateConflict()
        {
            throw new ArgumentException("Конец действия закрытого ключа конфликтует со сроком действия сертификата или сроком действия ключа указанным в шаблоне");
        }

        private static void ThrowKeyUsagePeriodMissing()
        {
            throw new ArgumentException("В запросе отсутствует обязательный параметр - период действия закрытого клоюча");
        }

        private static void ThrowKeyExpirationDateMissing()
        {
            throw new ArgumentException("В запросе отсутствует обязательный параметр - конец  скрока действия закрытого клоюча");
        }

        /// <summary>
        /// Maps a template extension to the value the template side proposes. Seven OIDs have
        /// builders that read the request and the template: subject alt name, private key usage
        /// period, basic constraints, CDP, AIA, the template extension, and an application policies
        /// extension built from the request EKU. Any other OID gets the template default value or
        /// an empty extension. A null result means the template side offers no value.
        /// </summary>
        private X509Extension GetExtensionValue(
            TemplateExtension extension,
            IServerPolicy sp,
            PkiCertTemplate template)
        {
            switch (extension.Oid.Value)
            {
                case "2.5.29.17":
                    return GetSubjectAltName(sp, template);
                case "2.5.29.16":
                    return GetKeyValidity(sp, template);
                case "2.5.29.19":
                    return GetBasicConstraints(sp, template);
                case "1.3.6.1.4.1.311.21.10":
                    return GetApplicationCertPoliciesExtension(sp, template);
                case "2.5.29.31":
                    return GetCrlDistributionPointsExtension(sp, template);
                case "1.3.6.1.5.5.7.1.1":
                    return GetAuthorityInfoAccessExtension(sp, template);
                case "1.3.6.1.4.1.311.21.7":
                    return GetCertificateTemplateExtension(sp, template);
            }

            // HaveValue with a null DefaultValue gives null on purpose, so ProccesExtension can
            // only take the value from the request or a tag.
            if (extension.HaveValue)
            {
                return extension.DefaultValue == null ? null : extension.DefaultValue.GetExtension();
            }

            // Without a configured value the extension is still produced with empty content for
            // its OID, so it can be added when AddAlways is set.
            return TemplateExtension.GetEmptyExtension(extension.Oid);
        }

        /// <summary>
        /// Возвращает AIA-расширение.
        /// </summary>
        /// <param name="sp">IServerPolicy интерфейс</param>
        /// <param name="template">Шаблон сертификата PKI.</param>
        /// <returns>AIA-расширение.</returns>
        private X509Extension GetAuthorityInfoAccessExtension(IServerPolicy sp, PkiCertTemplate template)
        {
            // The template's AIA URL patterns are expanded against this request; the second
            // argument is true here, as in the CDP builder, and false in the AIA fallback.
            var substitution = new UrlPatternSubstitute(sp, true);
            var templateUrls = new UrlPatternCollection(template.ExtensionAuthorityInfoAccess);
            return substitution.ToAiaExtension(templateUrls);
        }

        /// <summary>
        /// Возвращает CDP-расширение
        /// </summary>
        /// <param name="sp">IServerPolicy интерфейс</param>
        /// <param name="template">Шаблон сертификата PKI.</param>
        /// <returns>CDP-расширение</returns>
        private X509Extension GetCrlDistributionPointsExtension(IServerPolicy sp, PkiCertTemplate template)
        {
            // The template's CDP URL patterns are expanded against this request through the same
            // substitution helper used by the CDP fallback.
            var substitute = new UrlPatternSubstitute(sp, true);
            var templateUrls = new UrlPatternCollection(template.ExtensionCrlDistributionPoints);
            return substitute.ToCdpExtension(templateUrls);
        }

        /// <summary>
        /// Decides the final value of one template extension and writes it to the request. The
        /// template value comes first. When the extension has additional settings, a value sent in
        /// the request (origin Init) or a tag from CpRaExtensions can replace it, after being
        /// checked against the allowed values or tags. The chosen value is written and logged when
        /// AddAlways is set or a request value or tag was handled; otherwise a missing extension
        /// marked RequiredInRequest throws.
        /// </summary>
        private void ProccesExtension(
            TemplateExtension templateExtension,
            IServerPolicy sp,
            PkiCertTemplate template)
        {
            var processed = false;
            var oid = templateExtension.Oid.Value;
            // Computed before the request is looked at, so builders such as GetKeyValidity run and
            // may throw even when a request value later replaces their result.
            var value = GetExtensionValue(templateExtension, sp, template);

            // Without additional settings the request is ignored entirely and only the template
            // value and AddAlways decide the outcome.
            if (templateExtension.HaveAdditionalSettings())
            {
                X509Extension requestExtension = null;
                var existing = sp.GetCertificateExtension(oid);

                // Only extensions with origin Init count as sent in the request; extensions added
                // by the server are not.
                if (existing != null && existing.Origin == CertServerExtensionOrigin.Init)
                {
                    // Расширение пришло в запросе
                    if (!templateExtension.AllowArbitraryValue)
                    {
                        // Допустимы только значения из списка, требуется фильтрация

                        if (!templateExtension.IsValueAllowed(existing.RawData))
                        {
                            // Запрошенное значение не соответствует допустимым
                            if (templateExtension.RequiredInRequest)
                            {
                                throw new InvalidOperationException(
                                    String.Format("Значение расширения {0} в запросе отсутствует в списке допустимых", oid));
                            }
                            else
                            {
                                processed = true; // блокируем добавление расширения из шаблона
                            }
                        }
                        else
                        {
                            // An allowed request value is kept as the candidate, and processed
                            // lets it be written even when AddAlways is off.
                            requestExtension = existing;
                            processed = true;
                        }
                    }
                    else
                    {
                        // Значения не фильтруются, принимаем любые заполненные
                        requestExtension = existing;
                        processed = true;
                    }
                }
                else if (requestTags.ContainsKey(oid))
                {
                    // A tag entry for this OID marks the extension as handled even if its value is
                    // empty; an empty tag gives no request value, so the template value is still
                    // the one used.
                    processed = true;
                    var tag = requestTags[oid];
                    if (!string.IsNullOrEmpty(tag))
                    {
                        // Из запроса пришла метка
                        if (!templateExtension.IsTagAllowed(tag))
                        {
                            throw new InvalidOperationException(
                                String.Format("Неизвестная метка {0} для {1} в запросе", tag, oid));
                        }

                        // IsTagAllowed has already passed, so First finds a match here; the
                        // compare is ordinal and case-sensitive, and when several allowed values
                        // share a tag the first one in the list wins.
                        requestExtension = templateExtension.AllowedValues
                            .First(av => string.Equals(av.Tag, tag))
                            .GetExtension();
                    }
                }

                // При наличии записи в шаблоне и наличии запроса расширения, 
                // используем значение из запроса 
                if (requestExtension != null && templateExtension.PriorityRequest || value == null)
                {
                    // The condition is read as (request value and PriorityRequest) or no template
                    // value, because && binds tighter than ||. So the request value replaces a
                    // template value only with PriorityRequest, and fills an empty one in any
                    // case; if both are null, value stays null.
                    value = requestExtension;
                }
            }

            if (value != null)
            {
                // A value is written when the template always adds it or when a request value or
                // tag was handled; SetEnabledCertificateExtension also turns it on, undoing the
                // earlier disable of request extensions. The early return skips the required check
                // below.
                if (templateExtension.AddAlways || processed)
                {
                    // Проставляем расширение 
                    ExtensionSetEnabledCertificateExtension.SetEnabledCertificateExtension(sp, value);

                    // Пишем лог о добавлении расширения в запрос
                    var logMessage = new StringBuilder();
                    logMessage.AppendFormat(
                        "В запрос добавлено расширение {0} ({1})",
                        templateExtension.Oid.Value,
                        templateExtension.Oid.FriendlyName);
                    logMessage.AppendLine();
                    logMessage.AppendLine("Значение :");
                    logMessage.AppendLine(value.Format(true));

                    Logger.Instance.PulsePolicyLogMessage(Description, logMessage.ToString());
                    return;
                }
            }

            // Reached when nothing was written; a required extension with no accepted request
            // value or tag stops the request here.
            if (!processed && templateExtension.RequiredInRequest)
            {
                throw new InvalidOperationException(
                    String.Format("В запросе отсутствует обязательное расширение {0} с допустимым значением", oid));
            }
        }

        /// <summary>
        /// Sets the RawName property. For a CA template the subject comes from the request as it
        /// is; otherwise it is built from the template SubjectName and the requester's profile,
        /// with UTF-8 forced. A null result, such as a non-CA template without SubjectName, is
        /// logged and thrown as InvalidOperationException.
        /// </summary>
        private void UpdateSubjectName(IServerPolicy sp, PkiCertTemplate template)
        {
            var reqSubjectName = template.IsCA ? ExtensionGetReqSubjectName.GetReqSubjectName(sp)
                : template.SubjectName == null
                    ? null
                    : template.SubjectName.Encode(ExtensionGetCpRaProfile.GetCpRaProfile(sp), DistinguishedNameEncodingSettings.ForceUtf8Unicode);
            if (reqSubjectName == null)
            {
                var reqId = sp.GetRequestProperty("RequestID");
                var msgFormat = "Не удалось определить поле субъекта для запроса {0}.Выпуск сертификата по запросу невозможен.";
                var msg = string.Format(CultureInfo.CurrentCulture, msgFormat, reqId);
                Logger.Instance.PulsePolicyLogMessage(Description, msg);
                throw new InvalidOperationException(msg);
            }

            sp.SetCertificateProperty("RawName", reqSubjectName.RawData);
        }

        /// <summary>
        /// Builds the subject alternative name from the template definition and the requester's
        /// profile. Missing DNS, e-mail, GUID or UPN components are only logged; the extension is
        /// still encoded from whatever the profile holds. A null encoding is logged and returned as
        /// null, which ProccesExtension treats like no template value.
        /// </summary>
        private X509Extension GetSubjectAltName(IServerPolicy sp, PkiCertTemplate template)
        {
            if (template.ExtensionSubjectAltName != null)
            {
                // With no profile an empty ProfileAttributes is used, so the checks below report
                // every required component as missing instead of failing on null.
                var signerInfo = ExtensionGetCpRaProfile.GetCpRaProfile(sp) ?? new ProfileAttributes();
                var messages = new List<string>();
                // For DNS, GUID and UPN one attribute is read first and a second one is used only
                // when the first is empty; each check reports a component missing only if both are
                // empty.
                if (template.ExtensionSubjectAltName.RequireDns)
                {
                    var dns = string.IsNullOrEmpty(signerInfo["1.2.643.2.2.44.5"])
                                    ? signerInfo["1.2.643.2.2.44.3"]
                                    : signerInfo["1.2.643.2.2.44.5"];
                    if (string.IsNullOrEmpty(dns))
                    {
                        messages.Add("DNS компонента (1.2.643.2.2.44.5) профиля пользователя для запроса {0} не заполнена.");
                    }
                }

                if (template.ExtensionSubjectAltName.RequireEmail &&
                    string.IsNullOrEmpty(signerInfo["1.2.840.113549.1.9.1"]))
                {
                    messages.Add("Компонента адрес e-mail (1.2.840.113549.1.9.1) профиля пользователя для запроса {0} не заполнена.");
                }

                if (template.ExtensionSubjectAltName.RequireDirectoryGuid)
                {
                    var guid = string.IsNullOrEmpty(signerInfo["1.3.6.1.4.1.311.25.1"])
                                    ? signerInfo["1.2.840.113556.1.4.2"]
                                    : signerInfo["1.3.6.1.4.1.311.25.1"];
                    if (string.IsNullOrEmpty(guid))
                    {
                        messages.Add("Компонента GUID контроллера домена (1.3.6.1.4.1.311.25.1) профиля пользователя для запроса {0} не заполнена.");
                    }
                }

                if (template.ExtensionSubjectAltName.RequireUpn)
                {
                    var upn = string.IsNullOrEmpty(signerInfo["1.3.6.1.4.1.311.20.2.3"])
                                    ? signerInfo["1.2.840.113556.1.4.656"]
                                    : signerInfo["1.3.6.1.4.1.311.20.2.3"];
                    if (string.IsNullOrEmpty(upn))
                    {
                        messages.Add("Компонента UPN (1.3.6.1.4.1.311.20.2.3) профиля пользователя для запроса {0} не заполнена.");
                    }
                }

                // The collected lines are joined with newlines into one format string, and each
                // {0} in them is filled with the request ID; the header line goes on the end of
                // the joined text.
                if (messages.Count > 0)
                {
                    messages.Add("Невозможно выполнить построение следующих частей расширения альтернативного имени субъекта:");
                    var reqId = sp.GetRequestProperty("RequestID");
                    var msgFormat = string.Join(Environment.NewLine, messages.ToArray());
                    var msg = string.Format(CultureInfo.CurrentCulture, msgFormat, reqId);
                    Logger.Instance.PulsePolicyLogMessage(Description, msg);
                }

                // Encoding runs whether or not the checks above found gaps.
                var extension =
                    template.ExtensionSubjectAltName.Encode(
                        signerInfo,
                        DistinguishedNameEncodingSettings.ForceUtf8Unicode);
                if (extension != null)
                {
                    return extension;
                }
                else
                {
                    var reqId = sp.GetRequestProperty("RequestID");
                    var msgFormat = "Не удалось определить профиль пользователя для запроса {0}. Расширение альтернативного имени субъекта не может быть построено.";
                    var msg = string.Format(CultureInfo.CurrentCulture, msgFormat, reqId);
                    Logger.Instance.PulsePolicyLogMessage(Description, msg);
                }
            }

            return null;
        }

        /// <summary>
        /// Computes and writes NotBefore and NotAfter. The start is the request date or issue time
        /// minus clock skew; the end is the request date or issue time plus the validity span, and
        /// the request date may not pass that. Both are then narrowed by any NotBefore or NotAfter
        /// already on the request, checked for order, optionally truncated to whole minutes,
        /// written and logged.
        /// </summary>
        private void UpdateValidity(
            IServerPolicy sp,
            PkiCertTemplate template)
        {
            // Получим параметры дат из запроса, а при их отсутствии - из шаблона
            var issueDateTime = (DateTimeOffset)sp.GetCertificateProperty("IssueDateTime");
            // Example: issue time 12:00 with ClockSkewMinutes 10 gives 11:50; a requested start of
            // 11:40 is earlier and throws, while 11:55 is kept.
            var notBefore = issueDateTime.AddMinutes(-settings.ClockSkewMinutes);
            var startDateByRequest = GetStartDateByRequest(sp, template);
            var startDate = startDateByRequest ?? notBefore;
            if (startDate < notBefore)
            {
                ThrowCertificateValidityPeriodConflictException();
            }

            var validitySpan = GetValiditySpan(sp, template);
            // With no span from the template or the request the end falls back to the issue time
            // itself, leaving a certificate valid only from the start up to the moment of issue.
            var expDate = validitySpan == null
                ? issueDateTime
                : issueDateTime.Add(validitySpan);
            var expirationDateByRequest = GetExpirationDateByRequest(sp, template);
            var expiration = expirationDateByRequest ?? expDate;
            // A requested end date may shorten the certificate but never take it past issue time
            // plus the allowed span.
            if (expiration > expDate)
            {
                ThrowCertificateValidityPeriodConflictException();
            }

            const string notBeforePropName = "NotBefore";
            // The existing properties only narrow the range: a later NotBefore moves the start
            // forward, and an earlier NotAfter pulls the end back.
            var notBeforeFromSP = (DateTimeOffset?)sp.GetCertificateProperty(notBeforePropName);
            if (notBeforeFromSP != null && notBeforeFromSP.Value > startDate)
            {
                startDate = notBeforeFromSP.Value;
            }

            const string notAfterPropName = "NotAfter";
            var notAfterFromSP = (DateTimeOffset?)sp.GetCertificateProperty(notAfterPropName);
            if (notAfterFromSP != null && notAfterFromSP.Value < expiration)
            {
                expiration = notAfterFromSP.Value;
            }

            // The narrowing can cross the two dates, for example with an existing NotAfter before
            // the requested start, and that is refused as a conflict.
            if (startDate > expiration)
            {
                ThrowCertificateValidityPeriodConflictException();
            }

            // Truncation is applied after every check, so both dates only move earlier, and a
            // start that equals the end stays valid.
            if (settings.CertificateTimeRoundingForCompatibilityEnabled)
            {
                // Для обратной совместимости сроков действия с УЦ версии 2.0 усекаем
                // время начала и окончания действия сертификата до целых минут.
                startDate = TruncateDateTime.Truncate(startDate, TimeSpan.TicksPerMinute);
                expiration = TruncateDateTime.Truncate(expiration, TimeSpan.TicksPerMinute);
            }

            // GetKeyValidity reads these two properties with non-nullable casts, so this must run
            // before the extension loop.
            sp.SetCertificateProperty("NotBefore", startDate);
            sp.SetCertificateProperty("NotAfter", expiration);

            var reqId = sp.GetRequestProperty("RequestID");
            var msgFormat = "Изменены сроки действия в запросе на сертификат {0} на NotBefore: {1}, NotAfter: {2}";
            var msg = string.Format(CultureInfo.CurrentCulture, msgFormat, reqId, startDate, expiration);
            Logger.Instance.PulsePolicyLogMessage(Description, msg);
        }

        /// <summary>
        /// Builds the private key usage period from the certificate NotBefore to a key end date.
        /// The end starts at the certificate NotAfter, is capped by the template key period, can be
        /// replaced by a request period or a request end date when the template gives them roles,
        /// and must stay after NotBefore and no later than the cap.
        /// </summary>
        private X509Extension GetKeyValidity(IServerPolicy sp, PkiCertTemplate template)
        {
            const string validityStart = "NotBefore";
            var validityStartFromSP = (DateTimeOffset)sp.GetCertificateProperty(validityStart);

            const string validityExpiration = "NotAfter";
            var validityExpirationFromSP = (DateTimeOffset)sp.GetCertificateProperty(validityExpiration);

            // Example: certificate valid one year, template key period three months, so keyExpire
            // becomes NotBefore plus three months; a request period of six months then throws, and
            // one of one month sets keyExpire to NotBefore plus one month.
            var keyExpire = validityExpirationFromSP;

            var validityRole = RoleList.None;
            var optionalInTemplate = true;
            // Unlike the certificate validity code, optional defaults to true here, so a template
            // with no key period never requires one in the request.
            if (template.PrivateKeyValidityPeriod != null)
            {
                var validitySpan =
                    new VariableTimeSpan(
                        template.PrivateKeyValidityPeriod.UnitType.ToString(),
                        template.PrivateKeyValidityPeriod.Value);
                validityRole = template.PrivateKeyValidityPeriod.Role;
                optionalInTemplate = template.PrivateKeyValidityPeriod.Optional;
                var expDateFromSpanInTemplate = validityStartFromSP.Add(validitySpan);
                if (expDateFromSpanInTemplate < keyExpire)
                {
                    keyExpire = expDateFromSpanInTemplate;
                }
            }

            var keyExpireDateInTemplatesRole = RoleList.None;
            var keyExpireDateInTemplatesOptional = true;
            if (template.PrivateKeyValidityExpirationDate != null)
            {
                keyExpireDateInTemplatesRole = template.PrivateKeyValidityExpirationDate.Role;
                keyExpireDateInTemplatesOptional = template.PrivateKeyValidityExpirationDate.Optional;
            }

            // периоду действия из запроса доверяем больше чем шаблону
            var unitsFromRequest = sp.GetRequestAttribute("CpRaKeyPeriodUnits");
            var valueFromRequest = sp.GetRequestAttribute("CpRaKeyPeriod");
            var isValidityPeriodInRequest = !string.IsNullOrEmpty(unitsFromRequest)
                || !string.IsNullOrEmpty(valueFromRequest);

            // A request period becomes the new key end, and the later end-date check is measured
            // against it.
            if (isValidityPeriodInRequest && validityRole != RoleList.None)
            {
                var validitySpanFromRequest = new VariableTimeSpan(unitsFromRequest, valueFromRequest);
                var expDateFromSpanInRequest = validityStartFromSP.Add(validitySpanFromRequest);
                if (expDateFromSpanInRequest > keyExpire)
                {
                    ThrowKeyUsagePeriodConflict();
                }

                keyExpire = expDateFromSpanInRequest;
            }

            DateTimeOffset? expirationDateFromRequest = null;
            string expirationDate = sp.GetRequestAttribute("CpRaKeyExpirationDate");
            if (!string.IsNullOrEmpty(expirationDate))
            {
                var invariantCulture = CultureInfo.InvariantCulture;
                expirationDateFromRequest = DateTimeOffset.ParseExact(
                    expirationDate, "yyyyMMddHHmmssK", invariantCulture);
            }

            // The missing and conflict checks run after the request period has been applied; a
            // period sent against a template without a role already passed the block above and
            // throws here.
            if (!optionalInTemplate && validityRole != RoleList.None && !isValidityPeriodInRequest)
            {
                ThrowKeyUsagePeriodMissing();
            }

            if (!keyExpireDateInTemplatesOptional
                && keyExpireDateInTemplatesRole != RoleList.None
                && !expirationDateFromRequest.HasValue)
            {
                ThrowKeyExpirationDateMissing();
            }

            if (validityRole == RoleList.None && isValidityPeriodInRequest)
            {
                ThrowKeyUsagePeriodConflict();
            }

            if (keyExpireDateInTemplatesRole == RoleList.None && expirationDateFromRequest.HasValue)
            {
                ThrowKeyExpirationDateConflict();
            }

            var keyExpireResult = keyExpire;
            // A request end date with a role overrides the period-based end but must still satisfy
            // the bound check below.
            if (keyExpireDateInTemplatesRole != RoleList.None && expirationDateFromRequest.HasValue)
            {
                keyExpireResult = expirationDateFromRequest.Value;
            }

            // Example: NotBefore 1 January and keyExpire 1 April; a request end of 1 May throws, 1
            // January throws because it is not after the start, and 1 March is used.
            if (keyExpireResult > keyExpire
                || keyExpireResult <= validityStartFromSP)
            {
                ThrowKeyUsagePeriodConflict();
            }

            // The key period always starts at the certificate NotBefore, and the extension is
            // marked non-critical.
            return new X509PrivateKeyUsagePeriodExtension(validityStartFromSP, keyExpireResult, false);
        }

        /// <summary>
        /// Возвращает расширение 1.3.6.1.4.1.311.21.7 - CertificateTemplate.
        /// </summary>
        /// <param name="sp">IServerPolicy интерфейс</param>
        /// <param name="template">The template.</param>
        private X509Extension GetCertificateTemplateExtension(IServerPolicy sp, PkiCertTemplate template)
        {
            // The template's ID and version numbers are copied into the extension as they are,
            // with no value from the request.
            return new X509CertificateTemplateExtension(
                template.TemplateId,
                template.SchemaVersion,
                template.MinorRevision);
        }

        /// <summary>
        /// For a CA template, returns a basic constraints extension with CA set, marked critical,
        /// and with the smaller of the request and template path lengths, or no limit if neither
        /// sets one. For other templates, returns a non-CA extension only if the request carried
        /// basic constraints, keeping its criticality; otherwise null.
        /// </summary>
        private X509Extension GetBasicConstraints(IServerPolicy sp, PkiCertTemplate template)
        {
            var basicConstraintsOid = "2.5.29.19";
            var requestExtension = sp.GetCertificateExtension(basicConstraintsOid);
            var originalExtension = requestExtension == null
                                        ? null
                                        : new X509BasicConstraintsExtension(requestExtension,
                                                                            requestExtension.Critical);

            var pathLengthConstraintCA = false;
            X509BasicConstraintsExtension basicConstraints = null;
            if (template.IsCA)
            {
                // Сертификат должен быть ЦС, устанавливаем признак ЦС в расширении
                // BasicConstraints в true.
                pathLengthConstraintCA = true;

                // -1 stands for no path length limit from the request.
                var pathLength = originalExtension == null || !originalExtension.HasPathLengthConstraint
                                        ? -1
                                        : originalExtension.PathLengthConstraint;
                var pathLengthFromTemplate = template.ExtensionBasicConstraintsPathLength;
                if (pathLengthFromTemplate != null)
                {
                    if (pathLength == -1)
                    {
                        pathLength = pathLengthFromTemplate.Value;
                    }
                    else
                    {
                        // Example: request path length 3 and template 1 gives 1; with no request
                        // limit the template value 2 is used as is.
                        pathLength = Math.Min(pathLength, pathLengthFromTemplate.Value);
                    }
                }

                var pathLengthConstraint = pathLength > -1;

                // The fourth argument is the critical flag, which is always true on this CA
                // branch.
                basicConstraints =
                    new X509BasicConstraintsExtension(true, pathLengthConstraint,
                                                      pathLengthConstraint ? pathLength : 0, pathLengthConstraintCA);
            }
            else if (originalExtension != null)
            {
                // A request asking for basic constraints on a non-CA template is rewritten with CA
                // false and no path length, so the request cannot make itself a CA.
                basicConstraints =
                    new X509BasicConstraintsExtension(false, false, 0, originalExtension.Critical);
            }

            return basicConstraints;
        }

        /// <summary>
        /// Обновляет расширение "Key Usage" в общем списке расширений
        /// </summary>
        /// <param name="sp">Политика по умолчанию</param>
        /// <param name="template">Шаблон сертификата</param>
        private void UpdateKeyUsageExtension(IServerPolicy sp, PkiCertTemplate template)
        {
            // Writes a critical key usage extension from the template flags whenever any flag is
            // set, replacing whatever the request held.
            var keyUsageFlags = X509KeyUsageFlags.None;
            var keyUsageValue = template.KeyUsage;

            if (keyUsageValue != null)
            {
                keyUsageFlags = keyUsageValue.GetFlags();
            }

            if ((keyUsageFlags & X509KeyUsageFlags.DigitalSignature) != 0
                || keyUsageFlags != X509KeyUsageFlags.None)
            {
                var extension = new X509KeyUsageExtension(
                        keyUsageFlags,
                        true);

                // Перезаписываем расширение без проверки (используем универсальный метод не задумываясь)
                ExtensionSetEnabledCertificateExtension.SetEnabledCertificateExtension(sp, extension);
            }
            else if (sp.Extensions.Contains("2.5.29.37"))
            {
                sp.SetCertificateExtensionState("2.5.29.15", false, false);
            }
        }

        private void UpdateEnhancedKeyUsageExtension(IServerPolicy sp, PkiCertTemplate template)
        {
            // Collects the EKU OIDs from every KeyPurpose entry; each entry may hold a
            // comma-separated list, so "a, b,,c" gives a, b and c with blanks dropped and spaces
            // trimmed.
            var oidCollection = new System.Security.Cryptography.OidCollection();
            foreach (var purpose in template.KeyPurpose)
            {
                var values = purpose.Values.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                foreach (var v in values)
                {
                    oidCollection.Add(new Oid(v.Trim()));
                }
            }

            // The extension is critical only if the template lists it as critical and none of the
            // OIDs is the any-purpose value 2.5.29.37.0.
            bool isCritical = template.CriticalExtension.Contains("2.5.29.37")
                && !oidCollection.Cast<Oid>().Any(x => x.Value == "2.5.29.37.0");

            if (oidCollection.Count > 0)
            {
                var extension = new X509EnhancedKeyUsageExtension(oidCollection, isCritical);

                // Перезаписываем расширение без проверки (используем универсальный метод не задумываясь)
                ExtensionSetEnabledCertificateExtension.SetEnabledCertificateExtension(sp, extension);
            }
            else
            {
                // With no template OIDs the request's EKU extension is kept but its criticality is
                // set from the template, and its enabled state is left as it is.
                var existingEKUExt = sp.GetCertificateExtension("2.5.29.37");
                if (existingEKUExt != null)
                {
                    sp.SetCertificateExtensionState(
                        "2.5.29.37",
                        isCritical,
                        existingEKUExt.Enabled);
                }
            }
        }

        /// <summary>
        /// Same scheme as the EKU method, for certificate policies: OIDs from the CertPurpose
        /// lists, criticality from the template, and a request extension kept with adjusted
        /// criticality when the template gives no OIDs.
        /// </summary>
        private void UpdateCertPoliciesExtension(IServerPolicy sp, PkiCertTemplate template)
        {
            var oidCollection = new System.Security.Cryptography.OidCollection();
            foreach (var purpose in template.CertPurpose)
            {
                var values = purpose.Values.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                foreach (var value in values)
                {
                    oidCollection.Add(new Oid(value.Trim()));
                }
            }

            var criticalFlag = template.CriticalExtension.Contains("2.5.29.32");
            if (oidCollection.Count > 0)
            {
                var extension =
                    new X509CertificatePoliciesExtension(
                        oidCollection,
                        criticalFlag);

                // Перезаписываем расширение без проверки (используем универсальный метод не задумываясь)
                ExtensionSetEnabledCertificateExtension.SetEnabledCertificateExtension(sp, extension);
            }
            else
            {
                var existingCertPoliciesExt = sp.GetCertificateExtension("2.5.29.32");
                if (existingCertPoliciesExt != null)
                {
                    sp.SetCertificateExtensionState(
                        "2.5.29.32",
                        criticalFlag,
                        existingCertPoliciesExt.Enabled);
                }
            }
        }

        /// <summary>
        /// Only when the template asks for it and the request's EKU extension is present and
        /// enabled, re-encodes the EKU OIDs as a policies-style extension under the OID
        /// 1.3.6.1.4.1.311.21.10, keeping the EKU criticality; otherwise returns null.
        /// </summary>
        private X509Extension GetApplicationCertPoliciesExtension(IServerPolicy sp, PkiCertTemplate template)
        {
            if (template.PkiCertificateApplicationPolicy)
            {
                var eku = sp.GetCertificateExtension("2.5.29.37");
                if (eku != null && eku.Enabled)
                {
                    var requestEKUsageExt =
                        new X509EnhancedKeyUsageExtension(eku, eku.Critical);

                    var applicationPolicyOid = new Oid("1.3.6.1.4.1.311.21.10");
                    return new CryptoPro.CertEncode.X509CertificatePoliciesExtension(
                        applicationPolicyOid,
                        requestEKUsageExt.EnhancedKeyUsages,
                        eku.Critical);
                }
            }

            return null;
        }

        /// <summary>
        /// Adds the OCSP no-check extension with fixed content only when the template turns it on;
        /// its criticality comes from the template's critical list.
        /// </summary>
        private void UpdatePkixOcspNoCheckExtension(IServerPolicy sp, PkiCertTemplate template)
        {
            if (!template.EnrollmentAddOcspNocheck)
            {
                return;
            }

            const string id_pkix_ocsp_nocheck = "1.3.6.1.5.5.7.48.1.5";
            var ocspNocheckExtension = new X509Extension(id_pkix_ocsp_nocheck, new byte[] { 0, 5 }, template.CriticalExtension.Contains(id_pkix_ocsp_nocheck));

            // Перезаписываем расширение без проверки (используем универсальный метод не задумываясь)
            ExtensionSetEnabledCertificateExtension.SetEnabledCertificateExtension(sp, ocspNocheckExtension);
        }

        /// <summary>
        /// Any non-null InhibitAnyPolicy in the template adds the extension with the same fixed
        /// content and a template-driven critical flag; the configured value itself is not read.
        /// </summary>
        private void UpdateInhibitAnyPolicyExtension(IServerPolicy sp, PkiCertTemplate template)
        {
            if (template.InhibitAnyPolicy == null)
            {
                return;
            }

            const string inhibitAnyPolicyOid = "2.5.29.54";
            var inhibitAnyPolicyExtension = new X509Extension(
                inhibitAnyPolicyOid, new byte[] { 0, 5 }, template.CriticalExtension.Contains(inhibitAnyPolicyOid));

            // Перезаписываем расширение без проверки (используем универсальный метод не задумываясь)
            ExtensionSetEnabledCertificateExtension.SetEnabledCertificateExtension(sp, inhibitAnyPolicyExtension);
        }

        /// <summary>
        /// Touches only extensions with origin Init, the ones that came in the request, and keeps
        /// their critical flag; server-added extensions and those already in the wanted state are
        /// left alone.
        /// </summary>
        private void EnableAllRequestExtensions(IServerPolicy sp, Boolean enabled)
        {
            foreach (string oid in sp.Extensions)
            {
                var extension = sp.GetCertificateExtension(oid);
                if (extension.Enabled != enabled && extension.Origin == CertServerExtensionOrigin.Init)
                {
                    sp.SetCertificateExtensionState(oid, extension.Critical, enabled);
                }
            }
        }

        /// <summary>
        /// For each custom extension in the template, a non-empty value overwrites the request's
        /// extension with template criticality. When there is no value but Any is set, a request
        /// extension with that OID is re-enabled as it stands, and nothing is added if the request
        /// lacks it.
        /// </summary>
        private void UpdateCustomExtensions(IServerPolicy sp, PkiCertTemplate template)
        {
            foreach (var customExtension in template.CustomExtension)
            {
                var oid = customExtension.ExtensionId;

                if (customExtension.ExtensionValue != null)
                {
                    var value = customExtension.ExtensionValue.Value;
                    if (value != null && value.Length > 0)
                    {
                        var criticalFlag = template.CriticalExtension.Contains(oid);
                        var extension = new X509Extension(oid, value, criticalFlag);

                        // Перезаписываем расширение без проверки (используем универсальный метод не задумываясь)
                        ExtensionSetEnabledCertificateExtension.SetEnabledCertificateExtension(sp, extension);
                    }
                }
                else if (customExtension.Any != null)
                {
                    var existingExtension = sp.GetCertificateExtension(oid);
                    if (existingExtension != null)
                    {
                        sp.SetCertificateExtensionState(oid, existingExtension.Critical, true);
                    }
                }
            }
        }

        /// <summary>
        /// Skips the extension when the template has none or all four fields are empty; otherwise
        /// it writes all four fields, empty ones included, and replaces any existing extension.
        /// </summary>
        private void UpdateIssuerSignTool(IServerPolicy sp, PkiCertTemplate template)
        {
            // Если шаблон отсутсвует или поля пустые - не обновляем
            if (template.ExtensionIssuerSignTool == null ||
                (string.IsNullOrEmpty(template.ExtensionIssuerSignTool.SignTool) &&
                    string.IsNullOrEmpty(template.ExtensionIssuerSignTool.CATool) && 
                    string.IsNullOrEmpty(template.ExtensionIssuerSignTool.SignToolCert) && 
                    string.IsNullOrEmpty(template.ExtensionIssuerSignTool.CAToolCert)))
            {
                return;
            }

            var extensionIssuerSignTool = template.ExtensionIssuerSignTool;
            var issuerSignToolExt = new X509IssuerSignToolExtension(
                extensionIssuerSignTool.SignTool, 
                extensionIssuerSignTool.CATool,
                extensionIssuerSignTool.SignToolCert,
                extensionIssuerSignTool.CAToolCert);

            ExtensionSetEnabledCertificateExtension.SetEnabledCertificateExtension(sp, issuerSignToolExt);
        }

        /// <summary>
        /// An empty or null subject sign tool in the template means no extension is written.
        /// </summary>
        private void UpdateSubjectSignTool(IServerPolicy sp, PkiCertTemplate template)
        {
            if (string.IsNullOrEmpty(template.ExtensionSubjectSignTool))
            {
                return;
            }

            var subjectSignTool = new X509SubjectSignToolExtension(template.ExtensionSubjectSignTool);

            ExtensionSetEnabledCertificateExtension.SetEnabledCertificateExtension(sp, subjectSignTool);
        }

        /// <summary>
        /// Only root CA templates are affected: an enabled AKI extension is switched off with its
        /// criticality kept, and nothing is added for other templates.
        /// </summary>
        private void UpdateAuthorityKeyIdentifierExtension(IServerPolicy sp, PkiCertTemplate template)
        {
            if (template.GeneralEnrollmentIsRootCA)
            {
                var existingExtension = sp.GetCertificateExtension("2.5.29.35");
                if (existingExtension != null && existingExtension.Enabled)
                {
                    sp.SetCertificateExtensionState(
                        existingExtension.Oid.Value,
                        existingExtension.Critical,
                        false);
                }
            }
        }

        /// <summary>
        /// Runs after the extension loop, so a CDP extension already present on sp at that point,
        /// from the request or the loop, stops the fallback for non-root templates.
        /// </summary>
        private void UpdateCertDistPointExtension(IServerPolicy sp, PkiCertTemplate template)
        {
            var existingExtension = sp.GetCertificateExtension("2.5.29.31");
            // A root CA certificate gets no CDP: an enabled one is switched off whatever its
            // origin.
            if (template.GeneralEnrollmentIsRootCA)
            {
                if (existingExtension != null && existingExtension.Enabled)
                {
                    sp.SetCertificateExtensionState(
                        existingExtension.Oid.Value,
                        existingExtension.Critical,
                        false);
                }
            }
            else if (existingExtension == null && crlPublicationURLs != null)
            {
                // В случае отсутствия СDP в запросе будет добавлено СDP-расширение
                var substitute = new UrlPatternSubstitute(sp, true);
                // A null result, for example when no pattern yields a URL, leaves the request
                // without CDP and writes no log entry.
                var cdpExt = substitute.ToCdpExtension(crlPublicationURLs);
				if (cdpExt != null)
				{
					sp.SetCertificateExtension(cdpExt);
					// The fallback extension is always non-critical and enabled, and it is marked
					// with server origin so it is not treated as part of the request.
					sp.SetCertificateExtensionState(cdpExt.Oid.Value, false, true);
                    InitialPolicy.SetServerOrigin(sp, cdpExt.Oid.Value);

                    PulseAddedCdpExtensionEvent(sp, cdpExt);
				}
            }
        }

        /// <summary>
        /// Same flow as the CDP method, for authority information access: switched off for root CA
        /// templates, otherwise added from certPublicationURLs only when none is present, marked
        /// with server origin and logged.
        /// </summary>
        private void UpdateAuthorityInformationAccessExtension(IServerPolicy sp, PkiCertTemplate template)
        {
            var existingExtension = sp.GetCertificateExtension("1.3.6.1.5.5.7.1.1");
            if (template.GeneralEnrollmentIsRootCA)
            {
                if (existingExtension != null && existingExtension.Enabled)
                {
                    sp.SetCertificateExtensionState(
                        existingExtension.Oid.Value,
                        existingExtension.Critical,
                        false);
                }
            }
            else if (existingExtension == null && certPublicationURLs != null)
            {
                // В случае отсутствия AIA в запросе и наличия в политике URL для публикации,
                // будет добавлено AIA-расширение
                var substitution = new UrlPatternSubstitute(sp, false);
                var aiaExt = substitution.ToAiaExtension(certPublicationURLs); 
                if (aiaExt != null)
                {
                    sp.SetCertificateExtension(aiaExt);
                    sp.SetCertificateExtensionState(aiaExt.Oid.Value, false, true);
                    InitialPolicy.SetServerOrigin(sp, aiaExt.Oid.Value);

                    PulseAddedAiaExtensionEvent(sp, aiaExt);
                }
            }
        }
        #endregion

        #region Using CpRaExtensions Tags for Extensions OID Selection
        /// <summary>
        /// Parses the CpRaExtensions attribute, a list of key=value pairs separated by semicolons,
        /// into requestTags. Example: "1.2.3=a;4.5.6" gives 1.2.3 mapped to "a" and 4.5.6 mapped to
        /// an empty string. A missing or empty attribute leaves the dictionary empty.
        /// </summary>
        private void InitRequestTagsCollection(IServerPolicy sp)
        {
            requestTags = new Dictionary<string, string>();

            var cpreqExt = sp.GetRequestAttribute("CpRaExtensions");
            if (String.IsNullOrEmpty(cpreqExt))
            {
                return;
            }

            foreach (var item in cpreqExt.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
            {
                var itemParts = item.Split("=".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // When a key repeats, the first occurrence wins and later ones are ignored.
                if (!requestTags.ContainsKey(itemParts[0]))
                {
                    requestTags.Add(itemParts[0],
                        itemParts.Length > 1 ? itemParts[1] : String.Empty);
                }
            }
        }
        #endregion

        #region События

        /// <summary>
        /// Logs the added AIA extension with its access locations joined by newlines, so the log
        /// names every address placed in the certificate.
        /// </summary>
        private void PulseAddedAiaExtensionEvent(IServerPolicy sp, X509AuthorityInfoAccessExtension aia)
        {
            var reqId = sp.GetRequestProperty("RequestID");
            var extIdStr = aia.Oid.Value;

            var accessPointsStrCollection = new StringCollection();
            foreach (var accessDesc in aia.AccessDescriptions)
            {
                var accessLocation = accessDesc.AccessLocation;
                accessPointsStrCollection.Add(accessLocation.ToString());
            }

            var accessDescStr = string.Join("\n", accessPointsStrCollection.Cast<string>().ToArray());

            var msgFormat = "Добавлено расширение \"{0}\" в запрос {1}.: AccessDescriptions = {2}";
            var msg = string.Format(CultureInfo.CurrentCulture, msgFormat, extIdStr, reqId, accessDescStr);
            Logger.Instance.PulsePolicyLogMessage(Description, msg);
        }

        /// <summary>
        /// Logs the added CDP extension with every full name of every distribution point, flattened
        /// into one newline-separated list.
        /// </summary>
        private void PulseAddedCdpExtensionEvent(IServerPolicy sp, X509CrlDistributionPointsExtension cdp)
        {
            var reqId = sp.GetRequestProperty("RequestID");
            var extIdStr = cdp.Oid.Value;

            var distPoints = cdp.DistributionPoints;
            
            var distPointsStrCollection = new StringCollection();
            foreach (var distPoint in distPoints)
            {
                var names = distPoint.DistributionPointName.FullName;
                foreach (var name in names)
                {
                    distPointsStrCollection.Add(name.ToString());
                }
            }

            var distPointsStr = string.Join("\n", distPointsStrCollection.Cast<string>().ToArray());

            var msgFormat = "Добавлено расширение \"{0}\" в запрос {1}.: DistributionPointList = {2}";
            var msg = string.Format(CultureInfo.CurrentCulture, msgFormat, extIdStr, reqId, distPointsStr);
            Logger.Instance.PulsePolicyLogMessage(Description, msg);
        }

        #endregion        
    }
}
