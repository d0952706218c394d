/*
 * Checks and adjusts a certificate request as the final policy step. VerifyRequest first
 * classifies the request as root CA, other CA or end entity. It then runs these steps in a fixed
 * order: shorten validity, shorten the private key usage period, force or forbid CA key-usage
 * bits, require a subject key identifier, check policy mappings against certificate policies,
 * reject empty EKU and application-policy extensions, and pick a disposition. Validity limits come
 * from the constructor. The subordinate-CA disposition and the edit flags are read in Initialize.
 * Structural faults throw InvalidOperationException, while subject-name, algorithm and disposition
 * checks return Fail or Pending.
 */
namespace CertificateService.BusinessLogic
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using CertificateService.BusinessLogic.Properties;
    using CryptoPro.CertEncode;
    using CryptoPro.Configuration;
    using CryptoPro.Native;
    using CryptoPro.Native.CommonUtil;
    using CryptoPro.Native.CertSrv;

    /// <summary>
    /// Passes PN and PD to the base constructor; log lines below are written under the base class's
    /// Description.
    /// </summary>
    internal class UltimatePolicy : DefaultPolicyAndManageModule
    {
        private const string PN = "Финальная политика обработки запросов";

        private const string PD =
                @"Политика выполняет проверку запроса на сертификат после выполнения всех подключаемых модулей политики. Модификаций запроса политика не занимается - либо InstantOk, либо выбрасывает исключение.";

        /// <summary>
        /// Period counted from NotBefore for root CA requests; for these it replaces the requested
        /// NotAfter even when the result is later.
        /// </summary>
        private readonly VariableTimeSpan rootValidity;

        /// <summary>
        /// Period for every request that is not a root CA, subordinate CAs included; it is applied
        /// only when it ends before the requested NotAfter.
        /// </summary>
        private readonly VariableTimeSpan clientValidity;

        /// <summary>
        /// Upper bound for the private key usage period; a UnitCount of zero or less means no bound
        /// is set, and the extension is then rebuilt only when the request already carries an
        /// enabled one.
        /// </summary>
        private readonly VariableTimeSpan clientPrivateKeyValidity;

        //Поведение проверки запросов для корневого ЦС.
        private RegRequestDisposition dispositionBehaviour;

        //Поведение проверки запросов для подчиненных ЦС.
        private RegRequestDisposition dispositionBehaviourCa;

        //Флаги редактирования.
        private int editFlags;

        /// <summary>
        /// Sets the validity periods and the end-entity disposition; dispositionBehaviourCa and
        /// editFlags keep their default of zero until Initialize runs.
        /// </summary>
        public UltimatePolicy(VariableTimeSpan rootValidity, VariableTimeSpan clientValidity,
                              VariableTimeSpan clientPrivateKeyValidity, RegRequestDisposition requestDisposition)
            : base(PN, PD, Utility.ProductVersion)
        {
            this.rootValidity = rootValidity;

            this.clientValidity = clientValidity;

            this.clientPrivateKeyValidity = clientPrivateKeyValidity;

            this.dispositionBehaviour = requestDisposition;
        }

        /// <summary>
        /// Loads the subordinate-CA disposition and the edit flags from the settings reached
        /// through navigator; UpdateKeyUsage and GetRequestDisposition read both fields.
        /// </summary>
        public override void Initialize(IConfigEntryNavigator navigator, Pki pkiPolicy)
        {
            var settings = DefaultPoliciesSettings.GetSettings(navigator);
            this.dispositionBehaviourCa = (RegRequestDisposition)settings.CARequestDisposition;
            this.editFlags = settings.EditFlags;
        }

        /// <summary>
        /// The order matters: UpdateValidity writes NotAfter before UpdatePrivateKeyValidity reads
        /// it, so the key period is clamped to the already-shortened certificate end; any exception
        /// from a step propagates and skips the later steps.
        /// </summary>
        public override VerifyRequestDisposition VerifyRequest(IServerPolicy sp, bool newRequest)
        {
            bool isRootCA = ExtensionIsRoot.IsRoot(sp);

            // isCA is true for root requests too, so root requests also get KeyCertSign added and
            // take the CA branch when a disposition is chosen.
            bool isCA = isRootCA || ExtensionIsRoot.IsCA(sp);

            this.UpdateValidity(sp, isRootCA);

            this.UpdatePrivateKeyValidity(sp, isRootCA);

            this.UpdateKeyUsage(sp, isCA);

            this.UpdateSki(sp);

            this.UpdateAia(sp);

            this.UpdatePolicyMapping(sp);

            this.CheckEkuNotEmpty(sp);

            this.CheckAPNotEmpty(sp);

            return this.GetRequestDisposition(sp, newRequest, isCA, isRootCA);
        }

        /// <summary>
        /// Walks every pair in the policy mappings: the issuer domain (Key) and the subject domain
        /// (Value) must not be anyPolicy, and each issuer domain must appear in the certificate
        /// policies by ordinal OID comparison; the first failure throws, and an empty mapping list
        /// passes.
        /// </summary>
        private static void CheckCertificatePoliciesExtension(X509PolicyMappingsExtension policyMappings,
                                                              X509CertificatePoliciesExtension certificatePolicies)
        {
            String messageErr;
            const String anyPolicyOid = "2.5.29.32.0"; //anyPolicy

            foreach (var mapping in policyMappings.PoliciesMap)
            {
                if (mapping.Key.Value == anyPolicyOid)
                {
                    messageErr = @"Значение ""Домен поставщика"" в расширении ""Сопоставления политики"" запроса на сертификат определено как ""anyPolicy"".";
                    throw new InvalidOperationException(messageErr);
                }

                if (mapping.Value.Value == anyPolicyOid)
                {
                    messageErr = @"Значение ""Домен субъекта"" в расширении ""Сопоставления политики"" запроса на сертификат определено как ""anyPolicy"".";
                    throw new InvalidOperationException(messageErr);
                }

                // проверить расширение сертификата на содержание домена исходя из пар политик из расширения PolicyMapping
                bool policyFound = false;
                // Linear search, stopping at the first policy whose identifier equals the issuer
                // domain.
                foreach (var policyInfo in certificatePolicies.PolicyInfos)
                {
                    if (string.Equals(policyInfo.PolicyIdentifier.Value, mapping.Key.Value, StringComparison.Ordinal))
                    {
                        policyFound = true;
                        break;
                    }
                }

                if (!policyFound)
                {
                    messageErr = @"Значение ""Домен поставщика"" из расширения ""Сопоставления политики"" запроса на сертификат не определено в расширении ""Политики сертификата"".";
                    throw new InvalidOperationException(messageErr);
                }
            }
        }

        /// <summary>
        /// Replaces NotAfter with the end that ValidAge computes from NotBefore and the configured
        /// period. For example, with a one-year client period and a requested end five years out,
        /// the end becomes one year after NotBefore; a requested end of six months is kept. For
        /// root requests the computed end is always written, even when it is later than the
        /// requested one.
        /// </summary>
        private void UpdateValidity(IServerPolicy sp, bool isRootCA)
        {
            const string notBefore = "NotBefore";
            var notBeforeVal = (DateTimeOffset)sp.GetCertificateProperty(notBefore);
            const string notAfter = "NotAfter";
            var notAfterVal = (DateTimeOffset)sp.GetCertificateProperty(notAfter);

            var certValidity = isRootCA ? this.rootValidity : this.clientValidity;

            var computedValidity = new ValidAge(notBeforeVal.UtcDateTime, certValidity);
            var newNotAfter = (DateTimeOffset)computedValidity.NotAfter;
            // Root requests always take this branch; others take it only when the computed end
            // would shorten the certificate.
            if (newNotAfter < notAfterVal || isRootCA)
            {
                // IsValid is checked only when a change is about to be written, so an invalid
                // computation on an end that is not shortened is ignored.
                if (!computedValidity.IsValid)
                {
                    const String messageErr = "Не удается определить срок действия сертификата.";
                    throw new InvalidOperationException(messageErr);
                }

                //// Назначить NotAfter и сохранить его в запросе.
                sp.SetCertificateProperty(notAfter, newNotAfter);

                const String messageInfo =
                    @"Изменены сроки действия в запросе на сертификат {0} на NotBefore: {1}, NotAfter: {2}";

                var requestId = sp.GetRequestProperty("RequestID");

                var messageDetail = string.Format(CultureInfo.CurrentCulture, messageInfo, requestId,
                                                         notBeforeVal, newNotAfter);

                Logger.Instance.PulsePolicyLogMessage(this.Description, messageDetail);
                // Carries the new end forward so the temporary-certificate step compares against
                // the value just stored, not the original request.
                notAfterVal = newNotAfter;
            }

            // A second pass for requests whose EKU marks them as IsTempCert; a two-hour period
            // from NotBefore is written only when it ends earlier than the current end, and root
            // requests are not excluded here.
            if (this.IsTempCert(sp))
            {
                // Укоротить срок действия сертификата.
                computedValidity = new ValidAge(notBeforeVal.UtcDateTime, new VariableTimeSpan(UnitType.Hour, 2));
                newNotAfter = (DateTimeOffset)computedValidity.NotAfter;
                if (newNotAfter < notAfterVal)
                {
                    if (!computedValidity.IsValid)
                    {
                        const String messageErr = "Не удается определить срок действия сертификата.";
                        throw new InvalidOperationException(messageErr);
                    }

                    // Назначить NotAfter и сохранить его в запросе.
                    sp.SetCertificateProperty(notAfter, newNotAfter);

                    const String messageInfo =
                        @"Изменены сроки действия в запросе на временный сертификат пользователя сертификат {0} на NotBefore: {1}, NotAfter: {2}";

                    var requestId = sp.GetRequestProperty("RequestID");

                    var messageDetail = string.Format(CultureInfo.CurrentCulture, messageInfo, requestId,
                                                             notBeforeVal, newNotAfter);

                    Logger.Instance.PulsePolicyLogMessage(this.Description, messageDetail);
                    notAfterVal = newNotAfter;
                }
            }
        }

        // обновляет срок действия закрытого ключа, почему то если запрос пройдет через процедуру политики в CertSrv, 
        // то на выходе получим неверное расширение, поэтому обновляем в модуле политики
        private void UpdatePrivateKeyValidity(IServerPolicy sp, bool isRootCA)
        {
            // Root CA requests keep whatever key usage period they carry.
            if (isRootCA)
                return;

            // May be null; a present extension may also be disabled, which the condition below
            // treats like absence unless a bound is configured.
            var privateKeyUsagePeriod = sp.GetCertificateExtension(X509Common.OID_X509V3_CERT_PRIVATEKEY_USAGE_PERIOD);
            
            // двойная защита
            // 1) чтобы не добавлять расширение везде (сейчас это плагин ключевого помечегателя, его надо активировать при вызове сервера УЦ)
            // 2) если расширение есть, то его надо обработать в любом случае

            if (this.clientPrivateKeyValidity.UnitCount > 0 || privateKeyUsagePeriod != null && privateKeyUsagePeriod.Enabled)
            {
                var notBefore = "NotBefore";
                // Reads the validity as already corrected by UpdateValidity in VerifyRequest.
                var notBeforeVal = (DateTimeOffset)sp.GetCertificateProperty(notBefore);
                var notAfter = "NotAfter";
                var notAfterVal = (DateTimeOffset)sp.GetCertificateProperty(notAfter);

                // The existing extension is decoded only to read its bounds; without it both
                // bounds default to the certificate's validity.
                var extension = privateKeyUsagePeriod == null
                                    ? null
                                    : new X509PrivateKeyUsagePeriodExtension(privateKeyUsagePeriod,
                                                                             privateKeyUsagePeriod.Critical);

                
                // The key start is the later of the extension's NotBefore and the certificate's
                // NotBefore, so the key period never starts before the certificate.
                DateTimeOffset privateKeyNotBefore = extension != null && extension.NotBefore != null && extension.NotBefore.Value > notBeforeVal
                    ? (DateTimeOffset)extension.NotBefore
                    : notBeforeVal;
                // The key end is the earlier of the two ends; for example, a certificate ending in
                // one year with an extension ending in three years gives a key end in one year.
                DateTimeOffset privateKeyNotAfter = extension != null && extension.NotAfter != null && extension.NotAfter.Value < notAfterVal
                    ? (DateTimeOffset)extension.NotAfter
                    : notAfterVal;

                // The configured bound counts from the clamped key start, not from the
                // certificate's NotBefore.
                var validity = new ValidAge(privateKeyNotBefore, this.clientPrivateKeyValidity);
                // Rewrites the extension when the configured bound cuts the end, or when clamping
                // moved either bound inside the certificate validity; otherwise the request is
                // left as it is.
                if ((this.clientPrivateKeyValidity.UnitCount > 0 && validity.NotAfter < privateKeyNotAfter) || (privateKeyNotBefore > notBeforeVal || privateKeyNotAfter < notAfterVal))
                {
                    // The earlier of the configured end and the clamped end is taken. For example,
                    // a clamped end in 2 years with a 1-year setting gives an end 1 year after the
                    // key NotBefore. With no configured period, the clamped end stands.
                    DateTimeOffset notAfterCorrectedVal = this.clientPrivateKeyValidity.UnitCount > 0 && validity.NotAfter < privateKeyNotAfter ? validity.NotAfter : privateKeyNotAfter;

                    // Built non-critical; the criticality actually recorded in the request is set
                    // on the next line.
                    var newExtension = new X509PrivateKeyUsagePeriodExtension(privateKeyNotBefore, notAfterCorrectedVal, false);
                    sp.SetCertificateExtension(newExtension);
                    // Carries over the criticality of the request's own extension, or false when
                    // the request had none.
                    sp.SetCertificateExtensionState(newExtension.Oid.Value, privateKeyUsagePeriod != null? privateKeyUsagePeriod.Critical : false, true);

                    var requestId = sp.GetRequestProperty("RequestID");

                    string messageInfo = @"В запрос на сертификат {0} добавлено некритичное расширение{1} срока действия ключа на NotBefore: {2}, NotAfter: {3}";
                    string messageDetail = string.Format(CultureInfo.CurrentCulture, messageInfo, requestId, newExtension.Oid.Value, privateKeyNotBefore, notAfterCorrectedVal);

                    Logger.Instance.PulsePolicyLogMessage(this.Description, messageDetail);
                }
            }
        }

        /// <summary>
        /// A missing Key Usage extension or one with no bits throws. For CA requests KeyCertSign is
        /// added, and DigitalSignature as well when the OCSP-signing edit flag is set; the result
        /// is written back with the original criticality. For example, a subordinate CA asking only
        /// for DigitalSignature gets DigitalSignature plus KeyCertSign. End-entity requests are
        /// rejected if they carry KeyCertSign or CrlSign.
        /// </summary>
        private void UpdateKeyUsage(IServerPolicy sp, bool isCA)
        {
            var certKeyUsage = sp.GetCertificateExtension(X509Common.OID_X509V3_CERT_KEY_USAGE);
            if (certKeyUsage == null)
            {
                const string messageErr = "Не удается определить использование ключа.";
                throw new InvalidOperationException(messageErr);
            }

            var keyUsage = new X509KeyUsageExtension(certKeyUsage, certKeyUsage.Critical);
            if (keyUsage.KeyUsages == X509KeyUsageFlags.None)
            {
                const string messageErr =
                    @"В запросе присутствует неверно заданное расширение с oid-ом 2.5.29.15 (Key Usage).";
                throw new InvalidOperationException(messageErr);
            }

            if (isCA)
            {
                //Для подчиненного ЦС добавляем признак KeyCertSign (0x4).
                var subordinateCAUsage = keyUsage.KeyUsages
                                         | X509KeyUsageFlags.KeyCertSign;
                // если подписывается ОКСП ответ, должен быть цифровой подписи
                var flag = (int)EditFlags.IsSignOCSP;
                // All bits of the flag must be set in editFlags, which is loaded in Initialize.
                if ((this.editFlags & flag) == flag)
                    subordinateCAUsage |= X509KeyUsageFlags.DigitalSignature;
                

                var newKeyUsage = new X509KeyUsageExtension(subordinateCAUsage, certKeyUsage.Critical);

                //устанавливаем новые значения "Использование ключа"
                sp.SetEnabledCertificateExtension(newKeyUsage);

                // Re-read from the request so that Origin is set on the extension object the
                // server now holds.
                var changedExtension = sp.GetCertificateExtension(newKeyUsage.Oid.Value);

                changedExtension.Origin = ExtensionOrigin.RequestPolicy;

                var requestId = sp.GetRequestProperty("RequestID");

                const string messageInfoAdd = @"Добавлено расширение ""{0}"" в запросе {1}.";
                const string messageInfoUpdate = @"Обновлено расширение ""{0}"" в запросе {1}.";

                var messageInfo = (certKeyUsage == null) ? messageInfoAdd : messageInfoUpdate;

                // Appends the placeholder that takes the flag names.
                messageInfo += ": KeyUsages = {2}.";

                var extensionOid = newKeyUsage.Oid.Value;

                // The "g" format gives the names of the set flags, separated by commas.
                var keyUsagesText = Enum.Format(typeof(X509KeyUsageFlags), subordinateCAUsage, "g");

                var messageDetail = string.Format(CultureInfo.CurrentCulture, messageInfo, extensionOid, requestId,
                                                  keyUsagesText);

                Logger.Instance.PulsePolicyLogMessage(this.Description, messageDetail);
            }
            else
            {
                // Neither certificate-signing bit is allowed for requests that are not a CA.
                if (keyUsage.KeyUsages.HasFlag(X509KeyUsageFlags.KeyCertSign)
                    || keyUsage.KeyUsages.HasFlag(X509KeyUsageFlags.CrlSign))
                {
                    const String messageErr = @"В сертификате пользователяв расширении ""Использование ключа"" (2.5.29.15) должны отсутствовать флаги ""Подписывание сертификатов"" и  ""Подписывание списка отзыва (CRL)""";
                    throw new InvalidOperationException(messageErr);
                }
            }
        }

        /// <summary>
        /// Only checks that a subject key identifier is present; the request is not changed.
        /// </summary>
        private void UpdateSki(IServerPolicy sp)
        {
            var ski = sp.GetCertificateExtension(X509Common.OID_X509V3_CERT_SUBJECT_KEY_IDENTIFIER);
            if (ski == null)
            {
                const string messageErr = "Не удается определить идентификатор ключа субъекта.";
                throw new InvalidOperationException(messageErr);
            }
        }

        private void UpdateAia(IServerPolicy sp)
        {
        }

        /// <summary>
        /// Does nothing when Policy Mappings is absent or disabled. Otherwise it requires an
        /// enabled Certificate Policies extension and checks the pairs with
        /// CheckCertificatePoliciesExtension. Each failure is logged as a cross-certificate
        /// extension conflict before the exception leaves.
        /// </summary>
        private void UpdatePolicyMapping(IServerPolicy sp)
        {
            var policyMapping = sp.GetCertificateExtension(X509Common.OID_X509V3_CERT_POLICY_MAPPINGS);
            if (policyMapping == null || !policyMapping.Enabled)
                return;

            // сопоставления политики в запросе
            var policyMapCollection = new AsnEncodedData(X509Common.OID_X509V3_CERT_POLICY_MAPPINGS, policyMapping.RawData);
            var policyMap = new X509PolicyMappingsExtension(policyMapCollection, false);

            // политика в запросе
            var certificatePolicy = sp.GetCertificateExtension(X509Common.OID_X509V3_CERT_POLICIES);
            // A disabled Certificate Policies extension counts as missing.
            if (certificatePolicy == null || !certificatePolicy.Enabled)
            {
                string messageErr =
                    @"В запросе на сертификат определено расширение ""Сопоставления политики"" при отсутствующем расширении ""Политики сертификата"".";
                string cert = (String)sp.GetCertificateProperty("CertSuffix");
                int reason = (int)ErrorCertSrvProcess.CrossCertificateExtensionsDifferent;
                Logger.Instance.PulseCrossCertExtensionConflict(cert, X509Common.OID_X509V3_CERT_POLICY_MAPPINGS, reason.ToString(CultureInfo.InvariantCulture), messageErr);
                
                throw new InvalidOperationException(messageErr);
            }

            var certificatePolicyExt = new X509CertificatePoliciesExtension(certificatePolicy,
                                                                            certificatePolicy.Critical);

            // Logs the conflict under the policies OID with the check's message, then rethrows
            // with the original stack.
            try
            {
                CheckCertificatePoliciesExtension(policyMap, certificatePolicyExt);
            }
            catch(Exception ex)
            {
                string cert = (String)sp.GetCertificateProperty("CertSuffix");
                int reason = (int)ErrorCertSrvProcess.CrossCertificateExtensionsDifferent;
                Logger.Instance.PulseCrossCertExtensionConflict(cert, X509Common.OID_X509V3_CERT_POLICIES, reason.ToString(CultureInfo.InvariantCulture), ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Runs in order: subject attribute check, key algorithm check under the GOST CSP policy,
        /// and GOST 2001/2012 issuer conformity, each returning Fail with a log line. It then
        /// returns the root CA access decision or the configured disposition.
        /// </summary>
        private VerifyRequestDisposition GetRequestDisposition(IServerPolicy sp, bool newRequest, bool isCA, bool isRootCA)
        {
            // Проверка корректности аттрибутов субъекта
            var rawName = (byte[])sp.GetCertificateProperty("RawName");
            if (rawName != null)
            {
                // Both checks are on unless the matching service-state switch disables them.
                var checkName = !PkiServiceState.ReadDisableQualCertAttrsCheck();
                var checkFormat = !PkiServiceState.ReadDisableRfc5280CertAttrsCheck();
                var decoder = new CryptoPro.CertEncode.DistinguishedNameDecoder(new X500DistinguishedName(rawName));
                // Flattens every name component into key/value pairs; the first attribute that
                // does not validate fails the request.
                foreach (var pair in decoder.SelectMany(x => x))
                {
                    var result = CryptoPro.Configuration.AttrValidation.Validate(pair.Key, pair.Value, checkName, checkFormat);
                    if (result != AttrValidationResult.OK)
                    {
                        // Results other than the three named ones leave the reason text empty in
                        // the log line.
                        var limitDescription = string.Empty;
                        if (result == AttrValidationResult.BadLength)
                            limitDescription = string.Format("поле '{0}' имеет неверную длину", pair.Key);
                        else if (result == AttrValidationResult.BadNotNumber)
                            limitDescription = string.Format("поле '{0}' должно содержать только цифры", pair.Key);
                        else if (result == AttrValidationResult.BadNotLatinCapital)
                            limitDescription = string.Format("поле '{0}' должно содержать только латинские буквы в верхнем регистре", pair.Key);

                        var requestId = sp.GetRequestProperty("RequestID");
                        const string messageInfo = "Запрос ({0}) отклонён, поскольку {1}.";
                        string messageDetail = string.Format(messageInfo, requestId, limitDescription);
                        Logger.Instance.PulsePolicyLogMessage(Description, messageDetail);
                        return VerifyRequestDisposition.Fail;
                    }
                }
            }

			// проверка алгоритмов сертификата
			if (PkiServiceState.ReadCSPPolicy() == CSPPolicy.GOST)
			{
				// Only the OIDs matched by IsGost2001 or IsGost2012 are accepted, compared
				// ordinally; any other algorithm fails.
				var algorithmOid = (string)sp.GetCertificateProperty("PublicKeyAlgorithm");
				if (!string.Equals(algorithmOid, "1.2.643.2.2.19", StringComparison.Ordinal) && !string.Equals(algorithmOid, "1.2.643.7.1.1.1.1", StringComparison.Ordinal) && !string.Equals(algorithmOid, "1.2.643.7.1.1.1.2", StringComparison.Ordinal))
				{
					var requestId = sp.GetRequestProperty("RequestID");
					const string messageInfo = "Запрос ({0}) отклонён, поскольку он содержит недопустимый алгоритм ключа.";
					string messageDetail = string.Format(messageInfo, requestId);
					Logger.Instance.PulsePolicyLogMessage(Description, messageDetail);
					return VerifyRequestDisposition.Fail;
				}
			}

			// Запрос с алгоритмом ГОСТ 2001 не подписывается ключом ЦС ГОСТ 2012 и наоборот.
			if (PkiServiceState.ReadDisableGostCspConformityCheck() == false)
			{
			    // Compares the request's key algorithm with the public key of the certificate that
			    // will sign it; only a 2001 key with a 2012 issuer, or the reverse, fails, and
			    // other combinations pass.
			    var algorithm = (String) sp.GetCertificateProperty("PublicKeyAlgorithm");
                var signCert = ExtensionGetIssuerCertificate.GetSigningCert(sp);
                var caAlgorithm = signCert.PublicKey.Oid.Value;

                if (IsGost2001(algorithm))
                {
                    if (IsGost2012(caAlgorithm))
                    {
                        var requestId = sp.GetRequestProperty("RequestID");
                        const string messageInfo = "Запрос ({0}) отклонён, поскольку сертификат с алгоритмом открытого ключа ГОСТ Р 34.10-2001 не может быть подписан сертификатом ЦС с алгоритмом открытого ключа ГОСТ Р 34.10-2012.";
                        string messageDetail = string.Format(messageInfo, requestId);
                        Logger.Instance.PulsePolicyLogMessage(Description, messageDetail);
                        return VerifyRequestDisposition.Fail;
                    }
                }
                else if (IsGost2012(algorithm) && IsGost2001(caAlgorithm))
                {
                    var requestId = sp.GetRequestProperty("RequestID");
                    const string messageInfo = "Запрос ({0}) отклонён, поскольку сертификат с алгоритмом открытого ключа ГОСТ Р 34.10-2012 не может быть подписан сертификатом ЦС с алгоритмом открытого ключа ГОСТ Р 34.10-2001.";
                    string messageDetail = string.Format(messageInfo, requestId);
                    Logger.Instance.PulsePolicyLogMessage(Description, messageDetail);
                    return VerifyRequestDisposition.Fail;
                }
            }

			if (isCA)
            {
                if (isRootCA)
                {
                    // Root requests ignore the configured disposition: a nonzero RequesterCAAccess
                    // issues at once, zero fails.
                    var requesterCAAccess = (int)sp.GetCertificateProperty("RequesterCAAccess");

                    var hasAccess = requesterCAAccess != 0;
                    if (hasAccess)
                        return VerifyRequestDisposition.InstantOk;

                    return VerifyRequestDisposition.Fail;
                }

                // Subordinate CAs use the disposition from Initialize; SetAsidePending affects
                // only new requests, while resubmitted ones go straight to the base disposition.
                var setAsideFlag = (this.dispositionBehaviourCa & RegRequestDisposition.SetAsidePending) == RegRequestDisposition.SetAsidePending;
                if (newRequest)
                {
                    // Для новых запросов
                    // Если установлен флаг, то отправляем запрос на рассмотрение.
                    if (setAsideFlag)
                    {
                        return VerifyRequestDisposition.Pending;
                    }
                }
                // Only the base bits are compared; any other value throws.
                switch (this.dispositionBehaviourCa & RegRequestDisposition.BaseDispositions)
                {
                    case RegRequestDisposition.Pending:
                        return VerifyRequestDisposition.Pending;

                    case RegRequestDisposition.Issue:
                        return VerifyRequestDisposition.InstantOk;

                    case RegRequestDisposition.Reject:
                        return VerifyRequestDisposition.Fail;

                    default:
                        throw new InvalidOperationException(
                            @"Неизвестно значение настройки ""RequestDisposition"" модуля политики.");
                }
            }
            else
            {
                
                // End entities use the disposition given to the constructor, with the same
                // set-aside rule as subordinate CAs.
                var setAsideFlag = (this.dispositionBehaviour & RegRequestDisposition.SetAsidePending) == RegRequestDisposition.SetAsidePending;
                if (newRequest)
                {
                    // Для новых запросов
                    // Если установлен флаг, то отправляем запрос на рассмотрение.
                    if (setAsideFlag)
                    {
                        return VerifyRequestDisposition.Pending;
                    }
                }
                // No default here: an unmatched value leaves the switch and reaches the throw
                // below.
                switch (this.dispositionBehaviour & RegRequestDisposition.BaseDispositions)
                {
                    case RegRequestDisposition.Pending:                        
                        return VerifyRequestDisposition.Pending;

                    case RegRequestDisposition.Issue:                        
                        return VerifyRequestDisposition.InstantOk;

                    case RegRequestDisposition.Reject:                        
                        return VerifyRequestDisposition.Fail;
                }
            }
            throw new InvalidOperationException(
                @"Неизвестно значение настройки ""RequestDisposition"" модуля политики.");
        }

	    /// <summary>
	    /// Exact ordinal match on a single OID.
	    /// </summary>
	    private bool IsGost2001(String algOid)
	    {
	        return algOid.Equals("1.2.643.2.2.19", StringComparison.Ordinal);
	    }

	    /// <summary>
	    /// Accepts either of two OIDs.
	    /// </summary>
	    private bool IsGost2012(String algOid)
	    {
            return algOid.Equals("1.2.643.7.1.1.1.1", StringComparison.Ordinal) ||
                   algOid.Equals("1.2.643.7.1.1.1.2", StringComparison.Ordinal);
	    }

        /// <summary>
        /// True only when an EKU extension exists and lists the OID checked below; without EKU the
        /// request is not temporary.
        /// </summary>
        private bool IsTempCert(IServerPolicy sp)
        {
            var enhancedKeyUsage = sp.GetCertificateExtension(X509Common.OID_X509V3_CERT_EXT_KEY_USAGE);
            if(enhancedKeyUsage == null)
                return false;

            var ekuExtension = new X509EnhancedKeyUsageExtension2(enhancedKeyUsage, enhancedKeyUsage.Critical);

            return ekuExtension.EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value == "1.2.643.2.2.34.2");
        }

        /// <summary>
        /// An absent EKU passes; a present one with no usages throws.
        /// </summary>
        private void CheckEkuNotEmpty(IServerPolicy sp)
        {
            var enhancedKeyUsage = sp.GetCertificateExtension(X509Common.OID_X509V3_CERT_EXT_KEY_USAGE);
            if (enhancedKeyUsage != null)
            {
                var ekuExtension = new X509EnhancedKeyUsageExtension2(enhancedKeyUsage, enhancedKeyUsage.Critical);
                if(ekuExtension.EnhancedKeyUsages.Count == 0)
                {
                    const string messageErr = @"Значение расширения улучшенный ключ не должно быть пустым.";
                    throw new InvalidOperationException(messageErr);
                }
            }
        }

        /// <summary>
        /// Same rule for the extension with this OID, decoded as certificate policies: absent
        /// passes, present and empty throws.
        /// </summary>
        private void CheckAPNotEmpty(IServerPolicy sp)
        {
            var cpPolicy = sp.GetCertificateExtension("1.3.6.1.4.1.311.21.10");
            if (cpPolicy != null)
            {
                var cpPolicyExt = new X509CertificatePoliciesExtension(cpPolicy, cpPolicy.Critical);
                if (cpPolicyExt.PolicyInfos.Count == 0)
                {
                    const string messageErr = @"Значение расширения политики сертификата не должно быть пустым.";
                    throw new InvalidOperationException(messageErr);
                }
            }
        }
    }
}
