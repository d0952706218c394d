/*
 * Gives typed access to the configuration of one instance, read through a configuration navigator
 * given to GetSettings. Most properties are read-only settings served by ApplicationSettingsBase
 * and the NavigatedSettingsProvider, with the DefaultSettingValue text as fallback. GetSecurity
 * and ParentCA read entries from the navigator directly, and CSP opens the child node "CSP". The
 * only writes, SetSecurity and SetAuditFilter, go through Write, which sets the entry, commits the
 * navigator and reloads, so this object's cached values do not outlive a change.
 */
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using CryptoPro.Configuration;
using CryptoPro.Native.CertSrv;

namespace CertificateService.BusinessLogic.Properties
{
    [SettingsProvider(typeof(NavigatedSettingsProvider))]
    public sealed class InstanceSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// GetSettings builds instances only through this constructor, so every instance it returns
        /// has a navigator before any value is read.
        /// </summary>
        private InstanceSettings(IConfigEntryNavigator navigator)
        {
            this.SetNavigator(navigator);
        }

        /// <summary>
        /// GetSettings does not use this constructor, and an instance built by it has no navigator
        /// set.
        /// </summary>
        private InstanceSettings()
        {
        }

        public static InstanceSettings GetSettings(IConfigEntryNavigator navigator)
        {
            // Each call returns a new instance with its own value cache. A Write through one
            // instance reloads only that instance, so values another instance has already read
            // stay as they were.
            return (InstanceSettings) Synchronized(new InstanceSettings(navigator));
        }

        /// <summary>
        /// Корневой ЦС: тип экземпляра, записанный при создании, один из корневых типов.
        /// </summary>
        public bool IsRoot
        {
            get
            {
                // CAType is read through the settings cache on each call. Any value matching
                // neither root code gives false, whether it is stored or taken from the default
                // text.
                return this.CAType == (int)CATypeEnum.CATYPE_ENTERPRISE_ROOT || this.CAType == (int)CATypeEnum.CATYPE_STANDALONE_ROOT;
            }
        }

        /// <summary>
        /// Настройки криптопровайдера (узел "CSP").
        /// </summary>
        public InstanceCSPSettings CSP
        {
            get
            {
                // Every access opens a new child navigator on "CSP" below this node and a new
                // InstanceCSPSettings over it. A caller reading both provider values should keep
                // the returned object rather than call CSP twice.
                return InstanceCSPSettings.GetSettings(this.Navigator.CreateNavigator("CSP"));
            }
        }

        public byte[] GetSecurity()
        {
            // Reads straight from the navigator, bypassing the settings cache. A null result
            // passes through, and any value that is not a byte array makes the cast throw.
            return (byte[]) this.Navigator.GetPropertyValueOrDefault(string.Empty, "Security");
        }

        public void SetSecurity(byte[] securityDescriptor)
        {
            // The descriptor bytes are stored as given with no check here, and GetSecurity reads
            // them back from the navigator.
            this.Write("Security", securityDescriptor);
        }

        public void SetAuditFilter(int filter)
        {
            // Because Write reloads, a following read of AuditFilter goes back to the provider
            // instead of returning the value cached before this call.
            this.Write("AuditFilter", filter);
        }

        private IConfigEntryNavigator Navigator
        {
            get
            {
                return (IConfigEntryNavigator) this.Context["Navigator"];
            }
        }

        private void Write(string entryName, object value)
        {
            // The empty path names this instance's own node, which is where GetSecurity also
            // reads.
            this.Navigator.SetPropertyValue(string.Empty, entryName, value);
            this.Navigator.Commit();
            // The entry is set and committed first; Reload then drops the values
            // ApplicationSettingsBase has cached in this instance. Without the Reload, AuditFilter
            // would keep returning the value read before the write.
            this.Reload();
        }

