/*
 * Collects the settings of a certificate request in four dictionaries: request properties, request
 * attributes, certificate properties and stated extensions. Setters fill them, and lookups read
 * them back, returning null for unknown names. Encode turns the certificate properties into the
 * subject name and the enabled extensions into request extensions, builds a PKCS#10 request over
 * the given public key and returns its bytes. Most members are explicit IServerPolicy
 * implementations, so they can be reached only through that interface. SetRequestAttribute,
 * SetRequestProperty, GetExtensions and Encode are public on the class. Request properties and
 * attributes are stored and returned but never enter the encoded request.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.CertEncode;
using CryptoPro.Cmc;
using CryptoPro.Configuration;
using CryptoPro.Native;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Политика создания запроса на сертификат
    /// </summary>
    public class CertReqServerPolicy : IServerPolicy
    {
        /// <summary>
        /// Request properties, written by SetRequestProperty and read by GetRequestProperty; Encode
        /// never reads them.
        /// </summary>
        private readonly Dictionary<string, object> reqProperties = new Dictionary<string, object>();
        /// <summary>
        /// Certificate properties that Encode turns into the subject. Encode accepts only RawName,
        /// NotBefore, NotAfter or a key the correlator maps to an OID, and throws on any other key.
        /// </summary>
        private readonly Dictionary<string, object> certProperties = new Dictionary<string, object>();
        /// <summary>
        /// Request attributes, exposed by name through Attributes and by value through
        /// GetRequestAttribute; they are not encoded into the request.
        /// </summary>
        private readonly Dictionary<string, string> attributes = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by dotted OID value, the key SetCertificateExtension stores under and
        /// GetCertificateExtension resolves names to. Each entry carries its own enabled flag,
        /// criticality and origin.
        /// </summary>
        private readonly Dictionary<string, StatedX509Extension> extensions = new Dictionary<string, StatedX509Extension>();


        /// <summary>
        /// Возвращает массив имен расширений в политике.
        /// </summary>
        StringCollection IServerPolicy.Extensions
        {
            get
            {
                // A new collection is built on each read, so it is a snapshot of the names. Later
                // changes to the policy do not show in it, and edits to it do not reach the
                // policy.
                StringCollection result = new StringCollection();
                result.AddRange(extensions.Keys.ToArray());
                return result;
            }
        }

        /// <summary>
        /// Возвращает массив имен атрибутов запроса на сертификат.
        /// </summary>
        StringCollection IServerPolicy.Attributes
        {
            get
            {
                // Same snapshot behaviour as Extensions, taken over the attribute names.
                StringCollection result = new StringCollection();
                result.AddRange(attributes.Keys.ToArray());
                return result;
            }
        }

        /// <summary>
        /// Получает свойство запроса на сертификат.
        /// </summary>
        /// <returns>Возвращает значение требуемого свойства.</returns>
        Object IServerPolicy.GetRequestProperty(string propertyName)
        {
            // A missing name gives null, and so does a name stored with a null value, so callers
            // cannot tell the two apart. A null name makes the dictionary throw
            // ArgumentNullException.
            if (reqProperties.ContainsKey(propertyName))
            {
                return reqProperties[propertyName];
            }

            return null;
        }

        /// <summary>
        /// Получает атрибут запроса на сертификат.
        /// </summary>
        /// <returns>Возвращает значение требуемого атрибута.</returns>
        String IServerPolicy.GetRequestAttribute(string attributeName)
        {
            // Returns null both for an unknown attribute and for one stored with a null value.
            if (attributes.ContainsKey(attributeName))
            {
                return attributes[attributeName];
            }

            return null;
        }

        /// <summary>
        /// Получает свойство для создаваемого сертификата.
        /// </summary>
        /// <returns>Возвращает значение требуемого свойства.</returns>
        Object IServerPolicy.GetCertificateProperty(string propertyName)
        {
            // Same lookup as the request properties, over the values that Encode will use for the
            // subject.
            if (certProperties.ContainsKey(propertyName))
            {
                return certProperties[propertyName];
            }

            return null;
        }

        /// <summary>
        /// Устанавливает свойство создаваемого сертификата.
        /// </summary>
        void IServerPolicy.SetCertificateProperty(string propertyName, Object propertyValue)
        {
            // A repeated name overwrites the earlier value, so the last call wins. Neither name
            // nor value is checked here: an unmappable key or a wrongly typed value surfaces only
            // when Encode runs.
            if (certProperties.ContainsKey(propertyName))
            {
                certProperties[propertyName] = propertyValue;
            }
            else
            {
                certProperties.Add(propertyName, propertyValue);
            }
        }

        /// <summary>
        /// Получает расширение для создаваемого сертификата.
        /// </summary>
        /// <returns>Возвращает расширение. Если расширение отсутствует, то возвращает null</returns>
        CryptoPro.Configuration.StatedX509Extension IServerPolicy.GetCertificateExtension(string extensionNameOrOid)
        {
            // The Oid constructor accepts either a dotted value or a friendly name and resolves
            // it. Either form therefore finds the entry stored under its dotted value.
            Oid oid = new Oid(extensionNameOrOid);

            if (extensions.ContainsKey(oid.Value))
            {
                return extensions[oid.Value];
            }

            return null;
        }

        /// <summary>
        /// Устанавливает значение расширения для создаваемого сертификата.
        /// </summary>
        void IServerPolicy.SetCertificateExtension(X509Extension value)
        {
            StatedX509Extension stated;
            // An existing entry is updated in place. Its data, criticality and origin are
            // replaced, but its Enabled flag is left as it was, so an extension disabled earlier
            // stays disabled.
            if (extensions.TryGetValue(value.Oid.Value, out stated))
            {
                stated.RawData = value.RawData;
                stated.Critical = value.Critical;
                stated.Origin = ExtensionOrigin.FromPolicyModule;
            }
            else
            {
                // A new entry is keyed by the extension's dotted OID, the same key the lookups
                // use.
                stated = new StatedX509Extension(value, true, ExtensionOrigin.FromPolicyModule);
                extensions.Add(value.Oid.Value, stated);
            }
        }

        /// <summary>
        /// Устанавливает состояние расширения.
        /// </summary>
        void IServerPolicy.SetCertificateExtensionState(string oid, bool critical, bool enable)
        {
            StatedX509Extension stated;
            // Only an extension already added can change state; an unknown OID throws
            // ArgumentOutOfRangeException rather than creating an entry. The oid is matched as
            // given, with no name resolution, unlike GetCertificateExtension.
            if (extensions.TryGetValue(oid, out stated))
            {
                stated.Critical = critical;
                stated.Enabled = enable;
                stated.Origin = ExtensionOrigin.FromPolicyModule;
            }
            else
            {
                throw new ArgumentOutOfRangeException("oid", oid, "Расширение отсутствует");
            }
        }


        /// <summary>
        /// возвращает коллекцию расширений
        /// </summary>
        public X509ExtensionCollection GetExtensions()
        {
            // Only enabled entries are returned, the same filter Encode applies. Each is rebuilt
            // as a plain X509Extension from the stored OID, raw data and criticality, so the
            // origin does not carry over.
            X509ExtensionCollection result = new X509ExtensionCollection();
            foreach (var x in extensions.Values)
            {
                if (x.Enabled)
                {
                    result.Add(new X509Extension(x.Oid, x.RawData, x.Critical));
                }
            }
            return result;
        }

        /// <summary>
        /// Public on the class and not part of the interface. It overwrites on a repeated name, and
        /// the value is only ever read back through Attributes and GetRequestAttribute.
        /// </summary>
        public void SetRequestAttribute(string attributeName, string attributeValue)
        {
            if (attributes.ContainsKey(attributeName))
            {
                attributes[attributeName] = attributeValue;
            }
            else
            {
                attributes.Add(attributeName, attributeValue);
            }
        }
                
        /// <summary>
        /// Public counterpart to GetRequestProperty; the last value set for a name wins, and Encode
        /// ignores these values.
        /// </summary>
        public void SetRequestProperty(String propertyName, Object propertyValue)
        {
            if (reqProperties.ContainsKey(propertyName))
            {
                reqProperties[propertyName] = propertyValue;
            }
            else
            {
                reqProperties.Add(propertyName, propertyValue);
            }
        }


        /// <summary>
        /// создаем транспортное сообщение (запрос в соответствии со стандартом PKCS#10)
        /// </summary>
        /// <param name="publicKey"></param>
        /// <returns></returns>
        public byte[] Encode(PublicKey publicKey)
        {
            // A null key is rejected before any state is read.
            Guard.IsNotNull(publicKey, "publicKey");


            // Stays null if no certificate property names a subject part, and is then handed to
            // the encoder as null.
            X500DistinguishedName subject = null;
                            
            // create subject  
            foreach (KeyValuePair<string, object> item in certProperties)
            {
                // Entries are taken in dictionary enumeration order, and that order matters.
                // RawName replaces the whole subject built so far, while a named part is merged
                // into whatever subject already exists.
                switch (item.Key)
                {
                    // NotBefore and NotAfter are skipped, so they never reach the request.
                    case "NotBefore":
                    case "NotAfter":
                        break;
                    default:
                        if (string.Equals(item.Key, "RawName"))
                        {
                            // The value must be a byte[] holding an encoded name, or the cast
                            // throws InvalidCastException.
                            subject = new X500DistinguishedName((byte[])item.Value);
                        }
                        else
                        {
                            // Any other key must be a name the correlator maps to an OID. A null
                            // or empty result stops the whole encoding with
                            // ArgumentOutOfRangeException.
                            string oid = OidNameCorrelator.ToOid(item.Key);
                            if (string.IsNullOrEmpty(oid))
                            {
                                throw CreateInvalidPropertyName("propertyName", item.Key);
                            }
                            DistinguishedName dn;
                            // The first named part starts from an empty name; each later part
                            // decodes the current subject so earlier parts are kept. With keys CN
                            // then O, the CN pass yields a one-part name, and the O pass decodes
                            // it and adds O, ending with both.
                            if (subject == null)
                            {
                                dn = new DistinguishedName(DistinguishedNameEncodingSettings.ForceUtf8Unicode);
                            }
                            else
                            {
                                dn = new DistinguishedName(new DistinguishedNameDecoder(subject), DistinguishedNameEncodingSettings.ForceUtf8Unicode);
                            }

                            // The value must be a string or the cast throws InvalidCastException.
                            dn[oid] = (string)item.Value;

                            // Re-encoding after every part, always with UTF-8 forced, keeps
                            // subject a complete encoded name between passes. The next pass builds
                            // on it, or a RawName entry replaces it.
                            subject = new X500DistinguishedName(dn.Encode(DistinguishedNameEncodingSettings.ForceUtf8Unicode));
                        }
                        break;
                } 
            }

            Pkcs10CertificateRequestEncoder encoder = new Pkcs10CertificateRequestEncoder();

            encoder.Subject = subject;
            encoder.PublicKey = publicKey;

            // добавляем расширения
            foreach (var x in extensions.Values)
            {
                // Disabled entries are left out, matching GetExtensions.
                if (x.Enabled)
                {
                   X509Extension extensionItem = new X509Extension(x.Oid, x.RawData, x.Critical);
                   encoder.AddExtension(extensionItem);
                }
            }

            // Each call rebuilds the request from the current state, so Encode can be called again
            // after further changes.
            return encoder.Encode();
        }


        /// <summary>
        /// Builds the exception for an unmappable subject property without throwing it; the caller
        /// throws. The parameter name reported is propertyName, while the offending key is passed
        /// as the actual value.
        /// </summary>
        private static ArgumentOutOfRangeException CreateInvalidPropertyName(string paramName, string actualValue)
        {
            return new ArgumentOutOfRangeException(paramName, actualValue, "Недопустимое имя свойства");
        }
    }
}
