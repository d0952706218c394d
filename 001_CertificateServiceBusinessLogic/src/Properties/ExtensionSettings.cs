/*
 * Exposes one extension's settings (enabled and critical flags and a Base64 value), read through
 * an ISettingsNavigator by NavigatedSettingsProvider. GetSettings builds an instance from a
 * navigator and returns a synchronized wrapper around it.
 */
using System.Runtime.CompilerServices;
using CertificateService.BusinessLogic;
using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;
using CryptoPro.Configuration;

namespace CertificateService.BusinessLogic.Properties
{
    [SettingsProvider(typeof(NavigatedSettingsProvider)), GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
    public sealed class ExtensionSettings : ApplicationSettingsBase
    {
        private static ExtensionSettings defaultInstance;

        static ExtensionSettings()
        {
            defaultInstance = (ExtensionSettings) Synchronized(new ExtensionSettings());
            defaultInstance = null;
        }

        private ExtensionSettings(ISettingsNavigator navigator)
        {
            this.SetNavigator(navigator);
        }

        private ExtensionSettings()
        {
        }

        public static ExtensionSettings GetSettings(ISettingsNavigator navigator)
        {
            ExtensionSettings extensionSettings = new ExtensionSettings(navigator);
            return (ExtensionSettings) Synchronized(extensionSettings);
        }

        public static ExtensionSettings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// Defaults to 1 when unset; it is an integer flag rather than a bool.
        /// </summary>
        [DefaultSettingValue("1"), DebuggerNonUserCode, ApplicationScopedSetting]
        public int Enabled
        {
            get
            {
                return (int) this["Enabled"];
            }
        }

        /// <summary>
        /// Defaults to 0 when unset; like Enabled, it is an integer flag.
        /// </summary>
        [DebuggerNonUserCode, DefaultSettingValue("0"), ApplicationScopedSetting]
        public int Critical
        {
            get
            {
                return (int) this["Critical"];
            }
        }

        /// <summary>
        /// Defaults to an empty string when the configuration has no value.
        /// </summary>
        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("")]
        public string Base64
        {
            get
            {
                return (string) this["Base64"];
            }
        }
    }
}
