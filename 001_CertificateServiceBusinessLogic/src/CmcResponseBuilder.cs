/*
 * Turns a stored certificate request into an encoded CMC response. Each concrete builder's Build
 * switches on the request's disposition. For an issued certificate, both builders call the shared
 * BuildResponseCertCrlCollections, which gathers the signing authority's chain, the issued
 * certificate and, when the constructor flag asks for them, the authority's CRLs. The full builder
 * then wraps a success, pending or failed status into a CmcFullResponse and signs the encoding
 * through the issuing service. The simple builder encodes only certificates and CRLs and returns
 * them unsigned.
 */
using System;
using CertificateService.BusinessEntities;

using System.Security.Cryptography.X509Certificates;

using System.Data.Common;
using CryptoPro.Diagnostics;
using CryptoPro.CertEncode;
using CryptoPro.Cmc;
using CryptoPro.Native;

using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;


namespace CertificateService.BusinessLogic
{
    public abstract class CmcResponseBuilder
    {
        /// <summary>
        /// Set once by the constructor. It decides whether chain CRLs and the authority's current
        /// and delta CRLs go into responses.
        /// </summary>
        bool includeCrls;

        public CmcResponseBuilder(bool includeCrls)
        {
            this.includeCrls = includeCrls;
        }

        public abstract byte[] Build(CertScriptContext ctx, Request request);

        /// <summary>
        /// Fills certs and crls for an issued request. With no signing certificate, the result is
        /// just the issued certificate and no CRLs. Otherwise the authority service replaces both
        /// out collections with the signing chain (and its CRLs when includeCrls is set), the
        /// issued certificate is appended, and the authority's current CRL plus any non-empty delta
        /// CRL follow. Throws through Guard when RawCertificate is null or empty.
        /// </summary>
        protected void BuildResponseCertCrlCollections(CertScriptContext ctx, Request request, out X509Certificate2Collection certs, out X509CrlCollection crls)
        {
            Guard.IsExpressionNotNullOrEmpty(request.RawCertificate, "request.RawCertificate");

            certs = new X509Certificate2Collection();
            crls = new X509CrlCollection();

            // SigningCert is read below, so its reference is loaded first when it is neither set
            // nor loaded yet.
            if (request.SigningCert == null && !request.SigningCertReference.IsLoaded) {
                request.SigningCertReference.Load();
            }

            // -1 marks a request with no signing certificate, which skips both the chain lookup
            // and the CRL step.
            var signCertVersionId = request.SigningCert != null ? request.SigningCert.CertVersionId : -1;
            if (signCertVersionId >= 0)
            {
                var acs = new AuthorityCertificatesService(ctx);
                acs.GetSignCertChainCertCrlCollections(signCertVersionId, includeCrls, out certs, out crls);
            }

            // The issued certificate goes last, after any chain certificates.
            var cert = new X509Certificate2(request.RawCertificate);
            certs.Add(cert);

            if (!includeCrls || signCertVersionId < 0)
                return;

            // Current and delta CRLs are read as authority properties keyed by the signing
            // certificate's version id.
            var tran = CertScript<GetCAPropertyTransaction>.Create(ctx);

            var caCurCrl = (byte[])tran.Run(SimplePropertyId.CaCurCrl, signCertVersionId);
            crls.Add(new X509Crl(caCurCrl));
            var caCurDCrl = (byte[])tran.Run(SimplePropertyId.CaCurDCrl, signCertVersionId);

            // An empty delta CRL value means there is none to add, so only the current CRL is
            // kept.
            if (caCurDCrl.Length > 0)
                crls.Add(new X509Crl(caCurDCrl));
        }
    }

    public class CmcFullResponseBuilder : CmcResponseBuilder
    {
        /// <summary>
        /// Signs every full response; its readiness is checked at the start of Build.
        /// </summary>
        private ICertificateIssuingService issuingService;

        public CmcFullResponseBuilder(bool includeCrls, ICertificateIssuingService issuingService)
        : base(includeCrls)
        {
            this.issuingService = issuingService;
        }

        /// <summary>
        /// Dispositions other than issued, pending and failed give null, so callers must handle a
        /// missing response.
        /// </summary>
        public override byte[] Build(CertScriptContext ctx, Request request)
        {
            Guard.IsExpressionTrue(issuingService.IsReadyForIssuing, "issuingService.IsReadyForIssuing");

            switch (request.ReqDispositionId)
            {
                case ReqDispositionId.Issued:
                    X509Certificate2Collection certs;
                    X509CrlCollection crls;
                    BuildResponseCertCrlCollections(ctx, request, out certs, out crls);

                    return BuildCmcFullSuccess(request, certs, crls);


                case ReqDispositionId.CertReqPending:
                    return BuildCmcFullPending(request);

                case ReqDispositionId.Failed:
                    return BuildCmcFullFailed(request);

                default:
                    return null;
            }
        }

