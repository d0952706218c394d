/*
 * Reads the version numbers of the signing certificates held by all administrators of one
 * authority, using two queries compiled once into static delegates. GetMaxCertVertionId returns
 * the highest version, or null when the authority has no certificates. GetCertVertionIds returns
 * all the versions in ascending order, widened to Int32. Both methods check that the repository is
 * not null before running a query.
 */
using System;
using System.Collections.Generic;
using System.Data.Objects;
using System.Linq;
using System.Linq.Expressions;

using CertificateService.BusinessEntities;

using CryptoPro.Native;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Метод-расширение для получения максимально версии корневого сертификата.
    /// Подготовленный запрос для компиляции.
    /// </summary>
    public static class ExtentionMethodGetCertVertionId
    {
        #region Данные

        /// <summary>
        /// Максимальный номер версии сертификата
        /// </summary>
        private static readonly Func<CertificateServiceRepository, Guid, IQueryable<Int16>>
            CompiledGetMaxCertVertionId =
                CompiledQuery.Compile<CertificateServiceRepository, Guid, IQueryable<Int16>>(
                    (repository, aid) =>
                        repository.SigningCerts
                            .Where(n => n.AuthPerson.Authority.AuthorityId == aid)
                            .OrderByDescending(n => n.CertVersionId)
                            .Select(n => n.CertVersionId)
                            .Take(1) //Последний по идентификатору
                );

        /// <summary>
        /// Номера версии сертификатов.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, Guid, IQueryable<Int32>>
            CompiledGetCertVertionIds =
                CompiledQuery.Compile<CertificateServiceRepository, Guid, IQueryable<Int32>>(
                    (repository, aid) =>
                        repository.SigningCerts
                            .Where(n => n.AuthPerson.Authority.AuthorityId == aid)
                            .OrderBy(n => n.CertVersionId)
                            .Select(n => 0 + n.CertVersionId)
                );
        #endregion

        #region Методы

        /// <summary>
        /// Получить максимальный номер версии корневого сертификата.
        /// </summary>
        public static Int16? GetMaxCertVertionId(this CertificateServiceRepository repository, Guid authorityId)
        {
            // A null repository is rejected here, before the compiled query would use it.
            Guard.IsNotNull(repository, "repository");
            // The query sorts versions in descending order and takes one, so it yields at most one
            // element.
            var verids = ExtentionMethodGetCertVertionId
                .CompiledGetMaxCertVertionId(repository, authorityId);
            // Count and First each enumerate the query. For example, versions 1, 3 and 2 give 3,
            // and no certificates give an empty Int16?.
            return verids.Count() == 0 ? new Int16?() : verids.First();
        }

        /// <summary>
        /// Получить все идентификаторы версий сертификатов.
        /// </summary>
        public static IEnumerable<Int32> GetCertVertionIds(this CertificateServiceRepository repository, Guid authorityId)
        {
            Guard.IsNotNull(repository, "repository");
            // The query is returned without being run, so it executes each time the caller
            // enumerates it, and the repository must still be open then. Each version is widened
            // to Int32 by "0 +", because adding an int to an Int16 gives an int.
            return ExtentionMethodGetCertVertionId
                .CompiledGetCertVertionIds(repository, authorityId);
        }
        #endregion
    }
}
