// Stand-in for the machine-wide PKI service state of the outside library CryptoPro.Configuration: an XML file in the folder that appSettings "PkiServiceStateFolder" names.
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CryptoPro.Configuration
{
    /// <summary>
    /// Состояние службы, общее для всей машины: список лицензий ЦС и флаги (кодировка имен в
    /// UTF-8, политика CSP, отключенные проверки). Хранится в файле PkiServiceState.xml в папке,
    /// которую задает параметр appSettings "PkiServiceStateFolder" (по умолчанию
    /// LocalApplicationData\CryptoPro\PkiServiceState). Флаги читаются при каждом вызове Read*,
    /// отсутствующий флаг дает значение по умолчанию (false, политика CSP — без ограничения ГОСТ).
    /// </summary>
    public class PkiServiceState
    {
        public const string FolderSettingName = "PkiServiceStateFolder";

        private const string FileName = "PkiServiceState.xml";

        private static readonly object FileLock = new object();

        private readonly Collection<CALicensePair> licenses;

        public PkiServiceState()
        {
            XDocument document = Load();
            this.licenses = new Collection<CALicensePair>(document.Root.Elements("CALicense")
                .Select(e => new CALicensePair((string)e.Attribute("Serial"), (string)e.Attribute("Licensee")))
                .ToList());
        }

        /// <summary>Установленные серийные номера ЦС и их владельцы.</summary>
        public Collection<CALicensePair> CALicenseList
        {
            get { return this.licenses; }
        }

        /// <summary>Полный путь файла состояния.</summary>
        public static string StateFilePath
        {
            get
            {
                string folder = ConfigurationManager.AppSettings[FolderSettingName];
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CryptoPro"), "PkiServiceState");
                }
                else
                {
                    folder = Environment.ExpandEnvironmentVariables(folder);
                    if (!Path.IsPathRooted(folder))
                    {
                        folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
                    }
                }

                return Path.Combine(folder, FileName);
            }
        }

        /// <summary>Политика CSP; без записи в состоянии ограничения ГОСТ нет.</summary>
        public static CSPPolicy ReadCSPPolicy()
        {
            string value = ReadValue("CSPPolicy");
            CSPPolicy policy;
            if (!string.IsNullOrEmpty(value) && Enum.TryParse(value, true, out policy) && Enum.IsDefined(typeof(CSPPolicy), policy))
            {
                return policy;
            }

            return CSPPolicy.Any;
        }

        public static bool ReadDisableGostCspConformityCheck()
        {
            return ReadFlag("DisableGostCspConformityCheck");
        }

        public static bool ReadDisableQualCertAttrsCheck()
        {
            return ReadFlag("DisableQualCertAttrsCheck");
        }

        public static bool ReadDisableRfc5280CertAttrsCheck()
        {
            return ReadFlag("DisableRfc5280CertAttrsCheck");
        }

        public static bool ReadDistinguishedNameForceUtf8Encoding()
        {
            return ReadFlag("DistinguishedNameForceUtf8Encoding");
        }

        /// <summary>Записывает список лицензий; остальное содержимое файла сохраняется.</summary>
        public void SaveChanges()
        {
            lock (FileLock)
            {
                XDocument document = Load();
                document.Root.Elements("CALicense").Remove();
                foreach (CALicensePair pair in this.licenses)
                {
                    var element = new XElement("CALicense", new XAttribute("Serial", pair.Serial ?? string.Empty));
                    if (pair.Licensee != null)
                    {
                        element.Add(new XAttribute("Licensee", pair.Licensee));
                    }

                    document.Root.Add(element);
                }

                string path = StateFilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temporary = path + ".tmp";
                document.Save(temporary);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                File.Move(temporary, path);
            }
        }

        private static bool ReadFlag(string name)
        {
            string value = ReadValue(name);
            bool flag;
            int number;
            if (bool.TryParse(value, out flag))
            {
                return flag;
            }

            return int.TryParse(value, out number) && number != 0;
        }

        private static string ReadValue(string name)
        {
            XElement element = Load().Root.Element(name);
            return element == null ? null : element.Value.Trim();
        }

        private static XDocument Load()
        {
            lock (FileLock)
            {
                string path = StateFilePath;
                if (File.Exists(path))
                {
                    XDocument document = XDocument.Load(path);
                    if (document.Root != null && document.Root.Name == "PkiServiceState")
                    {
                        return document;
                    }

                    throw new ConfigurationErrorsException("Файл состояния службы поврежден: " + path);
                }

                return new XDocument(new XElement("PkiServiceState"));
            }
        }

        /// <summary>Серийный номер лицензии ЦС и ее владелец.</summary>
        public class CALicensePair
        {
            public CALicensePair(string serial, string licensee)
            {
                this.Serial = serial;
                this.Licensee = licensee;
            }

            public string Licensee { get; private set; }

            public string Serial { get; private set; }
        }
    }
}
