using CryptoPro.CertEncode;
using CryptoPro.Configuration;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Методы относящиеся к профилю пользователя, полученному от Active Directory.
    /// </summary>
    public static class ExtensionGetCpRaProfile
    {
        /// <summary>
        /// Имя атрибута запроса, содержащего профиль пользователя.
        /// </summary>
        private const string CpRaRequesterProfileAttributeName = "CpRaRequesterProfile";

        /// <summary>
        /// Извлекает профиль пользователя из обрабатываемого запроса на сертификат.
        /// </summary>
        /// <param name="sp">
        /// Обрабатываемый запрос на сертификат.
        /// </param>
        /// <returns>
        /// Установленный профиль пользователя
        /// или null, если к запросу профиль не прилагался.
        /// </returns>
        public static ProfileAttributes GetCpRaProfile(this IServerPolicy sp)
        {
            // The attribute list is checked first so that a request without a profile returns null
            // instead of reading a missing attribute.
            StringCollection reqAttrs = sp.Attributes;

            // Атрибуты перечислены в файле "certbd.inf".
            // 12 0x00008009 -- (PROPTYPE_STRING | PROPCALLER_REQUEST | PROPOPEN_READ)
            //       CpRaRequesterProfile, CpRaRequesterProfile, CCpRaRequesterProfile, CCpRaRequesterProfile
            if (reqAttrs.Contains(CpRaRequesterProfileAttributeName))
            {
                // The profile arrives as a Base64 string; malformed text makes FromBase64String
                // throw a FormatException rather than return null.
                string base64 = sp.GetRequestAttribute(CpRaRequesterProfileAttributeName);
                byte[] encoded = Convert.FromBase64String(base64);

                // Decoding failures propagate to the caller; only an absent attribute produces
                // null.
                return ProfileEncoding.Binary.Decode(encoded);
            }

            return null;
        }
    }

    /// <summary>
    /// Расширения относящие к имени субъекта.
    /// </summary>
    public static class ExtensionGetReqSubjectName
    {
        /// <summary>
        /// Извлекает имя субъекта для обрабатываемого запроса на сертификат.
        /// </summary>
        /// <param name="sp">
        /// Обрабатываемый запрос на сертификат
        /// </param>
        /// <returns>
        /// Информация об имени субъекта.
        /// </returns>
        public static X500DistinguishedName GetReqSubjectName(this IServerPolicy sp)
        {
            // The subject name is mandatory, so a missing raw name is an error here, unlike the
            // issuer certificate, which may be absent.
            var encoded = (byte[])sp.GetRequestProperty("Request.RawName");
            if (encoded == null)
            {
                var message = "В запросе на сертификат отсутствует обязательный параметр - имя субъекта.";
                throw new ArgumentException(message);
            }
            
            return new X500DistinguishedName(encoded);
        }
    }

    /// <summary>
    /// Расширения относящие к корневому ЦС.
    /// </summary>
    public static class ExtensionGetIssuerCertificate
    {
        /// <summary>
        /// Извлекает сертификат ЦС из обрабатываемого запроса на сертификат.
        /// </summary>
        /// <param name="sp">
        /// Обрабатываемый запрос на сертификат
        /// </param>
        /// <returns>
        /// Сертификат ЦС или null, если он не установлен.
        /// </returns>
        public static X509Certificate2 GetSigningCert(this IServerPolicy sp)
        {
            // A null raw certificate yields null instead of an exception; callers such as IsRoot
            // must handle that case.
            var raw = (byte[])sp.GetCertificateProperty("RawCACertificate");
            if (raw == null)
            {
                return null;
            }
            return new X509Certificate2(raw);
        }
    }

    /// <summary>
    /// Расширения относящиеся открытым ключам.
    /// </summary>
    public static class ExtensionGetPublicKey
    {
        /// <summary>
        /// Извлекает открытый ключ из обрабатываемого запроса в сертификат.
        /// </summary>
        /// <param name="sp">
        /// Обрабатываемый запрос на сертификат
        /// </param>
        /// <returns>
        /// Закодированное открытое значение открытого ключа.
        /// </returns>
        public static PublicKey GetPublicKey(this IServerPolicy sp)
        {
            // Key value, algorithm identifier and parameters are read separately and recombined
            // under one Oid.
            var encodedKeyvalue = (byte[])sp.GetCertificateProperty("RawPublicKey");

            var identifier = (string)sp.GetCertificateProperty("PublicKeyAlgorithm");

            var encodedParameters = (byte[])sp.GetCertificateProperty("RawPublicKeyAlgorithmParameters");

            // A null algorithm identifier would make construction of the Oid fail, so the request
            // must carry it.
            var oid = new Oid(identifier);
            var valueData = new AsnEncodedData(oid, encodedKeyvalue);
            var paramsData = new AsnEncodedData(oid, encodedParameters);
            return new PublicKey(oid, paramsData, valueData);
        }
    }

    /// <summary>
    /// Расширения устанавливающие шаблон.
    /// </summary>
    public static class ExtensionGetTemplate
    {
        /// <summary>
        /// Шаблоны из первой 15-й ветки
        /// </summary>
        private static string[] template15list =
        {
            "aduser",
            "smartcarduser",
            "domaincontroller",
            "webserver"
        };

        /// <summary>
        /// Извлекает используемый шаблон сертификата.
        /// </summary>
        /// <param name="pki"></param>
        /// <param name="sp">
        /// Обрабатываемый запрос на сертификат.
        /// </param>
        /// <returns>
        /// Шаблон, используемый для текущего запроса.
        /// </returns>
        /// <exception cref="InvalidOperationException">
        /// Противоречивый запрос.
        /// </exception>
        public static PkiCertTemplate GetPkiCertTemplate(this Pki pki, IServerPolicy sp)
        {
            // Maps a configured RDN name or OID to its OID; an unknown value is returned
            // unchanged, so later comparisons see the raw string.
            Func<string, string> ResolveNameOrOid = (nameOrOid) =>
            {
                // The first match wins when several entries share a name or OID.
                var rdn = pki.Rdns.Where(v => { return v.Name == nameOrOid || v.Oid == nameOrOid; }).FirstOrDefault();
                if (rdn == null)
                {
                    // при несоответствии заданного отдаем как есть
                    return nameOrOid;
                }
                return rdn.Oid;
            };
            // Empty means no template chosen yet; each later source either fills it or must agree
            // with it.
            var templateName = string.Empty;



            // Запрос MS CertEnroll (certreq) может содержать неоднозначное указание шаблона:
            //  - имя в виде, как на вкладке CertificateTemplate оснастки шаблонов сертификатов
            //    (в этом случаем делается запрос версии 2 шаблона X509CertTemplates2003RequestBuilder.ElementName)
            //    При этом, владелец разобранного ирасширения X509CertificateTemplateExtension.TemplateOid = null
            //  - oid шаблона инфраструктуры ActiveDirectory. Оболочка CertEnroll в случае кодировки X509 ASN
            //    устанавливает в расширении "AD Cert Services Template" (1.3.6.1.4.1.311.20.2)
            //    имя инфраструктуры "CertificateTemplate" и свойство X509CertificateTemplateExtension.TemplateOid = null
            //  - в последней версии оболочки CertEnroll (с Vista) в запросе всегда будет расширение
            //    "Certificate Template" (1.3.6.1.4.1.311.21.7).
            //
            //  Чтобы получить шаблон, алгоритм определения шаблона в эталонной политике должен обходить все указанные варианты
            //  и в конце вызывать PolicyDefinitionName.FindTemplate.


            var templateStr = sp.GetRequestAttribute("CertificateTemplate");
            // The request attribute is the weakest source and is checked first, so both extensions
            // below can override or contradict it.
            if (!string.IsNullOrEmpty(templateStr))
            {
                templateName = ResolveNameOrOid(templateStr);
            }


            var etx = sp.GetCertificateExtension("1.3.6.1.4.1.311.20.2");
            if (etx != null)
            {
                var etxTemplate = new X509EnrollCertTypeExtension(etx, etx.Critical);
                var certTypeName = etxTemplate.CertificateTemplateName;
                // Names in template15list are ignored here, so their value in the extension
                // neither sets the template nor causes a conflict.
                if (!template15list.Contains(certTypeName.ToLower()))
                { 
                    var reqTemplate = ResolveNameOrOid(certTypeName);
                    // Names are compared case-insensitively with the current culture; a mismatch
                    // with an already chosen template rejects the request.
                    if (!string.IsNullOrEmpty(templateName) &&
                        !string.Equals(templateName, reqTemplate, StringComparison.CurrentCultureIgnoreCase))
                    {
                        throw new InvalidOperationException("Конфликт шаблонов в запросе");
                    }
                    templateName = reqTemplate;
                }
            }
            // The "Certificate Template" extension is read last, so its OID becomes the final
            // template when present and consistent.
            etx = sp.GetCertificateExtension("1.3.6.1.4.1.311.21.7");
            if (etx != null)
            {
                var etxTemplate = new X509CertificateTemplateExtension(etx, etx.Critical);
                // A null TemplateOid differs from any non-empty name and so raises a conflict once
                // a template was chosen earlier.
                if (!string.IsNullOrEmpty(templateName) &&
                    !string.Equals(templateName, etxTemplate.TemplateOid, StringComparison.CurrentCultureIgnoreCase))
                {
                    throw new InvalidOperationException("Конфликт шаблонов в запросе");
                }
                templateName = etxTemplate.TemplateOid;
            }

            // An empty name is still passed on; FindTemplate decides what an unresolved template
            // means.
            return pki.FindTemplate(templateName);
        }
    }
}
