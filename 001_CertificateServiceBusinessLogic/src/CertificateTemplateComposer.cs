namespace CertificateService.BusinessLogic
{
    using System;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;

    using CertificateService.BusinessEntities;

    using CryptoPro.CertEncode;
    using CryptoPro.Native;

    using CertificateService.BusinessEntitiesCommon;

    using AlgorithmIdentifier = System.Security.Cryptography.Pkcs.AlgorithmIdentifier;

    /// <summary>
    /// This class is intended to provide a few methods of building certificate from
    /// a certificate request file, created according to the PKCS#10.
    /// </summary>
    public static class CertificateTemplateComposer
    {
        /// <summary>
        /// This method depends on 'Request' record be tracked by entity context object.
        /// After calling this method, some properties of 'Request' will be initialized with related records.
        /// So, before calling method make sure everything related defined.
        /// </summary>
        /// <param name="repository">Certification Service repository.</param>
        /// <param name="request">EF entity object.</param>
        /// <param name="serialNumber">Serial number must be generated appropriately by the server.</param>
        /// <param name="signatureAlgorithm">Signature algorithm default OID.</param>
        /// <param name="rootCertificate">Create root certificate when true, and use request as issuer when false.</param>
        /// <param name="caNotAfter">CA certificate end date of validity if any, otherwise null.</param>
        /// <param name="pubKey">The subject public key.</param>
        /// <returns>Start security certificate as DER encoded data.</returns>
        /// <requirements>
        /// <item source="CertificateService.InitialPolicy.Builder"/>
        /// </requirements>
        public static byte[] CreateTemplate(
            CertificateServiceRepository repository,
            Request request,
            byte[] serialNumber,
            AlgorithmIdentifier signatureAlgorithm,
            bool rootCertificate,
            DateTimeOffset? caNotAfter,
            out PublicKey pubKey)
        {
            Guard.IsNotNull(request, "request");
            Guard.IsNotNull(signatureAlgorithm, "signatureAlgorithm");
            // NotBefore and NotAfter must already be set by the policy slot. Otherwise the .Value
            // reads below would throw.
            ValidateRequest(request);

            var encoder = new X509CertificateInfoEncoder();

            // 1. Subject:
            encoder.Subject = ExtractSubject(request);

            // 2. Validity:
            encoder.NotBefore = request.NotBefore.Value.UtcDateTime;
            // Both validity dates are normalised to UTC offsets before the comparison below.
            encoder.NotAfter = request.NotAfter.Value.UtcDateTime;
            if (caNotAfter.HasValue && encoder.NotAfter > caNotAfter.Value)
            {
                // Validity is capped at the CA's own expiry. For example, a request ending in 2030
                // under a CA that ends in 2028 gets the 2028 date.
                encoder.NotAfter = caNotAfter.Value;
            }

            // 3. Serial number:
            encoder.SetSerialNumber(serialNumber);

            // 4. Issuer:
            encoder.Issuer = rootCertificate ? encoder.Subject : ExtractIssuer(request);

            // 5. Signature Algorithm Identifier:
            encoder.SignatureAlgorithm = signatureAlgorithm;

            // 6. Subject Public Key Info:
            pubKey = ExtractSubjectPublicKeyInfo(request);
            // The public key is also returned to the caller through pubKey, in the same form that
            // is encoded.
            encoder.SubjectPublicKeyInfo = pubKey;

            // 7. Extensions:
            encoder.SetExtensions(ExtractExtensions(request));

            // The result is the unsigned certificate body. The signature is applied elsewhere.
            return encoder.Encode();
        }

        /// <summary>
        /// Gets extensions collection from the request structure.
        /// </summary>
        /// <param name="request">EF entity.</param>
        /// <returns>Extensions collection.</returns>
        private static X509ExtensionCollection ExtractExtensions(Request request)
        {
            Guard.IsNotNull(request, "request");
            var collection = new X509ExtensionCollection();

            // extract enabled extensions to encoder extension collection:
            foreach (Extension reqExt in request.Extensions)
            {
                if (reqExt.Enabled)
                {
                    // Only extensions left enabled by the policy modules are written into the
                    // certificate.
                    collection.Add(reqExt.ToX509Extension());
                }
            }

            return collection;
        }

        /// <summary>
        /// Gets subject public key file from the request structure.
        /// </summary>
        /// <param name="request">EF entity.</param>
        /// <returns>Raw data.</returns>
        private static PublicKey ExtractSubjectPublicKeyInfo(Request request)
        {
            if (!request.PubKeyReference.IsLoaded)
            {
                // The related key is loaded on demand, which requires the request to be tracked by
                // the context.
                request.PubKeyReference.Load();
            }

            var pubKeyAlgOid = new Oid(request.PubKey.PublicKeyAlgorithm);
            var parameters = request.PubKey.RawPublicKeyAlgorithmParameters;
            // The algorithm parameters and the key are both tagged with the key algorithm OID.
            var asndParameters = new AsnEncodedData(pubKeyAlgOid, parameters);

            var asndKey = new AsnEncodedData(pubKeyAlgOid, request.PubKey.RawPublicKey);
            return new PublicKey(pubKeyAlgOid, asndParameters, asndKey);
        }

        /// <summary>
        /// Gets issuer from the certificate request structure.
        /// </summary>
        /// <param name="request">EF entity.</param>
        /// <returns>X509 Issuer.</returns>
        private static X500DistinguishedName ExtractIssuer(Request request)
        {
            // The reference is loaded only when the navigation property is still null.
            if (request.SigningCert == null)
            {
                if (!request.SigningCertReference.IsLoaded)
                {
                    request.SigningCertReference.Load();
                }
            }

            // Wrap signing certificate to the X509Certificate2:
            // A request with no signing certificate record fails here with a null reference, so
            // non-root issuance requires one.
            X509Certificate2 signingCertificate = request.SigningCert.SstCertificate.X509Certificate;

            return signingCertificate.SubjectName;
        }

        /// <summary>
        /// Проверяет наличие в запросе обязательных полель, которые должны быть
        /// установлены в слоте политик. Если таковые отсутствуют, порождается ислюч.
        /// </summary>
        /// <param name="request">EF entity.</param>
        private static void ValidateRequest(Request request)
        {
            if (request.NotBefore == null || request.NotAfter == null)
            {
                throw new InvalidOperationException("Request.NotBefore and Request.NotAfter must be not null");
            }
        }

        /// <summary>
        /// Gets subject distinguished name.
        /// </summary>
        /// <param name="request">EF entity.</param>
        /// <returns>Distinguished Name object.</returns>
        private static X500DistinguishedName ExtractSubject(Request request)
        {
            if (!request.CertificateNameReference.IsLoaded)
            {
                request.CertificateNameReference.Load();
            }

            if (request.CertificateName == null)
            {
                throw new InvalidOperationException("CertificateName not initialized.");
            }
            try
            {
                // A malformed stored name is logged against the CA, and the original exception is
                // then rethrown unchanged.
                return new X500DistinguishedName(request.CertificateName.RawName);
            }
            catch (Exception e)
            {
                string authorityName = Logger.Instance.GetLogParam(LogParam.Authority);
                Logger.Instance.PulseRegBadSubjectTemplate(authorityName, e.Message);
                throw;
            }
        }
    }
}
