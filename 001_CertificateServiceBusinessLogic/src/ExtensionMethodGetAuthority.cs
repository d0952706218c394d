/*
 * Looks up an authority by name through a query that is compiled once and cached in a static
 * field. The query compares each stored name hash with the hash of the given name, and a missing
 * match raises ArgumentOutOfRangeException.
 */
using System;
using System.Data.Objects;
using System.Linq;
using CertificateService.BusinessEntities;
using CryptoPro.Native;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    ///     Расширяющий класс, предоставляющий возможность поиска объекта Authority по его имени в репозитории.
    /// </summary>
    public static class ExtensionMethodGetAuthority
    {
        /// <summary>
        /// The compiled query is shared by every call. FirstOrDefault yields null when no name hash
        /// matches.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, Byte[], Authority> CompiledGetAuthority = CompiledQuery.Compile(
            (CertificateServiceRepository repository, Byte[] nameHash) => repository.AuthorityNames.Where(n => n.NameHash == nameHash).Select(x => x.Authority).FirstOrDefault());

        public static Authority GetAuthority(this CertificateServiceRepository repository, String authority)
        {
            Guard.IsNotNull(repository, "repository");
            Guard.IsNotNullOrEmpty(authority, "authority");

            Authority result = CompiledGetAuthority(repository, AuthorityName.HashName(authority));
            if (result == null)
            {
                // An unknown name is reported against the "authority" argument and carries the
                // value given.
                throw CreateAuthorityNotFoundException(authority);
            }
            return result;
        }

        private static ArgumentOutOfRangeException CreateAuthorityNotFoundException(String authority)
        {
            const String errorMessage = "Недопустимое имя центра сертификации";
            return new ArgumentOutOfRangeException("authority", authority, errorMessage);
        }
    }
}
