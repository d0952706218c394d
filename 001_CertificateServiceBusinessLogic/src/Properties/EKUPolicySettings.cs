using System.Runtime.CompilerServices;
using CertificateService.BusinessLogic;
using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;
using CryptoPro.Configuration;

namespace CertificateService.BusinessLogic.Properties
{
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0"), SettingsProvider(typeof(NavigatedSettingsProvider))]
    public sealed class EKUPolicySettings : ApplicationSettingsBase
    {
        private static EKUPolicySettings defaultInstance;

        static EKUPolicySettings()
        {
            defaultInstance = (EKUPolicySettings) Synchronized(new EKUPolicySettings());
            defaultInstance = null;
        }

        private EKUPolicySettings(IConfigEntryNavigator navigator)
        {
            this.SetNavigator(navigator);
        }

        private EKUPolicySettings()
        {
        }

        public static EKUPolicySettings GetSettings(IConfigEntryNavigator navigator)
        {
            EKUPolicySettings ekuPolicySettings = new EKUPolicySettings(navigator);
            return (EKUPolicySettings) Synchronized(ekuPolicySettings);
        }

        public static EKUPolicySettings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [DebuggerNonUserCode, ApplicationScopedSetting, DefaultSettingValue("Months")]
        public string ValidityPeriod
        {
            get
            {
                return (string) this["ValidityPeriod"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("15")]
        public int ValidityPeriodUnits
        {
            get
            {
                return (int) this["ValidityPeriodUnits"];
            }
        }

        [DebuggerNonUserCode, ApplicationScopedSetting, DefaultSettingValue("Years")]
        public string PrivateKeyValidityPeriod
        {
            get
            {
                return (string) this["PrivateKeyValidityPeriod"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("1")]
        public int PrivateKeyValidityPeriodUnits
        {
            get
            {
                return (int) this["PrivateKeyValidityPeriodUnits"];
            }
        }

        [DefaultSettingValue("1"), ApplicationScopedSetting, DebuggerNonUserCode]
        public int AddToEku
        {
            get
            {
                return (int) this["AddToEku"];
            }
        }

        [DefaultSettingValue("0"), DebuggerNonUserCode, ApplicationScopedSetting]
        public int AddToCertPolicy
        {
            get
            {
                return (int) this["AddToCertPolicy"];
            }
        }

        [DefaultSettingValue("0"), DebuggerNonUserCode, ApplicationScopedSetting]
        public int AddToAppPolicy
        {
            get
            {
                return (int) this["AddToAppPolicy"];
            }
        }
    }
}
