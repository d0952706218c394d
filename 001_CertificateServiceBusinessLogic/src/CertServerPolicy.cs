/*
 * Adapts one stored certificate request to the policy-module interface, so policy code can read
 * request and certificate properties, attributes and extensions and stage changes to them. The
 * request-taking constructor loads the request's certificate name, attributes and extensions into
 * local dictionaries through InitializeFromRequest. The setters change only these staged fields
 * and the staged validity dates, and the getters read environment values first, then the request
 * or the staged values. AcceptChanges writes the staged values back into the request's entities,
 * rounding dates to whole seconds, and then reloads the staged state from the updated request.
 * Setters throw when no request is attached, and unknown property names throw
 * ArgumentOutOfRangeException.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CertificateService.BusinessEntities;
using CryptoPro.Cmc;
using CryptoPro.CertEncode;
using CryptoPro.Configuration;
using CryptoPro.Native;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Класс, реализующий интерфейс <see cref="IServerPolicy"/>.
    /// </summary>
    /// <seealso cref="IServerPolicy"/>
    public class CertServerPolicy : IServerPolicy
    {
        #region Public Fields

        /// <summary>
        /// Значение свойства <see cref="GetCertificateProperty"/>.
        /// </summary>
        public const string RawName = "RawName";

        /// <summary>
        /// Значение свойства <see cref="GetCertificateProperty"/>.
        /// </summary>
        public const string CertIssueDateTime = "IssueDateTime";

        #endregion

        #region Fields

        /// <summary>
        /// Новая дата начала действия сертификата
        /// </summary>
        private DateTimeOffset? newNotBefore;

        /// <summary>
        /// Новая дата окончания действия сертификата
        /// </summary>
        private DateTimeOffset? newNotAfter;

        /// <summary>
        /// Новое имя субъекта
        /// </summary>
        private Name newCertificateName;

        /// <summary>
        /// Исходные расширения запроса
        /// </summary>
        private Dictionary<string, X509Extension> originalExtensions;

        /// <summary>
        /// Запрос, используемый вместе с интерфейсом политики
        /// </summary>
        private Request request;

        /// <summary>
        /// Атрибуты запроса
        /// </summary>
        private readonly Dictionary<string, Attrib> attributes = new Dictionary<string, Attrib>();

        #endregion

        /// <summary>
        /// Обертка расширения
        /// </summary>
        internal class WrappedExtension : StatedX509Extension
        {
            /// <summary>
            /// Selects the origin bits inside an extension entity's settings flags; GetOrigin reads
            /// them through this mask, and AcceptChanges ORs the origin back into the same field.
            /// </summary>
            internal const int OriginMask = 0xF0000;

            /// <summary>
            /// Создает экземпляр класса WrappedExtension
            /// </summary>
            /// <param name="ext">Расширение сертфиката</param>
            /// <param name="enabled">Включена ли поддержка расширения</param>
            /// <param name="origin">Источник расширения</param>
            public WrappedExtension(X509Extension ext, bool enabled, ExtensionOrigin origin)
                : base(ext, enabled, origin)
            {
            }

            /// <summary>
            /// Wraps a stored extension entity by converting it to an X509Extension and taking its
            /// enabled flag and origin from it, so that later edits can be written back to this
            /// same entity.
            /// </summary>
            public WrappedExtension(Extension e)
                : base(e.ToX509Extension(), e.Enabled, GetOrigin(e))
            {
                // Kept so that AcceptChanges updates this entity in place instead of adding a
                // second one to the request.
                ExtensionEntity = e;
            }

            /// <summary>
            /// Сущность базы данных, если таковая имеется
            /// </summary>
            public Extension ExtensionEntity
            {
                // Null for wrappers created by SetCertificateExtension; AcceptChanges then creates
                // a new entity for them and adds it to the request.
                get;
                set;
            }

            /// <summary>
            /// Keeps only the bits under OriginMask and casts them to the origin enum; for example,
            /// settings 0x1F003 give 0x10000, and every bit outside the mask is ignored.
            /// </summary>
            private static ExtensionOrigin GetOrigin(Extension e)
            {
                int extensionSettings = e.ExtensionSettings;
                int originBits = extensionSettings & OriginMask;

                return (ExtensionOrigin)originBits;
            }
        }

        /// <summary>
        /// Consulted first by both property getters, so a name found here hides the request's own
        /// property of the same name.
        /// </summary>
        AuthorityProperties environment;
        #region Constructor

        /// <summary>
        /// Создает экземпляр класса <see cref="CertServerPolicy"/>.
        /// </summary>
        public CertServerPolicy(AuthorityProperties environment)
        {
            // With only the environment there is no request: the getters can answer environment
            // names only, and every setter throws.
            this.environment = environment;
        }
        /// <summary>
        /// Создает экземпляр класса <see cref="CertServerPolicy"/>.
        /// </summary>
        /// <param name="request">Объект, содержащий данные для интерфейса политики</param>
        public CertServerPolicy(Request request, AuthorityProperties environment)
            : this(environment)
        {
            this.request = request;
            // Must run after the request is stored, because it reads the request's name,
            // attributes and extensions.
            InitializeFromRequest();
        }

        #endregion

        #region IServerPolicy Members

        /// <summary>
        /// Набор oid'ов расширений
        /// </summary>
        StringCollection IServerPolicy.Extensions
        {
            get
            {
                var result = new StringCollection();
                // Builds a new collection on each read, so changing it does not touch the staged
                // extensions; the keys are OID strings, and an extension added by
                // SetCertificateExtension shows up here before AcceptChanges.
                result.AddRange(extensions.Keys.ToArray());

                return result;
            }
        }

        /// <summary>
        /// Набор имен атрибутов 
        /// </summary>
        StringCollection IServerPolicy.Attributes
        {
            get
            {
                var result = new StringCollection();
                // Returns a new copy of the attribute names taken from the snapshot made by
                // InitializeFromRequest.
                result.AddRange(attributes.Keys.ToArray());

                return result;
            }
        }

        private bool NameChanged
        {
            // Checks only that a staged name object exists, not that it differs from the
            // request's; InitializeFromRequest stages the request's own name object.
            get { return newCertificateName != null; }
        }

        private Dictionary<string, X509Extension> OriginalExtensions
        {
            get
            {
                // Parsed from the raw CMC request on first use and cached until
                // InitializeFromRequest clears it; these are the extensions as submitted, not
                // affected by staged edits.
                if (originalExtensions == null)
                {
                    CmcRequest cmcRequest = new CmcRequest(request.RawRequest);
                    X509ExtensionCollection extensions = cmcRequest.SingleInnerRequest.Extensions;
                    originalExtensions = new Dictionary<string, X509Extension>();
                    foreach (var extension in extensions)
                    {
                        // Dictionary.Add throws if the submitted request holds two extensions with
                        // the same OID.
                        originalExtensions.Add(extension.Oid.Value, extension);
                    }
                }
                return originalExtensions;
            }

        }
         
        /// <summary>
        /// Получение свойства по имени
        /// </summary>
        /// <param name="propertyName">Имя свойства</param>
        /// <returns>Значение свойства.</returns>
        object IServerPolicy.GetRequestProperty(string propertyName)
        {
            // Environment values take priority over every name below, including the fixed request
            // fields.
            if (environment.Exist(propertyName))
                return environment.Get(propertyName);

            // Without a request only environment names can be answered, so any other name is
            // reported as invalid.
            if (request == null)
            {
                throw CreateInvalidPropertyName("propertyName", propertyName);
            }

            // The "Request." names read the name as submitted, while "DistinguishedName" and
            // RawName read the certificate name stored on the request, not the staged one.
            switch (propertyName)
            {
                case "RequestID":
                    return request.RequestId;
                case "RawRequest":
                    return request.RawRequest;
                case "RequestAttributes":
                    return request.RequestAttributes;
                case "CmcRequestType":
                    return request.CmcRequestType;
                case "SubmittedWhen":
                    return request.SubmittedWhen;
                case "RequesterName":
                    return request.RequesterName;
                case "Request.DistinguishedName":
                    return request.GetRequestDistinguishedName();
                case "Request.RawName":
                    return request.GetRequestRawName();
                case "DistinguishedName":
                    return request.GetCertificateDistinguishedName();
                case RawName:
                    return request.GetCertificateRawName();
                case "Disposition":
                    return request.Disposition;
                case "DispositionMessage":
                    return request.DispositionMessage;
                case "ResolvedWhen":
                    return request.ResolvedWhen;
                case "StatusCode":
                    return request.StatusCode;

                case "RequestEku":
                    {
                        // Decodes the submitted enhanced key usage extension from the original CMC
                        // request rather than from the staged extensions, so changes made by
                        // policy modules do not affect this value.
                        if (OriginalExtensions.ContainsKey("2.5.29.37"))
                        {
                            byte[] ekuExtension = OriginalExtensions["2.5.29.37"].RawData;
                            var encodetData = new AsnEncodedData("2.5.29.37", ekuExtension);
                            var extension = new X509EnhancedKeyUsageExtension(encodetData, false);
                            return extension.EnhancedKeyUsages;
                        }
                        // When the request has no such extension, control leaves the switch and an
                        // empty OidCollection is returned instead of null.
                        break;
                    }
                default:
                    {
                        // Any other name is taken as an alias for a name attribute;
                        // OidNameCorrelator maps it to an OID, and an alias it does not know
                        // throws.
                        string oidName = OidNameCorrelator.ToOid(propertyName);
                        if (string.IsNullOrEmpty(oidName))
                            throw CreateInvalidPropertyName("propertyName", propertyName);
                        else
                        {
                            if (request.RequestName == null)
                                return null;
                            
                            // Reads the attribute from the name as submitted in the request, not
                            // from the certificate name.
                            return request.RequestName[oidName];
                        }
                    }
            }
            // Reached only from the RequestEku case, when the request has no enhanced key usage
            // extension.
            return new OidCollection();
        }

        /// <summary>
        /// Метод возвращает значение атрибута по имени
        /// </summary>
        /// <param name="attributeName">имя атрибута</param>
        /// <returns>значение атрибута</returns>
        string IServerPolicy.GetRequestAttribute(string attributeName)
        {
            // An unknown attribute name gives null rather than an exception.
            if (attributes.ContainsKey(attributeName))
                return attributes[attributeName].AttributeValue;

            return null;
        }

        /// <summary>
        /// Метод возвращает значение заданного свойства.
        /// </summary>
        /// <param name="propertyName">Имя запрашиваемого свойства.</param>
        /// <returns>Значение заданного свойства.</returns>
        object IServerPolicy.GetCertificateProperty(string propertyName)
        {
            // Same order as for request properties: environment first, then the request.
            if (environment.Exist(propertyName))
                return environment.Get(propertyName);

            if (request == null)
            {
                throw CreateInvalidPropertyName("propertyName", propertyName);
            }

            switch (propertyName)
            {
                case "RawCertificate":
                    return request.RawCertificate;

                case "SerialNumber":
                    // A request that has no serial number yet gives null instead of calling the
                    // converter.
                    if (request.SerialNumber == null)
                    {
                        return null;
                    }
                    return Translate.ConvertSerialNumber(request.SerialNumber);

                case "RequestID":
                    return request.RequestId;
                case "NotBefore":
                    // Returns the staged date, which is null until set; after AcceptChanges it
                    // holds the rounded value that was written to the request.
                    return newNotBefore;
                case "NotAfter":
                    return newNotAfter;
                case "RawPublicKey":
                    return request.PubKey.RawPublicKey;
                case "PublicKeyAlgorithm":
                    return request.PubKey.PublicKeyAlgorithm;
                case "RawPublicKeyAlgorithmParameters":
                    return request.PubKey.RawPublicKeyAlgorithmParameters;
                case "Request.DistinguishedName":
                    return request.GetRequestDistinguishedName();
                case "Request.RawName":
                    return request.GetRequestRawName();

                case "DistinguishedName":
                    // While the name is still the request's certificate name object, that name is
                    // returned; after a change, the new name is used.
                    return !ReferenceEquals(newCertificateName, request.CertificateName) ? newCertificateName.DistinguishedName : request.GetCertificateDistinguishedName();
                case RawName:
                    return !ReferenceEquals(newCertificateName, request.CertificateName) ? newCertificateName.RawName : request.GetCertificateRawName();
                case CertIssueDateTime:
                {
                    // The time is fixed on the first read and reused, so every later read on this
                    // instance returns the same moment; InitializeFromRequest does not reset it.
                    if (!certIssueDateTime.HasValue)
                    {
                        certIssueDateTime = DateTimeOffset.Now;
                    }

                    return certIssueDateTime.Value;
                }

                default:
                    {
                        string oidName = OidNameCorrelator.ToOid(propertyName);
                        if (string.IsNullOrEmpty(oidName))
                            throw CreateInvalidPropertyName("propertyName", propertyName);
                        else
                        {
                            // Name aliases here read the staged certificate name, so values set
                            // through SetCertificateProperty are visible at once.
                            if (newCertificateName == null)
                                return null;

                            return newCertificateName[oidName];
                        }
                    }
            }
        }

        /// <summary>
        /// Issue time fixed lazily by GetCertificateProperty; writing it through
        /// SetCertificateProperty throws.
        /// </summary>
        DateTimeOffset? certIssueDateTime = null;
        /// <summary>
        /// Staged extensions keyed by OID string, loaded from the request's entities and changed by
        /// the extension setters.
        /// </summary>
        private readonly Dictionary<string, WrappedExtension> extensions = new Dictionary<string, WrappedExtension>();

        /// <summary>
        /// Метод устанавливает значение заданного свойства.
        /// </summary>
        /// <param name="propertyName">Устанавливаемое свойство.</param>
        /// <param name="propertyValue">Устанавливаемое значение.</param>
        void IServerPolicy.SetCertificateProperty(string propertyName, object propertyValue)
        {
            // All changes need a request to be staged against; the exception names the calling
            // method.
            if (request == null)
                throw CreateRequestNotPresent();

            switch (propertyName)
            {
                case "NotBefore":
                    // The cast requires a boxed DateTimeOffset; the value is kept unrounded until
                    // AcceptChanges.
                    newNotBefore = (DateTimeOffset)propertyValue;
                    return;

                case "NotAfter":
                    newNotAfter = (DateTimeOffset)propertyValue;
                    return;

                case "DistinguishedName":
                    // While the staged name is still the request's own object, a new empty name is
                    // created so that the request's name is not changed; later sets reuse that new
                    // name. The whole name is replaced, unlike the per-attribute case below.
                    newCertificateName = ReferenceEquals(newCertificateName, request.CertificateName) ? new Name(DistinguishedNameEncodingSettings.ForceUtf8Unicode) : newCertificateName;
                    // X500DistinguishedName parses the string into its DER encoding; a string it
                    // cannot parse throws.
                    newCertificateName.RawName = new X500DistinguishedName((string)propertyValue).RawData;
                    return;

                case RawName:
                    newCertificateName = ReferenceEquals(newCertificateName, request.CertificateName) ? new Name(DistinguishedNameEncodingSettings.ForceUtf8Unicode) : newCertificateName;
                    // Expects the DER-encoded name as a byte array; the cast fails for any other
                    // type.
                    newCertificateName.RawName = new X500DistinguishedName((byte[])propertyValue).RawData;
                    return;

                case CertIssueDateTime:
                {
                    string message = "Запись времени изготовления сертификата не допускается";
                    // The issue time is only ever produced by the getter.
                    throw new InvalidOperationException(message);
                }
                default:
                    {
                        string oidName = OidNameCorrelator.ToOid(propertyName);
                        if (string.IsNullOrEmpty(oidName))
                            throw CreateInvalidPropertyName("propertyName", propertyName);
                        else
                        {
                            // Setting one attribute on a fresh name starts from a copy of the
                            // certificate name, so its other attributes are kept.
                            newCertificateName =
                                ReferenceEquals(newCertificateName, request.CertificateName) ?
                                    new Name(DistinguishedNameEncodingSettings.ForceUtf8Unicode) { RawName = request.GetCertificateRawName() } : newCertificateName;
                            // The cast requires a string; only the staged name is changed.
                            newCertificateName[oidName] = (string)propertyValue;
                        }
                    }
                    return;
            }
        }

        /// <summary>
        /// Метод возвращает значение заданного свойства.
        /// </summary>
        /// <param name="extensionNameOrOid">Имя запрашиваемого свойства.</param>
        /// <returns>Значение заданного свойства.</returns>
        StatedX509Extension IServerPolicy.GetCertificateExtension(string extensionNameOrOid)
        {
            // The Oid constructor maps a known friendly name to its dotted value and otherwise
            // keeps the given string, so both forms find the same entry.
            var oid = new Oid(extensionNameOrOid);
            if (extensions.ContainsKey(oid.Value))
                return extensions[oid.Value];

            return null;
        }

        /// <summary>
        /// Метод установливает значение заданного свойства.
        /// </summary>
        /// <param name="value">Устанавливаемое значение.</param>
        void IServerPolicy.SetCertificateExtension(X509Extension value)
        {
            if (request == null)
                throw CreateRequestNotPresent();

            WrappedExtension extension;
            // An existing entry keeps its entity link and enabled flag but takes the new data and
            // criticality, and its origin becomes PolicyModule; a new entry starts enabled with no
            // entity, so AcceptChanges will add one.
            if (extensions.TryGetValue(value.Oid.Value, out extension))
            {
                extension.RawData = value.RawData;
                extension.Critical = value.Critical;
                extension.Origin = ExtensionOrigin.PolicyModule;
            }
            else
            {
                extension = new WrappedExtension(value, true, ExtensionOrigin.PolicyModule);
                extensions.Add(value.Oid.Value, extension);
            }
        }

        /// <summary>
        /// Метод устанавливает критичность и включенность заданного расширения.
        /// </summary>
        /// <param name="oid">Oid расширения.</param>
        /// <param name="critical">Необходимо ли признание критичным.</param>
        /// <param name="enable">Необходимо ли признание включенным.</param>
        void IServerPolicy.SetCertificateExtensionState(string oid, bool critical, bool enable)
        {
            if (request == null)
                throw CreateRequestNotPresent();

            WrappedExtension extensionValue;
            // Only extensions already staged can be changed, so SetCertificateExtension must come
            // first for a new one; the key must be the dotted OID, since it is not resolved
            // through Oid as in the getter.
            if (extensions.TryGetValue(oid, out extensionValue))
            {
                extensionValue.Critical = critical;
                extensionValue.Enabled = enable;
                extensionValue.Origin = ExtensionOrigin.PolicyModule;
            }
            else
                throw new ArgumentOutOfRangeException("oid", oid, "Расширение отсутствует");
        }

        #endregion

        /// <summary>
        /// Метод принятия изменений в <see cref="Request"/>.
        /// </summary>
        public void AcceptChanges()
        {
            // Dates are rounded to whole seconds and written both to the request and to the staged
            // fields; for example, 12:00:00.500 becomes 12:00:01, 12:00:00.499 becomes 12:00:00,
            // and a null date stays null.
            request.NotBefore = newNotBefore = RoundMilliseconds(newNotBefore);
            request.NotAfter = newNotAfter = RoundMilliseconds(newNotAfter);

            if (NameChanged)
                request.CertificateName = newCertificateName;

            // Every staged extension is written back whether it changed or not: entities of
            // wrapped stored extensions are updated in place, and the others get new entities
            // added to the request.
            foreach (WrappedExtension extension in extensions.Values)
            {
                Extension editable = extension.ExtensionEntity;
                if (editable == null)
                {
                    editable = new Extension();
                    request.Extensions.Add(editable);
                }

                editable.ExtensionName = extension.Oid.Value;
                editable.ExtensionRawValue = extension.RawData;
                editable.Critical = extension.Critical;
                editable.Enabled = extension.Enabled;
                // The origin bits are ORed in without clearing the bits already present in the
                // settings.
                editable.ExtensionSettings |= (int)extension.Origin;
            }

            // Reloads the staged state from the updated request, so the wrappers now point at the
            // entities, including the ones just added, and a second call does not add them again.
            InitializeFromRequest();
        }

        private static DateTimeOffset? RoundMilliseconds(DateTimeOffset? date)
        {
            if (date == null)
                return null;
            const long ticksPerSecond = TimeSpan.TicksPerSecond;
            // Only the Millisecond part decides the rounding: TruncateDateTime.Truncate is given
            // one second's worth of ticks, and one second is added when the millisecond part is
            // 500 or more.
            return date.Value.Millisecond >= 500
                ? TruncateDateTime.Truncate(date.Value, ticksPerSecond).AddSeconds(1)
                : TruncateDateTime.Truncate(date.Value, ticksPerSecond);
        }

        /// <summary>
        /// Создает исключение, вызываемое при попытке использовать модуль политики сервера
        /// без обрабатываемого запроса.
        /// </summary>
        /// <returns>Исключение <see cref="InvalidOperationException"/></returns>
        private static InvalidOperationException CreateRequestNotPresent()
        {
            // Frame 1 is the method that called this helper, so the message names the setter that
            // was used without a request.
            var callerFrame = new StackFrame(1);
            return new InvalidOperationException(callerFrame.GetMethod().Name + " можно использовать только " +
                                "при наличии обрабатываемого запроса, например, в модуле политики");
        }

        /// <summary>
        /// Создает исключение, вызываемое при попытке использовать 
        /// недопустимое имя свойства.
        /// </summary>
        /// <returns>Исключение <see cref="ArgumentOutOfRangeException"/></returns>
        private static ArgumentOutOfRangeException CreateInvalidPropertyName(string paramName, string actualValue)
        {
            // Carries the rejected name as the actual value of the exception.
            return new ArgumentOutOfRangeException(paramName, actualValue, "Недопустимое имя свойства");
        }

        /// <summary>
        /// Метод инициализирует имя сертификата, атрибуты и расширения
        /// из обрабатываемого запроса.
        /// </summary>
        private void InitializeFromRequest()
        {
            // Stages the request's own name object; the setters compare against it by reference to
            // decide when to start a separate name.
            newCertificateName = request.CertificateName;

            attributes.Clear();
            foreach (Attrib attribte in request.Attributes)
            {
                // Add throws if two request attributes have the same name.
                attributes.Add(attribte.AttributeName, attribte);
            }

            // Staged extensions are rebuilt from the request's entities, dropping any wrapper that
            // AcceptChanges did not write back.
            extensions.Clear();

            foreach (Extension extension in request.Extensions)
            {
                var newValue = new WrappedExtension(extension);
                extensions.Add(extension.ExtensionName, newValue);
            }
            // Drops the cached parse of the raw request, so OriginalExtensions parses it again on
            // its next use.
            originalExtensions = null;
        }
    }
}
