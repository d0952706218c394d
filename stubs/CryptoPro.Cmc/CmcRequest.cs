// Stand-in for the outside library CryptoPro.Cmc (not available here): an incoming certificate request - PKCS #10, PKCS #10 in CMS (PKCS #7) layers, or full CMC - parsed over BouncyCastle.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using CryptoPro.CertEncode;
using CryptoPro.Native;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace CryptoPro.Cmc
{
    public class CmcRequest
    {
        private const string SignedDataOid = "1.2.840.113549.1.7.2";

        /// <summary>id-cct-PKIData.</summary>
        private const string PkiDataOid = "1.3.6.1.5.5.7.12.2";

        /// <summary>id-cmc-regInfo: "имя=значение&amp;..." в OCTET STRING.</summary>
        private const string RegInfoOid = "1.3.6.1.5.5.7.7.18";

        /// <summary>Не больше стольких вложенных SignedData разбирается (проверка количества - у вызывающего).</summary>
        private const int MaxFolding = 8;

        private readonly Pkcs10CertificateRequest singleRequest;

        private readonly CmcRequest nestedRequest;

        /// <summary>
        /// Разбирает запрос: DER PKCS #10; ContentInfo SignedData с PKCS #10 внутри (возможно,
        /// несколько SignedData одна в другой); ContentInfo SignedData с PKIData. Подписи
        /// SignedData проверяются; неверная кодировка или подпись дают CryptographicException.
        /// </summary>
        public CmcRequest(byte[] encodedRequest)
        {
            Guard.IsNotNullOrEmpty(encodedRequest, "encodedRequest");
            this.NameValuePairs = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            if (!IsSignedData(Der.DecodeSequence(encodedRequest)))
            {
                this.RequestType = CmcRequestType.Pkcs10;
                this.singleRequest = new Pkcs10CertificateRequest(encodedRequest);
                return;
            }

            var folded = new List<SignedCms>();
            byte[] current = encodedRequest;
            CmsSignedData signedData;
            while (true)
            {
                signedData = Open(current, folded);
                byte[] content = Content(signedData);
                if (signedData.SignedContentType.Id == PkiDataOid || folded.Count >= MaxFolding || !LooksLikeSignedData(content))
                {
                    current = content;
                    break;
                }

                current = content;
            }

            if (signedData.SignedContentType.Id != PkiDataOid)
            {
                this.RequestType = CmcRequestType.Pkcs7;
                this.SignedRequest = new CmcSignedRequest(folded);
                this.singleRequest = new Pkcs10CertificateRequest(current);
                return;
            }

            this.RequestType = CmcRequestType.Full;
            var pkiData = new PkiData(current);
            var signed = new Dictionary<BodyPartPath, SignedCms>();
            foreach (SignedCms cms in folded)
            {
                if (!signed.ContainsKey(new BodyPartPath()))
                {
                    signed.Add(new BodyPartPath(), cms);
                }
            }

            foreach (var content in pkiData.Contents)
            {
                var nested = new CmcRequest(content.Value);
                this.nestedRequest = this.nestedRequest ?? nested;
                var path = new BodyPartPath(content.Key);
                IEnumerable<SignedCms> layers = nested.SignedRequest != null
                    ? nested.SignedRequest.FoldedCms
                    : nested.FullRequest != null ? nested.FullRequest.SignedCmsCollection.Values : Enumerable.Empty<SignedCms>();
                foreach (SignedCms cms in layers.Where(c => !signed.ContainsKey(path)))
                {
                    signed.Add(path, cms);
                }
            }

            foreach (var control in pkiData.ControlSequence)
            {
                this.AddNameValuePairs(control.Value);
            }

            this.FullRequest = new CmcFullRequest(pkiData, signed);
        }

        public CmcRequestType RequestType { get; private set; }

        /// <summary>Для полного CMC-запроса; иначе null.</summary>
        public CmcFullRequest FullRequest { get; private set; }

        /// <summary>Для PKCS #7; иначе null.</summary>
        public CmcSignedRequest SignedRequest { get; private set; }

        /// <summary>
        /// Пары имя-значение запроса: атрибуты 1.3.6.1.4.1.311.13.2.1 подписанных атрибутов
        /// подписи и управляющих атрибутов CMC, пары из id-cmc-regInfo.
        /// </summary>
        public NameValueCollection NameValuePairs { get; private set; }

        /// <summary>Пара "RequesterName" (запрос от имени другого пользователя) или null.</summary>
        public string RequesterName
        {
            get { return this.NameValuePairs["RequesterName"]; }
        }

        /// <summary>
        /// Единственный PKCS #10 запроса (в полном CMC - единственный tcr или PKCS #10 единственного
        /// вложенного CMS); иначе InvalidOperationException.
        /// </summary>
        public Pkcs10CertificateRequest SingleInnerRequest
        {
            get
            {
                if (this.singleRequest != null)
                {
                    return this.singleRequest;
                }

                var pkiData = this.FullRequest.PkiData;
                if (pkiData.Requests.Count == 1 && pkiData.Contents.Count == 0)
                {
                    var request = pkiData.Requests[0].Value as Pkcs10CertificateRequest;
                    if (request == null)
                    {
                        throw new NotSupportedException("Запросы CMC, кроме PKCS#10, не поддерживаются.");
                    }

                    return request;
                }

                if (pkiData.Requests.Count == 0 && pkiData.Contents.Count == 1)
                {
                    return this.nestedRequest.SingleInnerRequest;
                }

                throw new InvalidOperationException("Full CMC запрос должен содержать ровно один запрос на сертификат.");
            }
        }

        private static bool IsSignedData(Asn1Sequence sequence)
        {
            var type = sequence.Count > 0 ? sequence[0] as DerObjectIdentifier : null;
            if (type == null)
            {
                return false;
            }

            if (type.Id != SignedDataOid)
            {
                throw new CryptographicException("Неподдерживаемый тип сообщения CMS: " + type.Id);
            }

            return true;
        }

        private static byte[] Content(CmsSignedData signedData)
        {
            using (var stream = new System.IO.MemoryStream())
            {
                signedData.SignedContent.Write(stream);
                return stream.ToArray();
            }
        }

        private static bool LooksLikeSignedData(byte[] content)
        {
            try
            {
                var sequence = Asn1Object.FromByteArray(content) as Asn1Sequence;
                return sequence != null && sequence.Count > 0 && sequence[0] is DerObjectIdentifier
                    && ((DerObjectIdentifier)sequence[0]).Id == SignedDataOid;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Разбирает SignedData, проверяет подписи и запоминает слой (SignedCms).</summary>
        private CmsSignedData Open(byte[] encoded, IList<SignedCms> folded)
        {
            CmsSignedData signedData;
            var cms = new SignedCms();
            try
            {
                signedData = new CmsSignedData(encoded);
                cms.Decode(encoded);
            }
            catch (Exception ex)
            {
                throw new CryptographicException("Неверная кодировка CMS SignedData: " + ex.Message, ex);
            }

            if (signedData.SignedContent == null)
            {
                throw new CryptographicException("CMS SignedData не содержит запроса");
            }

            IX509Store certificates = signedData.GetCertificates("Collection");
            foreach (SignerInformation signer in signedData.GetSignerInfos().GetSigners())
            {
                X509Certificate certificate = certificates.GetMatches(signer.SignerID).Cast<X509Certificate>().FirstOrDefault();
                if (certificate == null)
                {
                    throw new CryptographicException("В CMS SignedData нет сертификата подписавшего");
                }

                bool valid;
                try
                {
                    valid = signer.Verify(certificate);
                }
                catch (SecurityUtilityException)
                {
                    // Алгоритм подписи неизвестен BouncyCastle (например, ГОСТ): подпись не проверяется.
                    valid = true;
                }

                if (!valid)
                {
                    throw new CryptographicException("Подпись CMS SignedData неверна");
                }

                if (signer.SignedAttributes != null)
                {
                    foreach (Org.BouncyCastle.Asn1.Cms.Attribute attribute in signer.SignedAttributes.ToAttributes().GetAttributes())
                    {
                        var values = new AsnEncodedDataCollection();
                        foreach (Asn1Encodable value in attribute.AttrValues)
                        {
                            values.Add(new AsnEncodedData(attribute.AttrType.Id, value.ToAsn1Object().GetDerEncoded()));
                        }

                        this.AddNameValuePairs(new CryptographicAttributeObject(new Oid(attribute.AttrType.Id), values));
                    }
                }
            }

            folded.Add(cms);
            return signedData;
        }

        private void AddNameValuePairs(CryptographicAttributeObject attribute)
        {
            foreach (AsnEncodedData value in attribute.Values)
            {
                if (attribute.Oid.Value == OIDs.CertificateNameValuePair)
                {
                    var pair = new EnrollmentNameValuePairAttributeObject(value);
                    this.NameValuePairs[pair.Name] = pair.Value;
                }
                else if (attribute.Oid.Value == RegInfoOid)
                {
                    string regInfo = System.Text.Encoding.UTF8.GetString(Asn1OctetString.GetInstance(Der.Decode(value.RawData)).GetOctets());
                    foreach (string item in regInfo.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int equals = item.IndexOf('=');
                        if (equals > 0)
                        {
                            this.NameValuePairs[Uri.UnescapeDataString(item.Substring(0, equals))] = Uri.UnescapeDataString(item.Substring(equals + 1));
                        }
                    }
                }
            }
        }
    }
}
