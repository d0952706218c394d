using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using Microsoft.Win32;
using System.Diagnostics;
using System.Configuration;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.CertEncode;
using CryptoPro.Configuration;

namespace CertificateService.BusinessLogic.Properties
{
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0"), SettingsProvider(typeof(NavigatedSettingsProvider))]
    public sealed class ExtRuleConditionSettings : ApplicationSettingsBase
    {
        private static Dictionary<ExtRuleSubject, string> fieldOids;
        private static ExtRuleConditionSettings defaultInstance;

        static ExtRuleConditionSettings()
        {
            fieldOids = InitFieldOids();
            defaultInstance = (ExtRuleConditionSettings) Synchronized(new ExtRuleConditionSettings());
            defaultInstance = null;
        }

        private ExtRuleConditionSettings(IConfigEntryNavigator navigator)
        {
            this.SetNavigator(navigator);
        }

        private ExtRuleConditionSettings()
        {
        }

        public static ExtRuleConditionSettings GetSettings(IConfigEntryNavigator navigator)
        {
            ExtRuleConditionSettings settings = new ExtRuleConditionSettings(navigator);
            return (ExtRuleConditionSettings) Synchronized(settings);
        }

        public bool HaveToAnalyse(ExtRuleSubject subject)
        {
            ExtRuleSubject subjects = ReadSubject(this.Subject);
            return ((subjects & subject) == subject);
        }

        public bool AnalyseEku(OidCollection keyUsages)
        {
            if (!HaveToAnalyse(ExtRuleSubject.Eku))
            {
                return true;
            }

            ExtRuleOperation operation = (ExtRuleOperation) Enum.Parse(typeof(ExtRuleOperation), this.Operation, true);
            if ((keyUsages == null) || (keyUsages.Count == 0))
            {
                return (string.IsNullOrEmpty(this.Condition) && (operation == ExtRuleOperation.Equal));
            }

            if (operation <= ExtRuleOperation.NotContain)
            {
                bool found = false;
                string[] conditionStrings = this.Condition.Split(new char[] { ',' });
                foreach (string condition in conditionStrings)
                {
                    found = false;
                    OidEnumerator enumerator = keyUsages.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        Oid oid = enumerator.Current;
                        if (condition.Trim().Equals(oid.Value))
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        break;
                    }
                }

                switch (operation)
                {
                    case ExtRuleOperation.Equal:
                        return (found && (conditionStrings.Length == keyUsages.Count));

                    case ExtRuleOperation.NotEqual:
                        return ((!found) || (conditionStrings.Length != keyUsages.Count));

                    case ExtRuleOperation.Contain:
                        return found;

                    case ExtRuleOperation.NotContain:
                        return !found;
                }
                return false;
            }

            bool anyFound = false;
            OidEnumerator usageEnumerator = keyUsages.GetEnumerator();
            while (usageEnumerator.MoveNext())
            {
                Oid oid = usageEnumerator.Current;
                if (Condition.Contains(oid.Value))
                {
                    anyFound = true;
                    break;
                }
            }

            return (operation == ExtRuleOperation.Contains) ? anyFound : !anyFound;
        }

        public bool AnalyseExtensions(StringCollection extensions)
        {
            if (!HaveToAnalyse(ExtRuleSubject.Ext))
            {
                return true;
            }

            ExtRuleOperation operation = (ExtRuleOperation)Enum.Parse(typeof(ExtRuleOperation), this.Operation, true);
            if ((extensions == null) || (extensions.Count == 0))
            {
                return (string.IsNullOrEmpty(this.Condition) && (operation == ExtRuleOperation.Equal));
            }

            if (operation <= ExtRuleOperation.NotContain)
            {
                bool found = false;
                string[] conditionStrings = this.Condition.Split(new char[] { ',' });
                foreach (string extension in extensions)
                {
                    found = false;
                    foreach (string condition in conditionStrings)
                    {
                        if (condition.Trim().Equals(extension))
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        break;
                    }
                }

                switch (operation)
                {
                    case ExtRuleOperation.Equal:
                        return (found && (conditionStrings.Length == extensions.Count));

                    case ExtRuleOperation.NotEqual:
                        return ((!found) || (conditionStrings.Length != extensions.Count));

                    case ExtRuleOperation.Contain:
                        return found;

                    case ExtRuleOperation.NotContain:
                        return !found;
                }

                return false;
            }

            bool anyFound = false;
            foreach (string extension in extensions)
            {
                if (Condition.Contains(extension))
                {
                    anyFound = true;
                    break;
                }
            }

            return (operation == ExtRuleOperation.Contains) ? anyFound : !anyFound;
        }
        
