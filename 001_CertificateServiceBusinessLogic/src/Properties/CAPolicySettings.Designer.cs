#pragma warning disable 1591

namespace CertificateService.BusinessLogic.Properties {
    using System;
    using CryptoPro.Configuration;
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
    [global::System.Configuration.SettingsProviderAttribute(typeof(global::CryptoPro.Configuration.NavigatedSettingsProvider))]
    public sealed class CAPolicySettings : global::System.Configuration.ApplicationSettingsBase {
        
        private static CAPolicySettings defaultInstance;
        
        static CAPolicySettings() {
            defaultInstance = ((CAPolicySettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new CAPolicySettings())));
            defaultInstance = null;
        }

        /// <summary>
        /// Конструктор объекта настроек расширений
        /// </summary>
        /// <param name="navigator">Объект навигации по настройкам</param>
        private CAPolicySettings(global::CryptoPro.Configuration.IConfigEntryNavigator navigator)
        {
            // устанавливаем навигатор
            this.SetNavigator(navigator);

            // DG00260796: ExtensionOids
            this.ExtensionOids = ((string[])navigator.GetPropertyValueOrDefault("Extensions", String.Empty))
                ?? new string[0];
        }

        /// <summary>
        /// Конструктор объекта настроек расширений
        /// </summary>
        private CAPolicySettings()
        {
        }

        /// <summary>
        /// Список настроек расширений.
        /// </summary>
        public String[] ExtensionOids { get; private set; }

        /// <summary>
        /// Подготавливает информацию о расширении "Ограничения основного назначения".
        /// </summary>
        /// <returns>Информация о расширении "Ограничения основного назначения".</returns>
        public System.Security.Cryptography.X509Certificates.X509BasicConstraintsExtension BasicConstraintsExtension
        {
            get
            {
                var pathLength = this.BasicConstraintsPathLength;
                var critical = this.BasicConstraintsCritical != 0;

                return new System.Security.Cryptography.X509Certificates.X509BasicConstraintsExtension(
                    true, pathLength > 0, pathLength, critical);
            }
        }


        /// <summary>
        /// Подготавливает информацию о расширении "Использование ключа".
        /// </summary>
        /// <returns>Информация о расширении "Использование ключа".</returns>
        /// <remarks>
        /// Если использование ключа отключено, возвращается null.
        /// </remarks>
        public System.Security.Cryptography.X509Certificates.X509KeyUsageExtension KeyUsageExtension
        {
            get
            {
                var keyUsageList = this.KeyUsageList;
                var critical = this.KeyUsageCritical != 0;

                if (keyUsageList == null || keyUsageList.Count == 0)
                {
                    return null;
                }

                var keyUsage = System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.None;
                var type = typeof(System.Security.Cryptography.X509Certificates.X509KeyUsageFlags);
                foreach (var usage in keyUsageList)
                {
                    keyUsage |= (System.Security.Cryptography.X509Certificates.X509KeyUsageFlags)Enum.Parse(type, usage, true);
                }

                return new System.Security.Cryptography.X509Certificates.X509KeyUsageExtension(keyUsage, critical);
            }
        }

        /// <summary>
        /// Подготавливает информацию о расширении "Улучшенный ключ".
        /// </summary>
        /// <returns>Информация о расширении "Улучшенный ключ".</returns>
        /// <remarks>
        /// Если улучшенный ключ отключен, возвращается null.
        /// </remarks>
        public System.Security.Cryptography.X509Certificates.X509EnhancedKeyUsageExtension EnhancedKeyUsageExtension
        {
            get
            {
                var keyUsageList = this.EnhancedKeyUsageList;
                var critical = this.EnhancedKeyUsageCritical != 0;

                if (keyUsageList == null || keyUsageList.Count == 0)
                {
                    return null;
                }

                System.Security.Cryptography.OidCollection dstUsageList = new System.Security.Cryptography.OidCollection();
                foreach (var usage in keyUsageList)
                {
                    dstUsageList.Add(new System.Security.Cryptography.Oid(usage));
                }

                return new System.Security.Cryptography.X509Certificates.X509EnhancedKeyUsageExtension(dstUsageList, critical);
            }
        }

