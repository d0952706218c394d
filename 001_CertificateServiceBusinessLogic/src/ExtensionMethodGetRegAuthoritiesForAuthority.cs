/*
 * Fetches the registration authorities that belong to one certificate authority through a compiled
 * Entity Framework query and hands them back as an array. The query is compiled once and then
 * reused on every call.
 */
using System;
using System.Collections.Generic;
using System.Data.Objects;
using System.Linq;
using CertificateService.BusinessEntities;
using CryptoPro.Native;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Методы-расширения для CertificateServiceRepository.
    /// </summary>
    internal static class ExtensionMethodGetRegAuthoritiesForAuthority
    {
        #region Public methods


        #endregion

        #region Private methods

        /// <summary>
        /// Compiled once per application domain and shared by all calls. It returns an unexecuted
        /// IQueryable filtered on the related Authority's id, so no database work happens until it
        /// is enumerated.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, Guid, IQueryable<RegAuthority>> CompiledGetRegAuthoritiesForAuthority =
            CompiledQuery.Compile<CertificateServiceRepository, Guid, IQueryable<RegAuthority>>(
                (repository, authorityId) =>
                    repository.RegAuthorities
                        .Where(ra => ra.Authority.AuthorityId == authorityId)
                );

        #endregion

        #region CertificateServiceRepository implementation

        /// <summary>
        /// Метод, возвращающий центры регистрации, относящиеся к ЦС.
        /// </summary>
        /// <param name="repository">Контекст EF.</param>
        /// <param name="authorityId">Идентификатор ЦС.</param>
        public static IEnumerable<RegAuthority> GetRegAuthoritiesForAuthority(this CertificateServiceRepository repository, Guid authorityId)
        {
            Guard.IsNotNull(repository, "repository");

            // Binds the compiled query to this repository and authorityId. Nothing is read from
            // the database yet.
            var ras = CompiledGetRegAuthoritiesForAuthority.Invoke(
                            repository,
                            authorityId);

            // ToArray runs the query now, while the repository is still open. An authority with no
            // registration authorities yields an empty array, not null.
            return ras.ToArray();
        }

        #endregion
    }
}
