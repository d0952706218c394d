/*
 * Holds one extension rule's settings, read through a configuration navigator by
 * NavigatedSettingsProvider. GetSettings builds an instance from a navigator and returns a
 * synchronized wrapper. That constructor also loads the names listed under Conditions.
 * GetExtRuleConditionSettings turns one of those names into an ExtRuleConditionSettings scoped to
 * its own configuration entry. The remaining properties expose the rule's flags and publication
 * URL lists with their declared defaults.
 */
using System.Runtime.CompilerServices;
using System.Security.Principal;
using Microsoft.Win32;
using System.Diagnostics;
using System.Configuration;
using System.Security.Cryptography;
using CryptoPro.Configuration;

namespace CertificateService.BusinessLogic.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
    [global::System.Configuration.SettingsProviderAttribute(typeof(CryptoPro.Configuration.NavigatedSettingsProvider))]
    public sealed class ExtRuleSettings : global::System.Configuration.ApplicationSettingsBase {
        private static ExtRuleSettings defaultInstance;

        static ExtRuleSettings() {
            ExtRuleSettings localInstance = new ExtRuleSettings();
            defaultInstance = ((ExtRuleSettings)(global::System.Configuration.SettingsBase.Synchronized(localInstance)));
            defaultInstance = null;
        }

        private ExtRuleSettings(IConfigEntryNavigator navigator)
        {
            this.SetNavigator(navigator);
            // A null Conditions value becomes an empty array, so callers can enumerate it without
            // a null check.
            Conditions = ((string[])navigator.GetPropertyValueOrDefault("Conditions", string.Empty) ?? new string[] {});
        }

        private ExtRuleSettings()
        {
        }

        /// <summary>
        /// Filled only by the navigator constructor; an instance made by the parameterless
        /// constructor leaves it null.
        /// </summary>
        public string[] Conditions { get; private set; }

        public static ExtRuleSettings GetSettings(IConfigEntryNavigator navigator)
        {
            ExtRuleSettings localInstance = new ExtRuleSettings(navigator);
            return ((ExtRuleSettings)(global::System.Configuration.SettingsBase.Synchronized(localInstance)));
        }

        /// <summary>
        /// Returns null when no entry exists under Conditions for the given name. Otherwise it
        /// returns a new settings object whose navigator is rooted at that entry; for example, name
        /// "A" is looked up and navigated to as the path Conditions\A.
        /// </summary>
        public ExtRuleConditionSettings GetExtRuleConditionSettings(string conditionName)
        {
            // Uses the navigator stored in the settings Context under the key Navigator.
            var navigator = (IConfigEntryNavigator)Context["Navigator"];
            string nameProperty = "Conditions\\" + conditionName;
            if (navigator.GetPropertyValueOrDefault(nameProperty, string.Empty) == null)
                return null;
            navigator = navigator.CreateNavigator(nameProperty);
            return ExtRuleConditionSettings.GetSettings(navigator);
        }

        public static ExtRuleSettings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// Defaults to 1 when the configuration has no value.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public int Enabled
        {
            get
            {
                return ((int)(this["Enabled"]));
            }
        }

        /// <summary>
        /// Defaults to 0 when the configuration has no value.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public int Final
        {
            get
            {
                return ((int)(this["Final"]));
            }
        }

        /// <summary>
        /// The default is a serialized empty string array, so an unset list reads as an empty
        /// collection rather than null.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.or" +
            "g/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public global::System.Collections.Specialized.StringCollection CRLPublicationUrls
        {
            get
            {
                return ((global::System.Collections.Specialized.StringCollection)(this["CRLPublicationUrls"]));
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.or" +
            "g/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public global::System.Collections.Specialized.StringCollection CACertPublicationUrls
        {
            get
            {
                return ((global::System.Collections.Specialized.StringCollection)(this["CACertPublicationUrls"]));
            }
        }
    }
}
