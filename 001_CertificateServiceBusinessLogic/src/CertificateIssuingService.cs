/*
 * Issues certificates by having a key service sign a to-be-signed template built for the request,
 * then copies data from the issued certificate back into the request. The signing certificate is
 * looked up once per instance, on first use, and the result is cached. That lookup prefers a key
 * with full issuing usage and falls back to FindOrAcquireSigningCert. Issue checks readiness and
 * picks a serial algorithm from settings. It then builds the template, makes sure a
 * self-signing-only key signs just its own public key, and signs and encodes the result. Finally
 * it fills hash, serial, name, key identifier, UPN, template, officer flag and disposition.
 */
namespace CertificateService.BusinessLogic
{
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;

    using CryptoPro.CertEncode;
    using CryptoPro.Native;

    using BusinessEntities;

    using BusinessEntitiesCommon;

    using CryptoPro.ComTypes;
    using CryptoPro.Configuration;

    public class CertificateIssuingService : ICertificateIssuingService
    {
        /// <summary>
        /// Lazy&lt;T&gt; with only a factory runs InitializeSigningCertInfo at most once, on first
        /// read of Value, even across threads. If the factory throws, the exception is cached and
        /// rethrown on every later access.
        /// </summary>
        private readonly System.Lazy<AcquiredSigningCertInfo> acquiredKey;
        private CertScriptContext current;

        public CertificateIssuingService(CertScriptContext current)
        {
            Guard.IsNotNull(current, "current");
            this.current = current;

            // The lambda captures the constructor argument, so constructing the service performs
            // no key lookup.
            this.acquiredKey = new System.Lazy<AcquiredSigningCertInfo>(() => InitializeSigningCertInfo(current));
        }

        public bool IsReadyForIssuing
        {
            get
            {
                // The first read of this property triggers the signing-certificate lookup.
                return this.acquiredKey.Value.IsValid;
            }
        }

        public SigningCert SigningCert
        {
            get
            {
                return this.acquiredKey.Value.SigningCert;
            }
        }

        public PublicKey PublicKey
        {
            get
            {
                // Null when the lookup found no signing certificate.
                if (this.SigningCert == null)
                {
                    return null;
                }

                return this.SigningCert.SstCertificate.X509Certificate.PublicKey;
            }
        }

        public void Issue(Request request)
        {
            if (!this.IsReadyForIssuing)
            {
                // Thrown before the request is touched, so a request refused here keeps all its
                // fields unchanged.
                throw new System.InvalidOperationException("Сервис находится в недопустимом для автоматической подписи сертификатов состоянии");
            }

            var repo = current.Repository;

            // The request is filled in place, and this value stays set even if a later step
            // throws.
            request.SigningCert = this.SigningCert;

            System.DateTimeOffset? toBeExpired = null;

            // A signing key whose usage includes CRT_DIGITAL_SIGNATURE but not CRT_CERT_SIGN is
            // treated as one that may issue only self-signed certificates. Only for other keys is
            // the issuer's NotAfter passed on, so issued certificates can be bounded by it.
            bool isSelfSingedCert = false;
            if (this.SigningCert != null)
            {
                if (this.SigningCert.IsForSelfSigningOnly)
                {
                    isSelfSingedCert = true;
                }

                if (isSelfSingedCert == false)
                {
                    var sstCert = this.SigningCert.SstCertificate;
                    if (sstCert != null)
                    {
                        toBeExpired = sstCert.X509Certificate.NotAfter;
                    }
                }
            }

            PublicKey publicKey = null;
            // The serial is computed before the template because CreateTemplate embeds it.
            var serialNumber = this.GenerateSerialNumber(request);

            // CreateTemplate returns the encoded to-be-signed bytes and reports the subject's
            // public key through the out parameter.
            var tbsCertificate = CertificateTemplateComposer.CreateTemplate(
                repo,
                request,
                serialNumber,
                this.SigningCert.SignatureAlgorithm,
                isSelfSingedCert,
                toBeExpired,
                out publicKey);

            if (isSelfSingedCert)
            {
                // For a self-signing-only key, the raw encoded key in the template must equal the
                // signing certificate's own key byte for byte. Otherwise the call throws, naming
                // the CertVersionId.
                var activeKey = this.PublicKey.EncodedKeyValue.RawData;
                var certKey = publicKey.EncodedKeyValue.RawData;

                if (!activeKey.SequenceEqual(certKey))
                {
                    throw new System.InvalidOperationException(
                        string.Format(
                            "На ключе {0} можно выпустить только самоподписанный сертификат",
                            this.SigningCert.CertVersionId));
                }
            }

            // The signed bytes are parsed back into X509Certificate2, so serial, hash and names
            // come from the issued certificate rather than the request.
            var encodedCertificate = this.SignAndEncode(tbsCertificate);
            var cert = new X509Certificate2(encodedCertificate);
            request.RawCertificate = cert.RawData;
            request.CertificateHash = cert.GetCertHash();
            request.SerialNumber = cert.SerialNumber;

            // задаем имя в упаковке запроса
            request.CertificateName.RawName = cert.SubjectName.RawData;

            // задаем идентификатор ключа субъекта
            request.SubjectKeyIdentifier = cert.Extensions["2.5.29.14"].RawData;

            // задаем UPN
            var sanExt = cert.Extensions["2.5.29.17"];

            // The string indexer of X509ExtensionCollection returns null when no Subject
            // Alternative Name extension is present, and then Upn is left as it was. Only the
            // first OtherName carrying the UPN OID is decoded; any later ones are ignored.
            if (sanExt != null)
            {
                var ext509Name =
                    new X509SubjectAlternativeNameExtension(sanExt, sanExt.Critical);

                foreach (var item in ext509Name.SubjectAlternativeName)
                {
                    if (item.Kind == GeneralNameKind.OtherName
                        && string.Equals(item.OtherName.Oid.Value, "1.3.6.1.4.1.311.20.2.3", System.StringComparison.Ordinal))
                    {
                        var upnExt = new UnicodeNameValueString(item.OtherName);

                        request.Upn = upnExt.Decode();
                        break;
                    }
                }
            }

            // задаем CertificateTemplate
            foreach (var ext in request.Extensions)
            {
                // The template name is read from the request's own extensions, not from the issued
                // certificate, and the first match wins.
                if (string.Equals(ext.ExtensionName, "1.3.6.1.4.1.311.20.2", System.StringComparison.Ordinal))
                {
                    var templateExt = new X509EnrollCertTypeExtension(
                        ext.ToX509Extension(), false);

                    request.CertificateTemplate = templateExt.CertificateTemplateName;
                    break;
                }
            }

            // задаем Officer
            request.Officer = Thread.CurrentPrincipal.IsInRole("Admin");

            // A self-signed authority certificate leaves the request queued instead of marking it
            // issued.
            if (isSelfSingedCert)
            {
                request.DBDisposition = DBDispositionId.RequestInQueue;
                request.DispositionMessage = "authority certificate";
            }
            else
            {
                request.DBDisposition = DBDispositionId.RequestIssued;
                request.DispositionMessage = "certificate issued";
            }
        }