        /// <summary>
        /// The string-list settings default to an empty serialized string array, so an unset list
        /// reads as an empty collection rather than null. Values are read through this[name] and
        /// cast, so a stored value of another type throws.
        /// </summary>
        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?>\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        public StringCollection ActiveExitModules
        {
            get
            {
                return (StringCollection) this["ActiveExitModules"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?>\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        public StringCollection ActivePolicyModules
        {
            get
            {
                return (StringCollection) this["ActivePolicyModules"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?>\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        public StringCollection CACertPublicationURLs
        {
            get
            {
                return (StringCollection) this["CACertPublicationURLs"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?>\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        public StringCollection CRLPublicationURLs
        {
            get
            {
                return (StringCollection) this["CRLPublicationURLs"];
            }
        }

        /// <summary>
        /// This is the only typed setting here that also has a writer, SetAuditFilter. Security has
        /// a writer but no typed property.
        /// </summary>
        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("0")]
        public int AuditFilter
        {
            get
            {
                return (int) this["AuditFilter"];
            }
        }

        /// <summary>
        /// IsRoot compares this value with two CATypeEnum codes. The default text here is a plain
        /// number that is not checked against the enum.
        /// </summary>
        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("3")]
        public int CAType
        {
            get
            {
                return (int) this["CAType"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("10")]
        public int ClockSkewMinutes
        {
            get
            {
                return (int) this["ClockSkewMinutes"];
            }
        }

        /// <summary>
        /// Each period setting comes as a unit-name string plus a separate int count in the
        /// matching ...Units property, e.g. CRLPeriod "Weeks" with CRLPeriodUnits 1. This class
        /// neither parses the unit name nor combines the pair, so a caller must read both.
        /// </summary>
        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("Minutes")]
        public string CRLDeltaOverlapPeriod
        {
            get
            {
                return (string) this["CRLDeltaOverlapPeriod"];
            }
        }

        /// <summary>
        /// The overlap and delta counts default to 0, and the caller decides what a zero count
        /// means.
        /// </summary>
        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("0")]
        public int CRLDeltaOverlapPeriodUnits
        {
            get
            {
                return (int) this["CRLDeltaOverlapPeriodUnits"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("0")]
        public int CRLDeltaPeriodUnits
        {
            get
            {
                return (int) this["CRLDeltaPeriodUnits"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("0")]
        public int CRLDisableNextPublish
        {
            get
            {
                return (int) this["CRLDisableNextPublish"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("Hours")]
        public string CRLOverlapPeriod
        {
            get
            {
                return (string) this["CRLOverlapPeriod"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("0")]
        public int CRLOverlapPeriodUnits
        {
            get
            {
                return (int) this["CRLOverlapPeriodUnits"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("Weeks")]
        public string CRLPeriod
        {
            get
            {
                return (string) this["CRLPeriod"];
            }
        }

        /// <summary>
        /// Unlike the delta and overlap counts, the base count defaults to 1, so an unset pair
        /// reads as Weeks, 1.
        /// </summary>
        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("1")]
        public int CRLPeriodUnits
        {
            get
            {
                return (int) this["CRLPeriodUnits"];
            }
        }

        /// <summary>
        /// These int switches are passed on as stored. The class gives 0 or 1 no meaning and does
        /// not clamp other values.
        /// </summary>
        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("0")]
        public int DisableKeyAcquiredIssuing
        {
            get
            {
                return (int) this["DisableKeyAcquiredIssuing"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("0")]
        public int IncludeAllCertsInCrl
        {
            get
            {
                return (int) this["IncludeAllCertsInCrl"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("0")]
        public int KeyAutoLoading
        {
            get
            {
                return (int) this["KeyAutoLoading"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("0")]
        public int KraFlags
        {
            get
            {
                return (int) this["KraFlags"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("1")]
        public int LogLevel
        {
            get
            {
                return (int) this["LogLevel"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("Years")]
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

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("Years")]
        public string RenewalValidityPeriod
        {
            get
            {
                return (string) this["RenewalValidityPeriod"];
            }
        }

        /// <summary>
        /// The renewal count defaults to 5, unlike the 1 of ValidityPeriodUnits and
        /// PrivateKeyValidityPeriodUnits, so an unset renewal pair reads as Years, 5.
        /// </summary>
        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("5")]
        public int RenewalValidityPeriodUnits
        {
            get
            {
                return (int) this["RenewalValidityPeriodUnits"];
            }
        }

        /// <summary>
        /// The serial-number switches are three separate ints, and nothing here relates one to
        /// another, so the caller decides how they combine.
        /// </summary>
        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("0")]
        public int UseCa20LeadingZeroSerialAlgorithm
        {
            get
            {
                return (int) this["UseCa20LeadingZeroSerialAlgorithm"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("0")]
        public int UseDefaultMSFTSerialAlgorithm
        {
            get
            {
                return (int) this["UseDefaultMSFTSerialAlgorithm"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("0")]
        public int UseDefaultMSFTSignedSerialAlgorithm
        {
            get
            {
                return (int) this["UseDefaultMSFTSignedSerialAlgorithm"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("Years")]
        public string ValidityPeriod
        {
            get
            {
                return (string) this["ValidityPeriod"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("1")]
        public int ValidityPeriodUnits
        {
            get
            {
                return (int) this["ValidityPeriodUnits"];
            }
        }

        /// <summary>
        /// The string settings from here on default to empty text, which gives an empty string when
        /// nothing is stored. The schedule and task strings are returned unparsed.
        /// </summary>
        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("")]
        public string CAServerName
        {
            get
            {
                return (string) this["CAServerName"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("")]
        public string CrlDeltaPublicationSchedule
        {
            get
            {
                return (string) this["CrlDeltaPublicationSchedule"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("")]
        public string CrlDeltaPublicationTask
        {
            get
            {
                return (string) this["CrlDeltaPublicationTask"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("")]
        public string CrlPublicationSchedule
        {
            get
            {
                return (string) this["CrlPublicationSchedule"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("")]
        public string CrlPublicationTask
        {
            get
            {
                return (string) this["CrlPublicationTask"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("")]
        public string CrossExtensions
        {
            get
            {
                return (string) this["CrossExtensions"];
            }
        }

        /// <summary>
        /// Конфигурация родительского ЦС "компьютер\имя", из значений ParentCAMachine и
        /// ParentCAName, которые записывает NewAuthorityTransaction; пустая строка, если их нет.
        /// </summary>
        public string ParentCA
        {
            get
            {
                // The as casts turn a missing entry, or one of another type, into null, which the
                // check below treats as empty.
                var machine = this.Navigator.GetPropertyValueOrDefault(string.Empty, "ParentCAMachine") as string;
                var name = this.Navigator.GetPropertyValueOrDefault(string.Empty, "ParentCAName") as string;
                // Only when both are empty is the result an empty string. One side alone still
                // gets the separator: machine "host" with no name gives "host\", and name "CA"
                // with no machine gives "\CA". Both set gives "host\CA".
                if (string.IsNullOrEmpty(machine) && string.IsNullOrEmpty(name))
                {
                    return string.Empty;
                }

                return machine + "\\" + name;
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("")]
        public string RenewallExtensions
        {
            get
            {
                return (string) this["RenewallExtensions"];
            }
        }

        /// <summary>
        /// The default text "False" is parsed into a bool, and a stored value of another type makes
        /// the cast throw.
        /// </summary>
        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("False")]
        public bool CertificateTimeRoundingForCompatibilityEnabled
        {
            get
            {
                return (bool) this["CertificateTimeRoundingForCompatibilityEnabled"];
            }
        }
    }
}
