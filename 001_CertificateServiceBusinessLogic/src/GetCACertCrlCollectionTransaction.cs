using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using CryptoPro.CertEncode;
using CryptoPro.Native;

namespace CertificateService.BusinessLogic {
  using BE = CertificateService.BusinessEntities;

  /// <summary>
  /// Builds two PKCS #7 packages: the authority's own signing certificates with their current CRLs,
  /// and the certificates and CRLs of their chains.
  /// </summary>
  public class GetCACertCrlCollectionTransaction : CertScript {
    public void Run(out Byte[] caCms, out Byte[] chainCms) {
      // Construct a collection of certificates and CRLs.
      var allCaCollection = new X509StorePkcs7();
      var allChainCollection = new X509StorePkcs7();

      var tx = CertScript<GetCertStatePropertyTransaction>.Create(Current);
      var certState = tx.Run(BE.CertStatePropId.CaCertState);
      var authorityService = new AuthorityCertificatesService(Current);
      // Index positions line up with signing certificate version ids, so id is passed both to the
      // state list and to the lookups.
      for (Int32 id = 0; id < certState.Count; id++) {
        // Skip revoked and deprecation certificates.
        if ((certState[id] == BE.SigningCertDispositionId.Revoked)
          || (certState[id] == BE.SigningCertDispositionId.Error)
          || (certState[id] == BE.SigningCertDispositionId.RemovedFromRepository)) {
          continue;
        }

        // Add signing certificate and signing CRLs to CA collection.
        var signCert = authorityService.GetSignCert(id);
        // A non-skipped state must have a stored signing certificate; a missing one throws rather
        // than producing an incomplete package.
        Guard.IsNotNull(signCert, "Сертификат подписи администратора");
        var crlCollection = QueryCrlsForIndex(id);
        allCaCollection.AddUnique(signCert);
        // AddUnique keeps a certificate or CRL shared by several signing certificates from
        // appearing twice.
        allCaCollection.AddUnique(crlCollection);

        // Add chain and certificate and chain CRLs to chain collections.
        X509Certificate2Collection chainCertColl;
        X509CrlCollection chainCrlColl;
        // The true argument and the two out collections come from the authority service; the chain
        // collection is assumed to include signCert itself.
        authorityService.GetSignCertChainCertCrlCollections(id, true, out chainCertColl, out chainCrlColl);
        // Exclude the signing certificate already added to the CA collection.
        chainCertColl.Remove(signCert);
        allChainCollection.AddUnique(chainCertColl);
        allChainCollection.AddUnique(chainCrlColl);
      }

      // Encode collections.
      caCms = allCaCollection.Encode();
      chainCms = allChainCollection.Encode();
    } // Run

    /// <summary>
    /// Returns the latest base and delta CRL for one signing certificate, dropping any whose
    /// nextUpdate has already passed; the result may be empty.
    /// </summary>
    private X509CrlCollection QueryCrlsForIndex(Int32 index) {
      var crlCollection = new X509CrlCollection();
      var now = DateTime.UtcNow;

      var tx = CertScript<GetCAPropertyTransaction>.Create(Current);

      // Add base CRL if its nextUpdate is later than now.
      var rawCrl = tx.Run(BE.SimplePropertyId.ResCrlFilePath, index) as Byte[];
      // An empty array means no CRL of that kind has been stored for this index.
      if ((rawCrl != null) && (rawCrl.Length > 0)) {
        var baseCrl = new X509Crl(rawCrl);
        var nextUpdate = baseCrl.NextUpdate;
        // A CRL whose nextUpdate equals the current instant still counts as current.
        if (nextUpdate.ToUniversalTime() >= now) {
          crlCollection.Add(baseCrl);
        }
      }

      // Add delta CRL if its nextUpdate is later than now.
      rawCrl = tx.Run(BE.SimplePropertyId.ResDeltaCrlFilePath, index) as Byte[];
      if ((rawCrl != null) && (rawCrl.Length > 0)) {
        var deltaCrl = new X509Crl(rawCrl);
        if (deltaCrl.NextUpdate.ToUniversalTime() >= now) {
          crlCollection.Add(deltaCrl);
        }
      }

      return crlCollection;
    } // QueryCrlsForIndex
  } // GetCACertCrlCollectionTransaction
}
