/*
 * Finds a registration authority belonging to a given authority by comparing the first line of its
 * common name with the requested name. The query filters candidates by authority id, and the name
 * comparison happens in memory one row at a time. authorityName only feeds the error message.
 */
using System;
using System.Linq;
using System.Text;
using CertificateService.BusinessEntities;
using CryptoPro.CertEncode;
using CryptoPro.Native;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    ///     Расширяющий класс, предоставляющий возможность поиска объекта RegAuthority по его имени в репозитории.
    /// </summary>
    internal static class ExtensionMethodGetRegAuthorityByName
    {
        private const Char Separator = '\n';

        public static RegAuthority GetRegAuthority(this CertificateServiceRepository repository, Guid authorityId, String authorityName, String name)
        {
            Guard.IsNotNull(repository, "repository");
            Guard.IsNotNullOrEmpty(name, "name");

            // Including Name avoids a separate load for each row when CommonName is read below.
            IQueryable<RegAuthority> query = repository.RegAuthorities.Include("Name").Include("Authority").Where(ra => ra.Authority.AuthorityId == authorityId);
            foreach (RegAuthority regAuthority in query)
            {
                // Only the first non-empty line of CommonName counts. For "RA One", a line break
                // (Environment.NewLine), then "Other", the compared value is "RA One". The
                // comparison ignores case.
                var commonName = regAuthority.Name.CommonName.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Take(1).FirstOrDefault();
                if (!String.IsNullOrEmpty(commonName) && commonName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return regAuthority;
                }
            }
            throw CreateRegAuthorityNotFoundException(authorityName, name);
        }

        private static ArgumentOutOfRangeException CreateRegAuthorityNotFoundException(String authorityName, String name)
        {
            var messageBuilder = new StringBuilder();
            const String errorMessage = "Имя центра регистрации службы сертификатов \"{0}\" задано неверно";
            messageBuilder.AppendFormat(errorMessage, authorityName);
            throw new ArgumentOutOfRangeException("name", name, messageBuilder.ToString());
        }
    }
}
