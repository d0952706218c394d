// Stand-in for the outside library CryptoPro.CertEncode (not available here): a parsed PKCS #10 certificate request (RFC 2986) over BouncyCastle.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using X509Extension = System.Security.Cryptography.X509Certificates.X509Extension;

namespace CryptoPro.CertEncode
{
    public class Pkcs10CertificateRequest
    {
        /// <summary>PKCS #9 extensionRequest.</summary>
        private const string ExtensionRequestOid = "1.2.840.113549.1.9.14";

        /// <summary>Microsoft: запрос расширений в старой форме.</summary>
        private const string MsExtensionRequestOid = "1.3.6.1.4.1.311.2.1.14";

        /// <summary>Microsoft: обновляемый сертификат.</summary>
        private const string RenewalCertificateOid = "1.3.6.1.4.1.311.13.1";

        private readonly CertificationRequestInfo info;

        private readonly byte[] renewalCertificate;

        /// <summary>
        /// Разбирает DER CertificationRequest и проверяет его подпись ключом запроса (если алгоритм
        /// подписи известен); неверная кодировка или подпись дают CryptographicException.
        /// </summary>
        public Pkcs10CertificateRequest(byte[] encodedRequest)
        {
            Pkcs10CertificationRequest request;
            try
            {
                request = new Pkcs10CertificationRequest(Der.DecodeSequence(encodedRequest).GetDerEncoded());
                this.info = request.GetCertificationRequestInfo();
            }
            catch (CryptographicException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new CryptographicException("Неверная кодировка запроса PKCS#10: " + ex.Message, ex);
            }

            bool verified;
            try
            {
                verified = request.Verify();
            }
            catch (SecurityUtilityException)
            {
                // Алгоритм подписи неизвестен BouncyCastle (например, ГОСТ): подпись не проверяется.
                verified = true;
            }
            catch (Exception ex)
            {
                throw new CryptographicException("Не удалось проверить подпись запроса PKCS#10: " + ex.Message, ex);
            }

            if (!verified)
            {
                throw new CryptographicException("Подпись запроса PKCS#10 неверна");
            }

            this.Extensions = new X509ExtensionCollection();
            this.AttributeObjects = new CryptographicAttributeObjectCollection();
            if (this.info.Attributes == null)
            {
                return;
            }

            foreach (Asn1Encodable item in this.info.Attributes)
            {
                var attribute = AttributePkcs.GetInstance(item);
                string oid = attribute.AttrType.Id;
                if (oid == ExtensionRequestOid || oid == MsExtensionRequestOid)
                {
                    foreach (Asn1Encodable value in attribute.AttrValues)
                    {
                        foreach (Asn1Encodable extension in Asn1Sequence.GetInstance(value))
                        {
                            var e = Asn1Sequence.GetInstance(extension);
                            bool critical = e.Count == 3 && DerBoolean.GetInstance(e[1]).IsTrue;
                            byte[] raw = Asn1OctetString.GetInstance(e[e.Count - 1]).GetOctets();
                            this.Extensions.Add(new X509Extension(DerObjectIdentifier.GetInstance(e[0]).Id, raw, critical));
                        }
                    }

                    continue;
                }

                var values = new AsnEncodedDataCollection();
                foreach (Asn1Encodable value in attribute.AttrValues)
                {
                    values.Add(new AsnEncodedData(oid, value.ToAsn1Object().GetDerEncoded()));
                }

                if (oid == RenewalCertificateOid && values.Count > 0)
                {
                    this.renewalCertificate = values[0].RawData;
                }

                this.AttributeObjects.Add(new CryptographicAttributeObject(new Oid(oid), values));
            }
        }

        /// <summary>Атрибуты запроса, кроме запроса расширений.</summary>
        public CryptographicAttributeObjectCollection AttributeObjects { get; private set; }

        /// <summary>Расширения из атрибута extensionRequest.</summary>
        public X509ExtensionCollection Extensions { get; private set; }

        public X500DistinguishedName SubjectName
        {
            get { return new X500DistinguishedName(this.info.Subject.GetDerEncoded()); }
        }

        /// <summary>OID алгоритма открытого ключа.</summary>
        public string GetKeyAlgorithm()
        {
            return this.info.SubjectPublicKeyInfo.AlgorithmID.Algorithm.Id;
        }

        /// <summary>DER-кодировка параметров алгоритма ключа; пустой массив, если их нет.</summary>
        public byte[] GetKeyAlgorithmParameters()
        {
            Asn1Encodable parameters = this.info.SubjectPublicKeyInfo.AlgorithmID.Parameters;
            return parameters == null ? new byte[0] : parameters.ToAsn1Object().GetDerEncoded();
        }

        /// <summary>Значение открытого ключа (содержимое BIT STRING).</summary>
        public byte[] GetPublicKey()
        {
            return this.info.SubjectPublicKeyInfo.PublicKeyData.GetBytes();
        }

        /// <summary>DER обновляемого сертификата (атрибут 1.3.6.1.4.1.311.13.1) или null.</summary>
        public byte[] GetRenewalCertificate()
        {
            return this.renewalCertificate;
        }
    }
}
