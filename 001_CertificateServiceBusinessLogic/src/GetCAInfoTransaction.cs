/*
 * Builds a summary of the current authority from several sources. It reports whether the
 * configured CA type is subordinate and counts the signing certificates through
 * GetSigningCertCountTransaction, which shares the same Current context. It also counts the exit
 * and policy modules loaded from configuration and reports whether a valid signing certificate can
 * be found or acquired for issuing.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.Configuration;
using CryptoPro.Diagnostics.Sources;
using CertificateService.BusinessEntities;
using CertificateService.BusinessLogic.Properties;
using CryptoPro.CertEncode;

namespace CertificateService.BusinessLogic
{
    public class GetCAInfoTransaction : CertScript
    {
        public CAInfo Run()
        {
            ConfigEntryNavigator navigator = this.Current.Navigator;
            var settings = this.Current.Settings;

            CAInfo result = new CAInfo();
            result.SubordinateCA = Translate.CheckTypeSubordinateCA(settings.CAType);

            var transaction = CertScript<GetSigningCertCountTransaction>.Create(this.Current);
            result.CASignatureCerts = transaction.Run();

            // Both module counts are read inside the block, before the manager is disposed.
            using (ModuleManager manager = new ModuleManager())
            {
                result.ExitAlgorithms = manager.InitializeExits(navigator);
                Pki pki = this.Current.Repository.GetPki(true);
                IPolicyProvider pp = new InstancePolicyProvider(navigator, pki);
                result.PolicyAlgorithms = pp.GetPolicies().Count();
            }

            var status = this.Current.FindOrAcquireSigningCert();
            result.IsReadyForIssuing = status.IsValid;

            return result;
        }
    }
}
