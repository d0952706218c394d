/*
 * Loads every AuthPerson whose authority has the given id, using one of two precompiled Entity
 * Framework queries chosen by whether each person's Name should be loaded too. ToArray runs the
 * query inside the call, so the caller gets an array rather than a deferred query.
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
    internal static class ExtensionMethodGetAuthPersonsForAuthority
    {
        /// <summary>
        /// Compiled once and reused on every call; the repository is passed in each time.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, Guid, IQueryable<AuthPerson>> CompiledGetAuthPersonsForAuthority =
            CompiledQuery.Compile((CertificateServiceRepository repository, Guid authorityId) =>
                repository.AuthPersons.Where(n => n.Authority.AuthorityId == authorityId));

        /// <summary>
        /// Same filter, with Include("Name") so that each person's Name is loaded by the same
        /// query.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, Guid, IQueryable<AuthPerson>> CompiledGetAuthPersonsWithLoadedNameForAuthority =
            CompiledQuery.Compile((CertificateServiceRepository repository, Guid authorityId) =>
                repository.AuthPersons.Include("Name").Where(n => n.Authority.AuthorityId == authorityId));

        public static IEnumerable<AuthPerson> GetAuthPersonsForAuthority(this CertificateServiceRepository repository, Guid authorityId)
        {
            // Leaves the related Name unloaded.
            return GetAuthPersonsForAuthority(repository, authorityId, false);
        }

        public static IEnumerable<AuthPerson> GetAuthPersonsForAuthority(this CertificateServiceRepository repository, Guid authorityId, bool loadName)
        {
            Guard.IsNotNull(repository, "repository");

            Func<CertificateServiceRepository, Guid, IQueryable<AuthPerson>> compiled =
                loadName ? CompiledGetAuthPersonsWithLoadedNameForAuthority : CompiledGetAuthPersonsForAuthority;

            IQueryable<AuthPerson> queryable = compiled(repository, authorityId);
            // An authority with no persons gives an empty array.
            return queryable.ToArray();
        }
    }
}
