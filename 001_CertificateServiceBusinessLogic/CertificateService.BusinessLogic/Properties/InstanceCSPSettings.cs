/*
 * Reads two provider values, HashAlgorithm and ProviderType, as read-only ints from the navigator
 * node passed to GetSettings. InstanceSettings.CSP points that navigator at its own "CSP" child
 * node.
 */
using System.Configuration;
using System.Diagnostics;
using CryptoPro.Configuration;

namespace CertificateService.BusinessLogic.Properties
{
    [SettingsProvider(typeof(NavigatedSettingsProvider))]
    public sealed class InstanceCSPSettings : ApplicationSettingsBase
    {
        private InstanceCSPSettings(IConfigEntryNavigator navigator)
        {
            this.SetNavigator(navigator);
        }

        private InstanceCSPSettings()
        {
        }

        public static InstanceCSPSettings GetSettings(IConfigEntryNavigator navigator)
        {
            return (InstanceCSPSettings) Synchronized(new InstanceCSPSettings(navigator));
        }

        /// <summary>
        /// The default numbers are used as plain ints. This class gives them no meaning and does
        /// not check them against any list.
        /// </summary>
        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("32780")]
        public int HashAlgorithm
        {
            get
            {
                return (int) this["HashAlgorithm"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("24")]
        public int ProviderType
        {
            get
            {
                return (int) this["ProviderType"];
            }
        }
    }
}
