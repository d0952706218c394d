/*
 * Finds a signing certificate that is a pending renewal request for a given person within a given
 * CA. A compiled query built in the static constructor selects that person's certificates in the
 * database. GetPendingRenewReq then loads each certificate's person and authority and applies the
 * renewal flag and the authority check in memory, returning the first match or null.
 */
namespace CertificateService.BusinessLogic
{
    using System;
    using System.Data.Objects;
    using System.Linq;
    using System.Linq.Expressions;
    using CertificateService.BusinessEntities;
    using CryptoPro.Native;

    /// <summary>
    /// Методы расширения для репозитория.
    /// </summary>
    public static class ExtensionMethodGetRenewingReq
    {
        /// <summary>
        /// Compiled query equivalent to repository.SigningCerts.Where(n =&gt;
        /// n.AuthPerson.AuthPersonId == authPersonId).
        /// </summary>
        private static readonly Func<CertificateServiceRepository, Guid, IQueryable<SigningCert>>
            CompiledGetSigningCertsByAuthPersonId;

        public static SigningCert GetPendingRenewReq(this CertificateServiceRepository repository,
            Guid authorityId, Guid authPersonId)
        {
            // Only the repository is guarded; both Guids are used as given.
            Guard.IsNotNull(repository, "repository");
            // The query does not run here; it runs in the database when the foreach starts
            // enumerating.
            IQueryable<SigningCert> certs = CompiledGetSigningCertsByAuthPersonId.Invoke(repository, authPersonId);
            foreach (SigningCert signingCert in certs)
            {
                // Called before AuthPerson.Authority is read below, since the authority comparison
                // depends on it.
                signingCert.EnsureAuthPersonAuthorityLoaded();
                // Both tests run in memory. The first certificate that passes ends the
                // enumeration, so with several matches the one returned depends on the order the
                // database yields them.
                if (signingCert.RenewingRequest && signingCert.AuthPerson.Authority.AuthorityId == authorityId)
                    return signingCert;
            }
            // Null when the person has no certificates, or none of them is a renewal request under
            // authorityId.
            return null;
        }

        #region COmpile quaries

        /// <summary>
        /// Builds the Where tree by reflection and compiles it once. A failed Single lookup makes
        /// the type fail to initialize.
        /// </summary>
        static ExtensionMethodGetRenewingReq()
        {
            var repo = Expression.Parameter(typeof(CertificateServiceRepository), "repository");
            var authPersonIdVar = Expression.Parameter(typeof(Guid), "authPersonId");

            // Picks the Where overload with an Expression<Func<T, bool>> predicate, which excludes
            // the index-taking one, and closes it over SigningCert.
            var where = typeof(Queryable).GetMethods(System.Reflection.BindingFlags.Static
                                                     | System.Reflection.BindingFlags.Public
                                                     | System.Reflection.BindingFlags.DeclaredOnly)
                .Single(m =>
                        m.Name == "Where"
                        && m.IsGenericMethodDefinition
                        && m.IsStatic
                        && m.GetGenericArguments().Length == 1
                        && m.GetParameters().Length == 2
                        && m.ReturnType == typeof (IQueryable<>).MakeGenericType(m.GetGenericArguments()[0])
                        && m.GetParameters().Select(p1 => p1.ParameterType).SequenceEqual(
                            new[]
                            {
                                typeof (IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]),
                                typeof (Expression<>).MakeGenericType(typeof (Func<,>).MakeGenericType(
                                    m.GetGenericArguments()[0],
                                    typeof (bool)))
                            })).MakeGenericMethod(typeof (SigningCert));

            var renewingCertReq = Expression.Parameter(typeof(SigningCert), "n");
            // n.AuthPerson.AuthPersonId, which navigates from the certificate to its person.
            var authPersonIdProperty = Expression.Property(
                                   Expression.Property(renewingCertReq,
                                                       typeof(SigningCert).GetMethod("get_AuthPerson",
                                                                                System.Reflection.BindingFlags.NonPublic |
                                                                                System.Reflection.BindingFlags.Public |
                                                                                System.Reflection.BindingFlags.Instance,
                                                                                null,
                                                                                new Type[] { },
                                                                                null)),
                                   typeof(AuthPerson).GetMethod("get_AuthPersonId",
                                                           System.Reflection.BindingFlags.NonPublic |
                                                           System.Reflection.BindingFlags.Public |
                                                           System.Reflection.BindingFlags.Instance,
                                                           null,
                                                           new Type[] { },
                                                           null));

            // Equality through Guid's op_Equality with liftToNull false, so the predicate yields a
            // plain bool.
            var equalsAuthId = Expression.Equal(authPersonIdProperty, authPersonIdVar,
                false,
                typeof(Guid).GetMethod("op_Equality", new Type[] { typeof(Guid), typeof(Guid) }));
          
            var predicate = Expression.Lambda<Func<SigningCert, bool>>(equalsAuthId, renewingCertReq); // Предикат
            // Quote keeps the predicate as an expression tree so it can be translated into the
            // database query.
            var quote = Expression.Quote(predicate);

            Expression[] expressions =
                {
                    Expression.Property(repo, typeof(CertificateServiceRepository)
                                                                .GetMethod("get_SigningCerts",
                                                                           System.Reflection.BindingFlags.Instance 
                                                                            |System.Reflection.BindingFlags.NonPublic
                                                                            |System.Reflection.BindingFlags.Public,
                                                                           null,
                                                                           new Type[] {},
                                                                           null)),
                    quote
                };

            // A static call to Queryable.Where over repository.SigningCerts.
            var whereCall = Expression.Call(null, where, expressions);

            CompiledGetSigningCertsByAuthPersonId =
                CompiledQuery.Compile(
                    Expression.Lambda<Func<CertificateServiceRepository, Guid, IQueryable<SigningCert>>>(
                        whereCall, repo, authPersonIdVar));

        }
        #endregion
    }
}
