/*
 * Stores an audit filter value in the authority's configured settings through a new navigator, and
 * also sets it on the current context's settings object.
 */
using CertificateService.BusinessLogic.Properties;
using CryptoPro.Configuration;

namespace CertificateService.BusinessLogic
{
    public class SetAuditFilterTransaction : CertScript
    {
        public void Run(int filter)
        {
            var authority = Current.Authority;
            var source = ConfigEntrySource.Configured;
            var navigator = new ConfigEntryNavigator(authority, string.Empty, source);
            var settings = InstanceSettings.GetSettings(navigator);

            settings.SetAuditFilter(filter);

            Current.Settings.SetAuditFilter(filter);
        }
    }
}
