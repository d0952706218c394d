/*
 * Reads one configuration entry of the current authority and returns its value or a default.
 */
using CertificateService.BusinessEntities;
using System;
using System.Security.Cryptography.X509Certificates;

namespace CertificateService.BusinessLogic
{
    public class GetConfigEntryTransaction
        : CertScript
    {
        public object Run(string nodePath, string entryName)
        {
            ConfigEntrySource source = ConfigEntrySource.Configured;
            // A leading "!" selects the running values instead of the configured ones and is then
            // stripped. For example, "!Policy" reads node "Policy" from the running source. A null
            // path stays configured.
            if (nodePath != null && nodePath.StartsWith("!", StringComparison.Ordinal))
            {
                nodePath = nodePath.Remove(0, 1);
                source = ConfigEntrySource.Running;
            }

            var ca = this.Current.Authority;
            var navigator = new ConfigEntryNavigator(ca, String.Empty, source);

            return navigator.GetPropertyValueOrDefault(nodePath, entryName);
        }
    }
}
