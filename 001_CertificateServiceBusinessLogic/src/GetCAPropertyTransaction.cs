/*
 * Resolves one CA property, chosen by propId and an index that usually selects a signing
 * certificate version, to a string, a byte array or a boxed integer. Run asks a fixed chain of
 * helpers in turn. Each helper returns true and fills its out value only for the ids it handles,
 * so the first helper that claims the id decides the result, and an id that no helper claims
 * raises ArgumentOutOfRangeException. CRL values come from the repository's Crls for the signing
 * certificate at that index, and certificate values come from AuthorityCertificatesService. Module
 * descriptions come from ModuleManager or the policy provider, and the rest from settings and the
 * assembly.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using CryptoPro.Configuration;
using CryptoPro.CertEncode;
using CryptoPro.Native;

namespace CertificateService.BusinessLogic {
  using BLE = CertificateService.BusinessEntities;
  using C = System.Configuration;

  public class GetCAPropertyTransaction : CertScript {
    public Object Run(CertificateService.BusinessEntities.SimplePropertyId propId, Int32 propIndex) {
      // The index is checked before any lookup, so a negative index is rejected even for ids such
      // as ProductVersion or ParentCA that never read it.
      if (propIndex < 0) {
        throw new ArgumentOutOfRangeException("propIndex");
      }

      // Aggregates operation.
      String s = null;
      if (GetCertServiceVersionProperty(propId, out s)) {
        return s;
      }
      if (GetModuleProperty(propId, propIndex, out s)) {
        return s;
      }
      if (GetCertServiceConfigProperty(propId, out s)) {
        return s;
      }

      Byte[] bytes = null;
      // Byte[] operations.
      if (GetBinaryCrlProperty(propId, propIndex, out bytes)) {
        return bytes;
      }
      if (GetBinaryCertProperty(propId, propIndex, out bytes)) {
        return bytes;
      }
      Int32 i = 0;
      // Integer operations.
      if (GetNumericCrlProperty(propId, propIndex, out i)) {
        return i;
      }
      if (GetNumericCertProperty(propId, propIndex, out i)) {
        return i;
      }
      if (GetNumericCertServiceProperty(propId, out i)) {
        return i;
      }
      throw new ArgumentOutOfRangeException("propId");
    } // Run

    /// <summary>
    /// Returns an empty array instead of null when no matching CRL exists;
    /// GetCACertCrlCollectionTransaction.QueryCrlsForIndex treats a zero-length result as no CRL.
    /// </summary>
    internal Byte[] FindLatestCrlRaw(Int32 certVersionId, Boolean delta) {
      var crl = FindLatestCrl(certVersionId, delta);
      if (crl != null) {
        return crl.RawCrl;
      }
      return new Byte[0];
    } // FindLatestCrlRaw

    private static Boolean GetCertServiceVersionProperty(BLE.SimplePropertyId propId, out String response) {
      if (propId == BLE.SimplePropertyId.ProductVersion) {
        response = Utility.ProductVersion;
        return true;
      }
      if (propId == BLE.SimplePropertyId.CertServFileVersion) {
        // CertServFileVersion reports the version of the assembly that contains this class, while
        // ProductVersion comes from Utility.
        var assemblyName = typeof(GetCAPropertyTransaction).Assembly.GetName();
        var version = assemblyName.Version;
        response = version.ToString();
        return true;
      }
      response = null;
      return false;
    } // GetCertServiceVersionProperty

    private Boolean GetBinaryCertProperty(BLE.SimplePropertyId propId, Int32 propIndex, out Byte[] response) {
      var authService = new AuthorityCertificatesService(Current);
      switch (propId) {
        case BLE.SimplePropertyId.CaCertificate:
          X509Certificate2 signCert = authService.GetSignCert(propIndex);
          // A missing signing certificate gives a null response, but the method still returns
          // true, so Run returns null instead of trying later helpers or throwing.
          response = signCert != null ? signCert.RawData.ToArray() : null;
          break;
        case BLE.SimplePropertyId.CaCertificateChain:
          response = authService.GetSignCertChain(propIndex);
          break;
        case BLE.SimplePropertyId.CaCertificateCrlChain:
          response = authService.GetSignCertCrlChain(propIndex);
          break;
        case BLE.SimplePropertyId.CaForwardCrossCert:
          response = authService.GetForwardCrossCert(propIndex);
          break;
        case BLE.SimplePropertyId.CaBackwardCrossCert:
          response = authService.GetBackwardCrossCert(propIndex);
          break;
        default:
          response = null;
          return false;
      }
      return true;
    } // GetBinaryCertProperty

    private Boolean GetBinaryCrlProperty(BLE.SimplePropertyId propId, Int32 propIndex, out Byte[] response) {
      switch (propId) {
        case BLE.SimplePropertyId.ResCrlFilePath:
          response = FindLatestCrlRaw(propIndex, false);
          break;
        case BLE.SimplePropertyId.ResDeltaCrlFilePath:
          response = FindLatestCrlRaw(propIndex, true);
          break;
        default:
          response = null;
          return false;
      }
      return true;
    } // GetBinaryCrlProperty

    /// <summary>
    /// Finds the signing certificate of the current authority at this version index, then the CRLs
    /// it signed; a MinBase of zero marks a base CRL and any other value marks a delta CRL. The
    /// newest by ThisPublish wins, with Number breaking ties: two base CRLs published at the same
    /// moment with numbers 5 and 6 give number 6. Returns null when none match.
    /// </summary>
    private BLE.Crl FindLatestCrl(Int32 certVersionId, Boolean delta) {
      var r = Current.Repository;
      var aid = Current.Authority.AuthorityId;
      var sc = r.GetSigningCert(aid, certVersionId);
      Guard.IsNotNull(sc, "Сертификат подписи администратора");
      var signingCertId = sc.SigningCertId;

      var latestCrls = from crl in r.Crls
        where (crl.SigningCert.SigningCertId == signingCertId) && ((delta && (crl.MinBase != 0)) || (!delta && (crl.MinBase == 0)))
        orderby crl.ThisPublish descending, crl.Number descending
        select crl;
      return latestCrls.FirstOrDefault();
    } // FindLatestCrl

    private BLE.CrlPublishIndications FindLatestCrlState(Int32 certVersionId, Boolean delta) {
      var latestCrl = FindLatestCrl(certVersionId, delta);
      if (latestCrl != null) {
        return (BLE.CrlPublishIndications)latestCrl.PublishInfo;
      }
      // With no CRL the state is the enum value zero, which GetNumericCrlProperty reports as 0.
      return (BLE.CrlPublishIndications)0;
    } // FindLatestCrlState

    private Boolean GetNumericCertProperty(BLE.SimplePropertyId propId, Int32 propIndex, out Int32 response) {
      switch (propId) {
        case BLE.SimplePropertyId.CaCertState:
          var tx = CertScript<GetSigningCertStateTransaction>.Create(Current);
          response = tx.GetStatusCode(propIndex);
          break;
        default:
          response = 0;
          return false;
      }

      return true;
    } // GetNumericCertProperty

    private Boolean GetNumericCrlProperty(BLE.SimplePropertyId propId, Int32 propIndex, out Int32 response) {
      switch (propId) {
        case BLE.SimplePropertyId.CrlState:
          response = (Int32)FindLatestCrlState(propIndex, false);
          break;
        case BLE.SimplePropertyId.DeltaCrlState:
          response = (Int32)FindLatestCrlState(propIndex, true);
          break;
        default:
          response = 0;
          return false;
      }

      return true;
    } // GetNumericCrlProperty

    private Boolean GetCertServiceConfigProperty(BLE.SimplePropertyId propId, out String response) {
      var authority = Current.Authority;
      var settings = Current.Settings;
      String s;
      switch (propId) {
        case BLE.SimplePropertyId.Certtype:
          // Certtype, SanitizedName and SanitizedShortName all start from the same simple name of
          // the authority; the latter two only pass it through SanitizedName or
          // SanitizedShortName.
          s = BLE.AuthoritySimpleName.GetSimpleName(authority);
          response = s;
          break;
        case BLE.SimplePropertyId.SanitizedName:
          s = BLE.AuthoritySimpleName.GetSimpleName(authority);
          var sanitizedName = new SanitizedName(s);
          response = sanitizedName.ToString();
          break;
        case BLE.SimplePropertyId.SanitizedShortName:
          s = BLE.AuthoritySimpleName.GetSimpleName(authority);
          var sanitizedShortName = new SanitizedShortName(s);
          response = sanitizedShortName.ToString();
          break;
        case BLE.SimplePropertyId.SharedFolder:
          // SharedFolder is always answered with an empty string.
          response = String.Empty;
          break;
        case BLE.SimplePropertyId.ParentCA:
          response = settings.ParentCA;
          break;
        case BLE.SimplePropertyId.CaServerName:
          response = settings.CAServerName;
          break;
        default:
          response = null;
          return false;
      }

      return true;
    } // GetCertServiceConfigProperty

    private Boolean GetNumericCertServiceProperty(BLE.SimplePropertyId propId, out Int32 response) {
      var authority = Current.Authority;
      switch (propId) {
        case BLE.SimplePropertyId.RestartRequired:
          // Reports 1 when the configured and running settings differ as compared by !=, and 0
          // otherwise.
          response = (authority.ConfiguredSettings != authority.RunningSettings) ? 1 : 0;
          break;
        default:
          response = 0;
          return false;
      }

      return true;
    } // GetNumericCertServiceProperty

    private Boolean GetModuleProperty(BLE.SimplePropertyId propId, Int32 propIndex, out String response) {
      response = null;
      switch (propId) {
        // Both module ids are handled inside one ModuleManager scope, and the manager is disposed
        // after either branch has produced its description.
        case BLE.SimplePropertyId.ExitModules:
        case BLE.SimplePropertyId.PolicyModules:
          var nav = Current.Navigator;
          using (var manager = new ModuleManager()) {
            if (propId == BLE.SimplePropertyId.ExitModules) {
              manager.InitializeExits(nav);
              // With no exit modules a fixed message is returned for any index; otherwise
              // propIndex must fall inside ExitDescriptions or the indexer fails.
              if (manager.ExitDescriptions.Count != 0) {
                response = manager.ExitDescriptions[propIndex];
              } else {
                response = "Модули выхода отсутствуют";
              }
            } else {
              // Policy descriptions come from an InstancePolicyProvider over the navigator and the
              // PKI. Unlike exits there is no fallback text, so an empty list or an index past its
              // end fails on the array access.
              var pki = Current.Repository.GetPki(true);
              IPolicyProvider prov = new InstancePolicyProvider(nav, pki);
              var modules = prov.GetPolicies();
              var descriptionQuery = from x in modules
                                     select x.Description;
              var descriptions = descriptionQuery.ToArray();
              response = descriptions[propIndex];
            }
          }
          return true;
        default:
          return false;
      }
    } // GetModuleProperty
  } // GetCAPropertyTransaction
}
