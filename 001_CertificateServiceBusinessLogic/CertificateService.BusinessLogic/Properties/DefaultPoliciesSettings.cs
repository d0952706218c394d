/*
 * Exposes one node's default policy values as read-only settings backed by the configuration
 * navigator passed to GetSettings. Typed properties read through ApplicationSettingsBase and the
 * NavigatedSettingsProvider, falling back to their DefaultSettingValue text. ExtRules and the two
 * Get methods query the navigator directly, and the Get methods wrap the child nodes EKUPolicy\oid
 * and ExtRules\name. Nothing here writes values back.
 */
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using CryptoPro.Configuration;

namespace CertificateService.BusinessLogic.Properties
{
    [SettingsProvider(typeof(NavigatedSettingsProvider))]
    public sealed class DefaultPoliciesSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// GetSettings builds instances only through this constructor, so each one it returns has
        /// its navigator set before any value is read.
        /// </summary>
        private DefaultPoliciesSettings(IConfigEntryNavigator navigator)
        {
            this.SetNavigator(navigator);
        }

        private DefaultPoliciesSettings()
        {
        }

        public static DefaultPoliciesSettings GetSettings(IConfigEntryNavigator navigator)
        {
            // Each call builds a fresh instance with its own value cache. The cast relies on
            // Synchronized returning a settings object of this type.
            return (DefaultPoliciesSettings) Synchronized(new DefaultPoliciesSettings(navigator));
        }

        /// <summary>
        /// Список правил расширений, читается из навигатора напрямую, как ExtRuleSettings.Conditions.
        /// </summary>
        public string[] ExtRules
        {
            get
            {
                // A null result becomes an empty array, so callers can enumerate directly. A
                // stored value that is not a string array makes the cast throw.
                return (string[]) this.Navigator.GetPropertyValueOrDefault(string.Empty, "ExtRules") ?? new string[0];
            }
        }

        public EKUPolicySettings GetEKUPolicySettings(string oid)
        {
            // The oid is appended unchecked: "1.2.3" gives the path EKUPolicy\1.2.3, and a null
            // oid gives EKUPolicy\ alone.
            return EKUPolicySettings.GetSettings(this.Navigator.CreateNavigator("EKUPolicy\\" + oid));
        }

        public ExtRuleSettings GetExtRuleSettings(string ruleName)
        {
            return ExtRuleSettings.GetSettings(this.Navigator.CreateNavigator("ExtRules\\" + ruleName));
        }

        private IConfigEntryNavigator Navigator
        {
            get
            {
                // The context indexer gives null when no navigator was set, as with the
                // parameterless constructor.
                return (IConfigEntryNavigator) this.Context["Navigator"];
            }
        }

        /// <summary>
        /// Each property below reads this[name] through the provider and casts the stored value, so
        /// a value of another type throws. The ints are passed on as stored, with no meaning given
        /// to them here.
        /// </summary>
        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("0")]
        public int AddNoCheck
        {
            get
            {
                return (int) this["AddNoCheck"];
            }
        }

        /// <summary>
        /// The default text is an empty serialized string array, so an unset list reads as an empty
        /// collection rather than null.
        /// </summary>
        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?>\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        public StringCollection AllowedEKUs
        {
            get
            {
                return (StringCollection) this["AllowedEKUs"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("1")]
        public int CARequestDisposition
        {
            get
            {
                return (int) this["CARequestDisposition"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("1")]
        public int CriticalEKUTSA
        {
            get
            {
                return (int) this["CriticalEKUTSA"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("0")]
        public int DisableAKIDIssuerAndSN
        {
            get
            {
                return (int) this["DisableAKIDIssuerAndSN"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?>\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        public StringCollection DisableExtensionList
        {
            get
            {
                return (StringCollection) this["DisableExtensionList"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("0")]
        public int EditFlags
        {
            get
            {
                return (int) this["EditFlags"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?>\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        public StringCollection EnableRequestExtensionList
        {
            get
            {
                return (StringCollection) this["EnableRequestExtensionList"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("0")]
        public int EnableRequestExtensions
        {
            get
            {
                return (int) this["EnableRequestExtensions"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("0")]
        public int UseReqExt
        {
            get
            {
                return (int) this["UseReqExt"];
            }
        }
    }
}
