/*
 * Returns a new empty sequence for every propId and propIndex; neither argument is read.
 */
using System;
using System.Collections.Generic;

namespace CertificateService.BusinessLogic {
  using BE = CertificateService.BusinessEntities;

  public static class GetCertUrlsTransaction {
    public static IEnumerable<String> Run(BE.UrlsPropId propId, Int32 propIndex) {
      return new String[0];
    } // Run
  } // GetCertUrlsTransaction
}
