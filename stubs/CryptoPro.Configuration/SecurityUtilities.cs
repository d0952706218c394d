// Stand-in for the outside library CryptoPro.Configuration (not available here): only the members the sources call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using CryptoPro.Native;

namespace CryptoPro.Configuration
{
    public static class SecurityUtilities
    {
        /// <summary>
        /// Каноническая форма имени учетной записи этого компьютера ("КОМПЬЮТЕР\имя"): через
        /// SID (NTAccount -> SecurityIdentifier -> NTAccount). Где Mono не сопоставляет учетные
        /// записи (Unix), имя ищется среди локальных пользователей и групп (/etc/passwd,
        /// /etc/group) и текущего пользователя. Принимаются "имя", ".\имя", "КОМПЬЮТЕР\имя",
        /// "имя@КОМПЬЮТЕР". Неизвестная учетная запись — IdentityNotMappedException.
        /// </summary>
        public static string ConvertAccountNameToCanonicForm(string accountName)
        {
            Guard.IsNotNullOrEmpty(accountName, "accountName");
            bool unix = Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX;
            try
            {
                var sid = (SecurityIdentifier)new NTAccount(accountName.Trim()).Translate(typeof(SecurityIdentifier));
                return ((NTAccount)sid.Translate(typeof(NTAccount))).Value;
            }
            catch (IdentityNotMappedException) when (unix)
            {
                // Mono не сопоставляет имена с SID: ищем среди учетных записей этой машины ниже.
            }

            string machine = Environment.MachineName;
            Func<string, bool> isThisMachine = domain =>
                domain == "." ||
                string.Equals(domain, machine, StringComparison.OrdinalIgnoreCase) ||
                domain.StartsWith(machine + ".", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(domain, "localhost", StringComparison.OrdinalIgnoreCase);

            string name = accountName.Trim();
            string domainPart = null;
            int slash = name.IndexOf('\\');
            int at = name.LastIndexOf('@');
            if (slash >= 0)
            {
                domainPart = name.Substring(0, slash);
                name = name.Substring(slash + 1);
            }
            else if (at > 0)
            {
                domainPart = name.Substring(at + 1);
                name = name.Substring(0, at);
            }

            var accounts = new List<string> { Environment.UserName };
            foreach (string file in new[] { "/etc/passwd", "/etc/group" })
            {
                try
                {
                    if (File.Exists(file))
                    {
                        accounts.AddRange(File.ReadAllLines(file)
                            .Where(line => line.Length > 0 && line[0] != '#' && line.IndexOf(':') > 0)
                            .Select(line => line.Substring(0, line.IndexOf(':'))));
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            string found = null;
            if (name.Length > 0 && (domainPart == null || isThisMachine(domainPart)))
            {
                found = accounts.FirstOrDefault(a => string.Equals(a, name, StringComparison.Ordinal));
                if (found == null)
                {
                    var similar = accounts.Where(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase)).Distinct().ToArray();
                    found = similar.Length == 1 ? similar[0] : null;
                }
            }

            if (found == null)
            {
                throw new IdentityNotMappedException(string.Format("Не удалось сопоставить учетную запись \"{0}\"", accountName));
            }

            return machine + "\\" + found;
        }
    }
}
