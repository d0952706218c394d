/*
 * Turns a parsed CMC enrollment request into the request and public-key entities stored as a
 * pending request. FillRequestAndPubKeyFromCmc is the entry point: it reads the inner PKCS#10
 * request and copies its key data and subject. It then hands off to CollectExtensions for
 * extensions, and to CombineAttributes and the two ParseAttributes overloads for attributes.
 * Attributes come from the caller's manual string, from text after the template name in the
 * old-style certificate template extension, and from PKCS#10 attribute objects decoded by
 * DecodeAttribute. Both attribute passes fill one case-insensitive dictionary, which is finally
 * copied into the request's attribute collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Objects.DataClasses;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using CertificateService.BusinessEntities;
using CertificateService.BusinessEntitiesCommon;
using CryptoPro.CertEncode;
using CryptoPro.Cmc;

namespace CertificateService.BusinessLogic
{
    static class EntityObjectBuilder
    {
        /// <summary>
        /// Written unchanged to Request.RequestInfo for every request filled here.
        /// </summary>
        private const int DefaultRequestInfo = 36;

        /// <summary>
        /// Entries are appended to the entities' Extensions and Attributes collections rather than
        /// replacing them, so calling this twice on the same entities adds every entry twice.
        /// </summary>
        public static void FillRequestAndPubKeyFromCmc(
            Request targetRequest,
            PubKey targetPubKey,
            CmcRequest sourceCmc,
            string manualAttributes)
        {
            // Insert the request into the CA database, requiring manager approval
            targetRequest.DBDisposition = DBDispositionId.Pending;
            targetRequest.DispositionMessage = "request pending";
            targetRequest.RequestInfo = DefaultRequestInfo;
            targetRequest.CmcRequestType = sourceCmc.RequestType;

            Pkcs10CertificateRequest innerRequest = sourceCmc.SingleInnerRequest;

            // Save public key and algorithm attributes
            targetPubKey.RawPublicKey = innerRequest.GetPublicKey();
            targetPubKey.PublicKeyAlgorithm = innerRequest.GetKeyAlgorithm();
            targetPubKey.RawPublicKeyAlgorithmParameters = innerRequest.GetKeyAlgorithmParameters();

            // Calculate key length in bits
            var pubKeyOid = new Oid(targetPubKey.PublicKeyAlgorithm);
            // Absent or empty algorithm parameters become a null parameters object instead of an
            // empty encoding before the PublicKey is built for measuring the key length.
            byte[] keyParams = targetPubKey.RawPublicKeyAlgorithmParameters;
            AsnEncodedData parameters = null;
            if (keyParams != null && keyParams.Length > 0)
            {
                parameters = new AsnEncodedData(pubKeyOid, keyParams);
            }
            var pubKeyValue = new AsnEncodedData(pubKeyOid, targetPubKey.RawPublicKey);
            var pk = new PublicKey(pubKeyOid, parameters, pubKeyValue);
            targetPubKey.PublicKeyLength = X509KeyUtility.GetPublicKeyLength(pk);

            // Fill Request.RequestName & Request.CertificateName (they are the same before the certificate is issued)
            X500DistinguishedName subject = innerRequest.SubjectName;
            targetRequest.RequestName = new Name(subject, DistinguishedNameEncodingSettings.ForceUtf8Unicode);
            targetRequest.CertificateName = targetRequest.RequestName;

            // The caller is the identity of the current thread's principal; it also becomes the
            // requester below when the CMC names none.
            targetRequest.CallerName = System.Threading.Thread.CurrentPrincipal.Identity.Name;
            targetRequest.RawOldCertificate = innerRequest.GetRenewalCertificate();

            if (sourceCmc.RequesterName != null)
            {
                targetRequest.RequesterName = sourceCmc.RequesterName;
            }
            else
            {
                targetRequest.RequesterName = targetRequest.CallerName;
            }

            // Fill request extensions
            CollectExtensions(innerRequest, targetRequest.Extensions);

            // Fill request custom attributes
            X509ExtensionCollection extensions = innerRequest.Extensions;
            // Keys are case-insensitive, so "CCM" and "ccm" count as one attribute and the "ccm"
            // check below matches either spelling.
            var addedAttributes = new Dictionary<string, Attrib>(StringComparer.OrdinalIgnoreCase);
            string attributes = CombineAttributes(manualAttributes, extensions, sourceCmc.NameValuePairs);
            // Order matters: PKCS#10 attribute objects go in first and never overwrite, then
            // entries parsed from the combined string overwrite the value of any same-named entry,
            // so textual attributes win over decoded ones.
            ParseAttributes(innerRequest.AttributeObjects, ref addedAttributes);
            ParseAttributes(attributes, ref addedAttributes);

            // When a "ccm" entry exists, it is also appended as a line to the stored attribute
            // text, e.g. "a:1" with a client-info machine name HOST becomes "a:1\nccm:HOST", using
            // the casing of the entry first added.
            if (addedAttributes.ContainsKey("ccm"))
            {
                Attrib computerAttr = addedAttributes["ccm"];
                attributes = string.IsNullOrEmpty(attributes)
                                 ? string.Format("{0}:{1}", computerAttr.AttributeName, computerAttr.AttributeValue)
                                 : string.Format(
                                     "{0}\n{1}:{2}", attributes, computerAttr.AttributeName,
                                     computerAttr.AttributeValue);
            }

            CollectAttributes(addedAttributes, targetRequest.Attributes);

            // The stored text holds the manual string, template-extension attributes, name-value
            // pairs and any "ccm" line, but not the other decoded PKCS#10 attributes, which reach
            // only the Attributes collection.
            targetRequest.RequestAttributes = attributes;
        }

        /// <summary>
        /// A name already present keeps its existing Attrib object and original key casing but
        /// takes the new value, so the last occurrence of a name in the string wins.
        /// </summary>
        private static void ParseAttributes(string requestAttributes, ref Dictionary<string, Attrib> addedAttrs)
        {
            foreach (Attrib attrib in Utility.ParseSubmitRequestAttributes(requestAttributes))
            {
                if (addedAttrs.ContainsKey(attrib.AttributeName))
                {
                    addedAttrs[attrib.AttributeName].AttributeValue = attrib.AttributeValue;
                }
                else
                {
                    addedAttrs.Add(attrib.AttributeName, attrib);
                }
            }
        }

        /// <summary>
        /// Unlike the string overload this one never overwrites: a name already present is skipped,
        /// so the first non-empty value wins, and pairs with null or empty values are dropped.
        /// </summary>
        private static void ParseAttributes(
            CryptographicAttributeObjectCollection attributes,
            ref Dictionary<string, Attrib> addedAttrs)
        {
            KeyValuePair<string, string>[] attrPairs;

            // ReSharper disable once ForCanBeConvertedToForeach
            // Can't use foreach because of BUG 14823:
            // CryptographicAttributeObjectCollection does not implement IEnumerable in Windows Sever 2003
            var enumerator = attributes.GetEnumerator();
            while (enumerator.MoveNext())
            {
                CryptographicAttributeObject attrbObj = enumerator.Current;
                attrPairs = DecodeAttribute(attrbObj);
                foreach (KeyValuePair<string, string> attrb in attrPairs)
                {
                    if (!string.IsNullOrEmpty(attrb.Value) && !addedAttrs.ContainsKey(attrb.Key))
                    {
                        var entityAttrib = new Attrib
                                               {
                                                   AttributeName = attrb.Key,
                                                   AttributeValue = attrb.Value
                                               };
                        addedAttrs.Add(attrb.Key, entityAttrib);
                    }
                }
            }
        }

        /// <summary>
        /// The same Attrib objects held in the dictionary are added to the entity collection, in
        /// dictionary enumeration order.
        /// </summary>
        private static void CollectAttributes(
            Dictionary<string, Attrib> from, EntityCollection<Attrib> to)
        {
            foreach (var pair in from)
            {
                to.Add(pair.Value);
            }
        }

        /// <summary>
        /// Extensions are stored with the Request setting and disabled; the old-name template
        /// extension is instead rebuilt to hold only the template name, and is dropped when that
        /// name is empty.
        /// </summary>
        private static void CollectExtensions(
            Pkcs10CertificateRequest from, EntityCollection<Extension> to)
        {
            // ReSharper disable once ForCanBeConvertedToForeach
            // Can't use foreach because of BUG 14823:
            // X509ExtensionCollection does not implement IEnumerable in Windows 2003 Server.
            var enumerator = from.Extensions.GetEnumerator();
            while (enumerator.MoveNext())
            {
                X509Extension srcExtn = enumerator.Current;
                Extension tgtExtn;
                if (srcExtn.Oid.Value == OIDs.CertificateTemplateOldName)
                {
                    tgtExtn = ClearCertTypeExtension(srcExtn);
                }
                else
                {
                    tgtExtn = new Extension
                    {
                        ExtensionName = srcExtn.Oid.Value,
                        ExtensionRawValue = srcExtn.RawData,
                        ExtensionSettings = (int)ExtensionSettings.Request,
                        Critical = srcExtn.Critical
                    };
                }
                if (tgtExtn != null)
                {
                    tgtExtn.Enabled = false;
                    to.Add(tgtExtn);
                }
            }
        }

        /// <summary>
        /// Combines the various sources of attributes: manual string, certificate extensions and custom PKCS10 attributes.
        /// </summary>
        /// <param name="manualAttributes">Manual string.</param>
        /// <param name="extensions">Certificate extensions.</param>
        /// <param name="nameValuePairs">Custom attributes.</param>
        /// <returns>Combined string.</returns>
        private static string CombineAttributes(
            string manualAttributes,
            X509ExtensionCollection extensions,
            NameValueCollection nameValuePairs)
        {
            // Trace: manual "a:1", a template extension holding "User,b=2" and a name-value pair
            // c=3 give "a:1\nb:2\nc:3". A null manual string formats as empty, so the result then
            // starts with a newline.
            string s = manualAttributes;
            X509ExtensionEnumerator extsEnumerator;
            X509Extension srcExtn;

            // Append attributes from the template extension to the attribute string
            extsEnumerator = extensions.GetEnumerator();
            while (extsEnumerator.MoveNext())
            {
                srcExtn = extsEnumerator.Current;
                if (srcExtn.Oid.Value == OIDs.CertificateTemplateOldName)
                {
                    string attributesInExtension = ExtractCertTypeAttributes(srcExtn);
                    if (!string.IsNullOrEmpty(attributesInExtension))
                    {
                        s = string.Format("{0}\n{1}", s, attributesInExtension);
                    }
                }
            }

            // Concatenate attribute string and custom PKCS#7 attributes
            if (nameValuePairs != null)
            {
                var sb = new StringBuilder(s);
                foreach (string key in nameValuePairs.AllKeys)
                {
                    // A key with several values is written once, with the values joined by commas
                    // as the NameValueCollection indexer returns them.
                    sb.AppendFormat("\n{0}:{1}", key, nameValuePairs[key]);
                }
                s = sb.ToString();
            }
            return s;
        }

        /// <summary>
        /// Turns form-style "a=1&amp;b=2" into attribute lines "a:1\nb:2". Separators are replaced
        /// before URL-decoding so encoded '=' or '&amp;' inside values survive as literal
        /// characters, e.g. "b=x%3Dy" becomes "b:x=y".
        /// </summary>
        private static string ConvertRegInfoToAttributesFormat(string regInfo)
        {
            string decodedRegInfo = regInfo.Replace('=', ':').Replace('&', '\n');
            return HttpUtility.UrlDecode(decodedRegInfo);
        }

        /// <summary>
        /// Returns only the attribute text; ClearCertTypeExtension below runs the same processing
        /// and keeps only the rebuilt extension.
        /// </summary>
        private static string ExtractCertTypeAttributes(X509Extension ext)
        {
            string attributes;
            ProcessCertTypeExtension(ext, out attributes);
            return attributes;
        }

        private static Extension ClearCertTypeExtension(X509Extension ext)
        {
            string attributes;
            return ProcessCertTypeExtension(ext, out attributes);
        }

        /// <summary>
        /// Splits the template extension's name at its first comma: for "User,a=1,b=2" the
        /// attributes become "a:1\nb:2" and the returned entity carries the extension re-encoded
        /// with just "User". Returns null when the name part is empty, e.g. for ",a=1", which makes
        /// CollectExtensions drop the extension.
        /// </summary>
        private static Extension ProcessCertTypeExtension(X509Extension ext, out string attributes)
        {
            string attrsStr;
            string templateName = ExtractCertType(ext, out attrsStr);
            if (!string.IsNullOrEmpty(attrsStr))
            {
                // Replace '=' by ':' and ',' by '\n' to simulate request attributes format.
                StringBuilder attrsBuilder = new StringBuilder(attrsStr);
                // Every comma and equals sign is replaced, including any inside values, so such
                // values are split or altered in the resulting text.
                attrsBuilder.Replace(',', '\n');
                attrsBuilder.Replace("=", ":");
                attributes = attrsBuilder.ToString();
            }
            else
            {
                attributes = null;
            }
            if (!string.IsNullOrEmpty(templateName))
            {
                byte[] data = EncodeCertType(templateName);
                return new Extension
                               {
                                   ExtensionName = ext.Oid.Value,
                                   ExtensionRawValue = data,
                                   ExtensionSettings = (int)ExtensionSettings.Request,
                                   Critical = ext.Critical
                               };
            }
            return null;
        }

        private static byte[] EncodeCertType(string template)
        {
            // Encodes a fresh template extension holding only the name; the source extension's
            // criticality is carried separately on the entity.
            var ext = new X509EnrollCertTypeExtension(template, false);
            return ext.RawData;
        }

        private static string ExtractCertType(X509Extension ext, out string attrs)
        {
            var asn = new AsnEncodedData(ext.Oid, ext.RawData);
            var certType = new X509EnrollCertTypeExtension(asn, ext.Critical);
            string template = certType.CertificateTemplateName;
            // Only the first comma splits; later commas stay in attrs for the caller to turn into
            // line breaks. Without a comma attrs is null and the whole name is returned.
            int delPos = template.IndexOf(',');
            if (delPos >= 0)
            {
                attrs = template.Substring(delPos + 1);
                return template.Substring(0, delPos);
            }
            attrs = null;
            return template;
        }

        /// <summary>
        /// Each value of a multi-valued attribute yields its own pair: OS version becomes
        /// "RequestOSVersion", CSP name becomes "RequestCSPProvider", client-info machine name
        /// becomes "ccm", and a generic name-value pair keeps its own name and value. Other OIDs
        /// yield nothing.
        /// </summary>
        private static KeyValuePair<string, string>[] DecodeAttribute(CryptographicAttributeObject cryptoAttribute) 
        {
            var attribs = new List<KeyValuePair<string, string>>();

            // ReSharper disable LoopCanBeConvertedToQuery
            // Can't use foreach because of BUG 14823:
            // AsnEncodedDataCollection does not implement IEnumerable in Windows 2003 Server.
            var enumerator = cryptoAttribute.Values.GetEnumerator();
            while (enumerator.MoveNext())
            {
                AsnEncodedData asnAttr = enumerator.Current;
                switch (cryptoAttribute.Oid.Value)
                {
                    case OIDs.NetEnterpriseOSVersion:
                        {
                            var cryptoObject = new OSVersionAttributeObject(asnAttr);
                            var pair = new KeyValuePair<string, string>("RequestOSVersion", cryptoObject.OSVersion);
                            attribs.Add(pair);
                            continue;
                        }

                    case OIDs.CertificateCspName:
                        {
                            var cryptoObject = new EnrollmentCspProviderAttributeObject(asnAttr);
                            var pair = new KeyValuePair<string, string>("RequestCSPProvider", cryptoObject.CspName);
                            attribs.Add(pair);
                            continue;
                        }

                    case OIDs.NetEnterpriseClientInfo:
                        {
                            var cryptoObject = new RequestClientInfoAttributeObject(asnAttr);
                            var pair = new KeyValuePair<string, string>("ccm", cryptoObject.MachineName);
                            attribs.Add(pair);
                            continue;
                        }

                    case OIDs.CertificateNameValuePair:
                        {
                            var cryptoObject = new EnrollmentNameValuePairAttributeObject(asnAttr);
                            var pair = new KeyValuePair<string, string>(cryptoObject.Name, cryptoObject.Value);
                            attribs.Add(pair);
                            break;
                        }
                }
            }
            // ReSharper restore LoopCanBeConvertedToQuery
            return attribs.ToArray();
        }
    }
}