        /// <summary>
        /// A new KeySrvClient is created and disposed for each call, and the registration id of the
        /// cached signing key selects the key.
        /// </summary>
        public byte[] SignCms(byte[] encodedCms)
        {
            using (var client = new KeySrvClient())
            {
                return client.KeyService.SignCms(this.acquiredKey.Value.RegistrationId, encodedCms);
            }
        }

        private static AcquiredSigningCertInfo InitializeSigningCertInfo(CertScriptContext context)
        {
            // The key must carry all three usages at once to be picked by the first search.
            var issuingKeyUsage = AuthorityKeyUsage.CRT_DIGITAL_SIGNATURE
                                  | AuthorityKeyUsage.CRT_CERT_SIGN
                                  | AuthorityKeyUsage.CRT_CRL_SIGN;
            
            // сначала пытаемся использовать перекрестные ключи
            // котоый выпущены при помощи других ключей
            //
            // функция FindOrAcquireSigningCert используется для 
            // выбора ключа которым мы сначала самоподписались
            var foundCert = context.FindSigningCert(issuingKeyUsage);
            // FindOrAcquireSigningCert runs only when the full-usage search gives an invalid
            // result.
            if (!foundCert.IsValid)
            {
                return context.FindOrAcquireSigningCert();
            }

            return foundCert;
        }

        private byte[] SignAndEncode(byte[] encodedTbs)
        {
            using (var client = new KeySrvClient())
            {
                return client.KeyService.SignAndEncode(this.acquiredKey.Value.RegistrationId, encodedTbs);
            }
        }

        /// <summary>
        /// Settings are checked in a fixed order: the signed MSCA algorithm, then plain MSCA, then
        /// CA 2.0 with a leading zero, then plain CA 2.0. For example, with both MSFT flags nonzero
        /// the signed variant wins. The MSCA variants take the certificate index and
        /// CompatRequestId, while the CA 2.0 variants take the CA version and RequestId. Without a
        /// signing certificate, version and index are both 0.
        /// </summary>
        private byte[] GenerateSerialNumber(Request request)
        {
            Guard.IsExpressionNotNull(current.Settings, "current.Settings");

            var version = this.SigningCert != null
                ? this.SigningCert.CertRevision.ToCAVersion()
                : 0;

            var certificateIndex = this.SigningCert != null
                ? this.SigningCert.CertRevision.CertificateIndex
                : 0;

            if (current.Settings.UseDefaultMSFTSignedSerialAlgorithm != 0)
            {
                return SerialNumberGenerator.CreateDefaultMscaSignedSerial(certificateIndex, request.CompatRequestId);
            }
            else if (current.Settings.UseDefaultMSFTSerialAlgorithm != 0)
            {
                return SerialNumberGenerator.CreateDefaultMscaSerial(certificateIndex, request.CompatRequestId);
            }
            else
            {
                return current.Settings.UseCa20LeadingZeroSerialAlgorithm != 0
                    ? SerialNumberGenerator.CreateCa20LeadingZeroSerial(version, request.RequestId)
                    : SerialNumberGenerator.CreateCa20Serial(version, request.RequestId);
            }
        }
    }
}