        /// <summary>
        /// Возвращает навигатор политики ЦС
        /// </summary>
        /// <param name="navigator">Объект навигации по настройкам</param>
        /// <returns>Объект параметров политики ЦС</returns>
        public static CAPolicySettings GetSettings(global::CryptoPro.Configuration.IConfigEntryNavigator navigator)
        {
            var settings = new CAPolicySettings(navigator);
            return System.Configuration.SettingsBase.Synchronized(settings) as CAPolicySettings;
        }

        /// <summary>
        /// Возвращает объект с настройками расширения
        /// </summary>
        /// <param name="oid">OID расширения</param>
        /// <returns>Объект с настройками расширения</returns>
        public ExtensionSettings GetExtensionSettings(string oid)
        {
            var navigator = (global::CryptoPro.Configuration.IConfigEntryNavigator)this.Context["Navigator"];
            var path = "Extensions" + "\\" + oid;
            if (navigator.GetPropertyValueOrDefault(path, String.Empty) == null)
            {
                // задаем нулевой навигатор, т.к. настройка удалена
                var nullNavigater = new NullSettingsNavigator();
                return ExtensionSettings.GetSettings(nullNavigater);
            }

            navigator = navigator.CreateNavigator(path);

            return ExtensionSettings.GetSettings(navigator);
        }

        /// <summary>
        /// Критичное ли расширение
        /// </summary>
        /// <param name="extensionOid">OID расширения</param>
        /// <returns>Критичное ли расширение</returns>
        public bool IsExtensionCritical(string extensionOid)
        {
            var settings = GetExtensionSettings(extensionOid);

            return settings.Critical != 0;
        }

        /// <summary>
        /// Разрешено ли входящее расширение
        /// </summary>
        /// <param name="extensionOid">OID расширения</param>
        /// <returns>Разрешено ли входящее расширение</returns>
        public bool IsExtensionEnabled(string extensionOid)
        {
            var settings = GetExtensionSettings(extensionOid);

            return settings.Enabled != 0;
        }

        /// <summary>
        /// Возвращает список необработанных расширений
        /// </summary>
        /// <returns>Коллекция расширений</returns>
        public System.Security.Cryptography.X509Certificates.X509ExtensionCollection GetRawExtensions()
        {
            var result = new System.Security.Cryptography.X509Certificates.X509ExtensionCollection();

            var extOids = this.ExtensionOids;
            if (extOids == null)
            {
                return null;
            }

            foreach (var extOid in extOids)
            {
                var settings = GetExtensionSettings(extOid);

                if (settings.Enabled != 0 && !String.IsNullOrEmpty(settings.Base64))
                {
                    var rawData = Convert.FromBase64String(settings.Base64);
                    var ext = new System.Security.Cryptography.X509Certificates.X509Extension(
                        new System.Security.Cryptography.Oid(extOid), rawData, settings.Critical != 0);

                    result.Add(ext);
                }
            }

            return result;
        }
        
        public static CAPolicySettings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3" +
            ".org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        public global::System.Collections.Specialized.StringCollection CRLDistributionPointUrls {
            get {

                return ((global::System.Collections.Specialized.StringCollection)(this["CRLDistributionPointUrls"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3" +
            ".org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        public global::System.Collections.Specialized.StringCollection AuthorityInfomationAccessUrls {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["AuthorityInfomationAccessUrls"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int BasicConstraintsPathLength {
            get {
                return ((int)(this["BasicConstraintsPathLength"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int BasicConstraintsCritical {
            get {
                return ((int)(this["BasicConstraintsCritical"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3" +
            ".org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n  <" +
            "string>DigitalSignature</string>\r\n  <string>KeyCertSign</string>\r\n  <string>Crl" +
            "Sign</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection KeyUsageList {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["KeyUsageList"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int KeyUsageCritical {
            get {
                return ((int)(this["KeyUsageCritical"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3" +
            ".org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        public global::System.Collections.Specialized.StringCollection EnhancedKeyUsageList {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["EnhancedKeyUsageList"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int EnhancedKeyUsageCritical {
            get {
                return ((int)(this["EnhancedKeyUsageCritical"]));
            }
        }
    }
}

#pragma warning restore 1591