        public bool AnalyseRequester(X500DistinguishedName distinguishedName)
        {
            if (!HaveToAnalyse(ExtRuleSubject.RDN))
            {
                return true;
            }

            ExtRuleOperation operation = (ExtRuleOperation)Enum.Parse(typeof(ExtRuleOperation), this.Operation, true);
            if ((distinguishedName == null) || string.IsNullOrEmpty(this.Condition))
            {
                return (operation == ExtRuleOperation.Equal);
            }

            var dn = new DistinguishedName(new DistinguishedNameDecoder(distinguishedName), DistinguishedNameEncodingSettings.ForceUtf8Unicode);
            if (dn.Count() == 0)
            {
                switch (operation)
                {
                    case ExtRuleOperation.NotEqual:
                    case ExtRuleOperation.NotContain:
                    case ExtRuleOperation.NotContains:
                        return true;
                    default:
                        return false;
                }
            }

            var requesterSubjects = ReadSubject(this.Subject);
            var fieldSubjectNames = requesterSubjects & (
                                    ExtRuleSubject.SN | ExtRuleSubject.GN | ExtRuleSubject.IN | ExtRuleSubject.T
                                    | ExtRuleSubject.UN | ExtRuleSubject.SA | ExtRuleSubject.UA | ExtRuleSubject.DSN
                                    | ExtRuleSubject.DC | ExtRuleSubject.CN | ExtRuleSubject.OU | ExtRuleSubject.O
                                    | ExtRuleSubject.L | ExtRuleSubject.S | ExtRuleSubject.C | ExtRuleSubject.E);

            var fieldSubjectOids = new StringCollection();
            foreach (ExtRuleSubject subject in Enum.GetValues(typeof(ExtRuleSubject)))
            {
                if ((fieldSubjectNames & subject) == subject)
                {
                    fieldSubjectOids.Add(fieldOids[subject]);
                }
            }

            foreach (var rdn in dn)
            {
                var nvp = rdn.First();
                if (fieldSubjectOids.Contains(new Oid(nvp.Key).Value))
                {
                    switch (operation)
                    {
                        case ExtRuleOperation.Equal:
                            return (this.Condition == nvp.Value && !string.IsNullOrEmpty(this.Condition));
                        case ExtRuleOperation.NotEqual:
                            return (this.Condition != nvp.Value && !string.IsNullOrEmpty(this.Condition));
                        case ExtRuleOperation.Contain:
                            return (!string.IsNullOrEmpty(this.Condition) && nvp.Value.Contains(this.Condition));
                        case ExtRuleOperation.NotContain:
                            return (string.IsNullOrEmpty(this.Condition) || !nvp.Value.Contains(this.Condition));
                        case ExtRuleOperation.Contains:
                            return (!string.IsNullOrEmpty(this.Condition) && this.Condition.Contains(nvp.Value));
                        case ExtRuleOperation.NotContains:
                            return (string.IsNullOrEmpty(this.Condition) || !this.Condition.Contains(nvp.Value));
                    }
                }
            }

            // No configured field in the name: as for an empty name, only a negative operation holds.
            return operation == ExtRuleOperation.NotEqual
                || operation == ExtRuleOperation.NotContain
                || operation == ExtRuleOperation.NotContains;
        }
        
        private static ExtRuleSubject ReadSubject(StringCollection msz)
		{
			ExtRuleSubject subjects = ((ExtRuleSubject)0);
			Type type = typeof(ExtRuleSubject);
		    foreach (string s in msz)
		    {
		        subjects |= ((ExtRuleSubject) Enum.Parse(type, s, true));
		    }
		    return subjects;
		}

        private static Dictionary<ExtRuleSubject, string> InitFieldOids()
        {
            return new Dictionary<ExtRuleSubject, string>()
                       {
                           { ExtRuleSubject.SN, "2.5.4.4" },
                           { ExtRuleSubject.GN, "2.5.4.42" },
                           { ExtRuleSubject.IN, "2.5.4.43" },
                           { ExtRuleSubject.T, "2.5.4.12" },
                           { ExtRuleSubject.UN, "1.2.840.113549.1.9.2" },
                           { ExtRuleSubject.SA, "2.5.4.9" },
                           { ExtRuleSubject.UA, "1.2.840.113549.1.9.8" },
                           { ExtRuleSubject.DSN, "2.5.4.5" },
                           { ExtRuleSubject.DC, "0.9.2342.19200300.100.1.25" },
                           { ExtRuleSubject.CN, "2.5.4.3" },
                           { ExtRuleSubject.OU, "2.5.4.11" },
                           { ExtRuleSubject.O, "2.5.4.10" },
                           { ExtRuleSubject.L, "2.5.4.7" },
                           { ExtRuleSubject.S, "2.5.4.8" },
                           { ExtRuleSubject.C, "2.5.4.6" },
                           { ExtRuleSubject.E, "1.2.840.113549.1.9.1" }
                       };
        }

        public static ExtRuleConditionSettings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [DebuggerNonUserCode, DefaultSettingValue(""), ApplicationScopedSetting]
        public string Condition
        {
            get
            {
                return (string) this["Condition"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("")]
        public string Operation
        {
            get
            {
                return (string) this["Operation"];
            }
        }

        [DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />"), ApplicationScopedSetting, DebuggerNonUserCode]
        public StringCollection Subject
        {
            get
            {
                return (StringCollection) this["Subject"];
            }
        }
    }
}
