/*
 * Builds state lists with one entry per signing certificate of the CA, indexed from 0 up to the
 * count from GetSigningCertCountTransaction, so a list position equals the certificate version
 * index. GetCACertCrlCollectionTransaction relies on this when it walks the CaCertState list by
 * id. Run picks the list by propId and throws ArgumentOutOfRangeException for any other id.
 * Certificate states come from GetSigningCertStateTransaction and cross-certificate states from
 * AuthorityCertificatesService. CRL states combine the certificate state with a check of its
 * newest base CRL.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using CryptoPro.CertEncode;
using CryptoPro.Native;

namespace CertificateService.BusinessLogic {
  using BE = CertificateService.BusinessEntities;

  public class GetCertStatePropertyTransaction : CertScript {
    public BE.SigningCertDispositionIdCollection Run(BE.CertStatePropId propId) {
      switch (propId) {
        case BE.CertStatePropId.CaCertState:
          return GetCACertState();
        case BE.CertStatePropId.CrlState:
          return GetCrlState();
        case BE.CertStatePropId.CaForwardCrossCertState:
          return GetCAForwardCrossCertState();
        case BE.CertStatePropId.CaBackwardCrossCertState:
          return GetCABackwardCrossCertState();
        default:
          throw new ArgumentOutOfRangeException("propId");
      }
    } // Run

    private BE.SigningCertDispositionIdCollection GetCACertState() {
      var idList = new BE.SigningCertDispositionIdCollection();

      // Get number of signing certificates (active and visible).
      var getSigningCertCount = CertScript<GetSigningCertCountTransaction>.Create(Current);
      // The count is read once, before the loop, so the list length is fixed at that value.
      var signingCertCount = getSigningCertCount.Run();

      // Detecting if each of signing certificates is revoked and add into collection.
      var getSigningCertState = CertScript<GetSigningCertStateTransaction>.Create(Current);
      for (Int32 i = 0; i < signingCertCount; i++) {
        var certState = getSigningCertState.GetState(i);
        idList.Add(certState);
      }

      return idList;
    } // GetCACertState

    private BE.SigningCertDispositionIdCollection GetCrlState() {
      var repository = Current.Repository;
      var authority = Current.Authority;

      // Return value.
      var crlState = new BE.SigningCertDispositionIdCollection();

      var getSigningCertCount = CertScript<GetSigningCertCountTransaction>.Create(Current);
      var signingCertCount = getSigningCertCount.Run();

      var getSigningCertState = CertScript<GetSigningCertStateTransaction>.Create(Current);

      for (Int32 certId = 0; certId < signingCertCount; certId++) {
        var dispId = getSigningCertState.GetState(certId);
        // A certificate that is not Valid keeps its own state in the CRL list, so a Revoked
        // certificate shows as Revoked here rather than being checked for a CRL.
        if (dispId != BE.SigningCertDispositionId.Valid) {
          crlState.Add(dispId);
        } else {
          // Only base CRLs (MinBase of 0) of this authority signed by the certificate at this
          // version index count. They are ordered newest ThisPublish first, with the highest
          // Number breaking ties, which matches the ordering in
          // GetCAPropertyTransaction.FindLatestCrl.
          var latestCrls = from crl in repository.Crls.Include("Authority").Include("SigningCert")
                           where crl.Authority.AuthorityId == authority.AuthorityId
                             && crl.SigningCert.CertVersionId == certId
                             && crl.MinBase == 0
                           orderby crl.ThisPublish descending, crl.Number descending
                           select crl.RawCrl;
          var rawCrl = latestCrls.FirstOrDefault();
          // A Valid certificate with no base CRL at all is reported as Error.
          if (rawCrl == null) {
            dispId = BE.SigningCertDispositionId.Error;
            crlState.Add(dispId);
          } else {
            var crl = new X509Crl(rawCrl);
            var signingCert = repository.GetSigningCert(authority.AuthorityId, certId);
            Guard.IsNotNull(signingCert, "sc");
            var nativeSigningCert = signingCert.SstCertificate.X509Certificate;
            try {
              // Only the signature check decides the outcome, and NextUpdate is not looked at
              // here. Only a CryptographicException turns the entry into Error; any other
              // exception leaves the method.
              crl.Verify(nativeSigningCert);
            } catch (System.Security.Cryptography.CryptographicException) {
              dispId = BE.SigningCertDispositionId.Error;
            }
            crlState.Add(dispId);
          }
        }
      }

      return crlState;
    } // GetCrlState

    /// <summary>
    /// The list holds one forward cross-certificate state per signing certificate index, in index
    /// order.
    /// </summary>
    private BE.SigningCertDispositionIdCollection GetCAForwardCrossCertState() {
      // Return value.
      var idList = new BE.SigningCertDispositionIdCollection();

      // Get number of signing certificates.
      var getSigningCertCount = CertScript<GetSigningCertCountTransaction>.Create(Current);
      var signingCertCount = getSigningCertCount.Run();

      // Service object for operating with authority certificates and CRLs.
      var authService = new AuthorityCertificatesService(Current);

      // Detecting existence of cross certificate for each of signing certificates and add into collection.
      for (Int32 i = 0; i < signingCertCount; i++) {
        var crossCertState = authService.GetForwardCrossCertState(i, signingCertCount);
        idList.Add(crossCertState);
      }

      return idList;
    } // GetCAForwardCrossCertState

    private BE.SigningCertDispositionIdCollection GetCABackwardCrossCertState() {
      // Return value.
      var idList = new BE.SigningCertDispositionIdCollection();

      // Get number of signing certificates.
      var getSigningCertCount = CertScript<GetSigningCertCountTransaction>.Create(Current);
      var signingCertCount = getSigningCertCount.Run();

      // Service object for operating with authority certificates and CRLs.
      var authService = new AuthorityCertificatesService(Current);

      // Detecting existence of cross certificate for each of signing certificates and add into collection.
      for (Int32 i = 0; i < signingCertCount; i++) {
        // Backward states are built the same way as forward ones, one per index, with each call
        // also receiving the total count of signing certificates.
        var crossCertState = authService.GetBackwardCrossCertState(i, signingCertCount);
        idList.Add(crossCertState);
      }

      return idList;
    } // GetCABackwardCrossCertState
  } // GetCertStatePropertyTransaction
}