        /// <summary>
        /// The success response holds body part 1's success status with the disposition message. It
        /// also holds an add-attributes control whose single attribute carries the issued
        /// certificate's hash as an octet string under the fixed OID, plus the chain and CRLs. The
        /// encoding is then signed as CMS.
        /// </summary>
        private byte[] BuildCmcFullSuccess(Request request, X509Certificate2Collection certs, X509CrlCollection crls)
        {
            Guard.IsExpressionNotNullOrEmpty(request.RawCertificate, "request.RawCertificate");
            Guard.IsExpressionNotNullOrEmpty(request.DispositionMessage, "request.DispositionMessage");

            var noBase = new BodyPartId(0x00000001);
            var noPath = new BodyPartPath(noBase);
            var successStatus = new CmcStatusSuccess(noPath)
            {
                StatusString = request.DispositionMessage
            };

            var issCert = new X509Certificate2(request.RawCertificate);
            var issuedCertHash = OctetString.Encode(issCert.GetCertHash());
            var issuedCertHashOid = new Oid("1.3.6.1.4.1.311.21.17");
            var issuedCertHashData = new AsnEncodedData(issuedCertHashOid, issuedCertHash);
            var issuedCertHashDataCollection = new AsnEncodedDataCollection(issuedCertHashData);
            var issuedCertHashAttr = new CryptographicAttributeObject(issuedCertHashOid, issuedCertHashDataCollection);
            var issuedCertHashAttrCollection = new CryptographicAttributeObjectCollection(issuedCertHashAttr);

            var cmcFullResponse = new CmcFullResponse();
            cmcFullResponse.AddStatusInfo(successStatus);
            cmcFullResponse.AddCmcAddAttributesControl(issuedCertHashAttrCollection);
            cmcFullResponse.AddCertificateRange(certs);
            cmcFullResponse.AddCrlRange(crls);

            var cmcResponseBytes = cmcFullResponse.Encode();
            return issuingService.SignCms(cmcResponseBytes);
        }

        private byte[] BuildCmcFullPending(Request request)
        {
            Guard.IsExpressionNotNullOrEmpty(request.DispositionMessage, "request.DispositionMessage");

            var noBase = new BodyPartId(0x00000001);
            var noPath = new BodyPartPath(noBase);
            // The pending status carries the request id as bytes and the current UTC time.
            var requestId = request.RequestId.ToByteArray();
            var pendingStatus = new CmcStatusPending(noPath, requestId, DateTimeOffset.UtcNow)
            {
                StatusString = request.DispositionMessage
            };

            var cmcFullResponse = new CmcFullResponse();
            cmcFullResponse.AddStatusInfo(pendingStatus);

            byte[] cmcResponseBytes = cmcFullResponse.Encode();
            return issuingService.SignCms(cmcResponseBytes);
        }

        private byte[] BuildCmcFullFailed(Request request)
        {
            Guard.IsExpressionNotNullOrEmpty(request.DispositionMessage, "request.DispositionMessage");

            var noBase = new BodyPartId(0x00000001);
            var noPath = new BodyPartPath(noBase);
            // Every failed request is reported with the same failure code whatever the cause; only
            // the status string carries the detail.
            const CmcFailureInfo failureInfo = CmcFailureInfo.InternalCAError;
            var failedStatus = new CmcStatusFailed(noPath, failureInfo)
            {
                StatusString = request.DispositionMessage
            };

            var cmcFullResponse = new CmcFullResponse();
            cmcFullResponse.AddStatusInfo(failedStatus);

            byte[] cmcResponseBytes = cmcFullResponse.Encode();
            return issuingService.SignCms(cmcResponseBytes);
        }
    }

    public class CmcSimpleResponseBuilder : CmcResponseBuilder
    {
        public CmcSimpleResponseBuilder(bool includeCrls)
            : base(includeCrls)
        {
        }

        /// <summary>
        /// Only issued requests produce a simple response; every other disposition returns null,
        /// and the result is not signed.
        /// </summary>
        public override byte[] Build(CertScriptContext ctx, Request request)
        {
            switch (request.ReqDispositionId)
            {
                case ReqDispositionId.Issued:
                    X509Certificate2Collection certs;
                    X509CrlCollection crls;
                    BuildResponseCertCrlCollections(ctx, request, out certs, out crls);

                    return BuildCmcSimpleResponse(certs, crls);

                default:
                    return null;
            }
        }

        private byte[] BuildCmcSimpleResponse(X509Certificate2Collection certs, X509CrlCollection crls)
        {
            var cmcSimpleResponse = new CmcSimpleResponse();
            cmcSimpleResponse.AddCertificateRange(certs);
            cmcSimpleResponse.AddCrlRange(crls);

            return cmcSimpleResponse.Encode();
        }
    }
}
