/*
 * Finds the request that produced the certificate with the given serial number and throws
 * ArgumentException when there is none. It then runs
 * RevokeCertificateTransaction.DoNecessaryActions on that request and builds a CMC full response
 * for it.
 */
using System;
using System.Security.Cryptography.X509Certificates;

using CryptoPro.Cmc;
using CryptoPro.CertEncode;

namespace CertificateService.BusinessLogic {
  using BE = CertificateService.BusinessEntities;

  public class GetCertificateStatusTransaction : IssuingCertScript {
    private BE.ReqDispositionId regDisposition = BE.ReqDispositionId.CertRequestTooOld;

    public override BE.ReqDispositionId RegDisposition {
      get { return regDisposition; }
    }

    public void Run(String serialNumber) {
      // Get request by certificate.
      Request = Current.FindRequestByCertificate(serialNumber);
      if (Request == null) {
        throw new ArgumentException("Сертификат с указанным серийным номером не найден в базе данных", serialNumber);
      }

      // Get latest status of the certificate.
      var tx = CertScript<RevokeCertificateTransaction>.Create(Current);
      tx.DoNecessaryActions(Request);
      // RegDisposition stays CertRequestTooOld until DoNecessaryActions returns, so a Run that
      // fails before this point still reports that value.
      regDisposition = BE.ReqDispositionId.Success;

      // Compose response message.
      var responseBuilder = CreateCmcResponseBuilder(null);
      FullResponse = responseBuilder.Build(Current, Request);
    } // Run
  }
}
