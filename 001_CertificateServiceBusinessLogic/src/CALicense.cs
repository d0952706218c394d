/*
 * Decides whether the CA's licenses cover the users counted across its registration authorities.
 * The licensed total is read once from service state by adding up verified CA licenses. The used
 * count comes from per-RA user counts in the repository, through Entity Framework queries that the
 * static constructor builds as expression trees and compiles. Check compares the whole sum with
 * the total, the three-argument Check swaps one RA's stored count for a proposed count, and
 * CheckWithCurrentRa first finds that RA from the calling thread's identity. The static
 * constructor must succeed before any member can be used.
 */
namespace CertificateService.BusinessLogic
{
    using System;
    using System.Collections.Generic;
    using System.Data.Objects;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Security.Principal;
    using System.Threading;
    using CertificateService.BusinessEntities;
    using CryptoPro.Configuration;
    using CryptoPro.Native;
    using PkiService.Eventing;

    /// <summary>
    /// Класс для работы с лицензированием ЦС
    /// </summary>
    public static class CALicense
    {
        /// <summary>
        /// Compiled query equivalent to repository.RegAuthorities.Select(ra =&gt; ra.CurrentCount
        /// ?? 0).AsEnumerable(). It yields one count per registration authority, with a null count
        /// taken as 0, and the caller sums them.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, IEnumerable<int>>
            CompiledGetRAUserCount;

        /// <summary>
        /// Same as CompiledGetRAUserCount, plus a Where filter that drops the RA whose
        /// RegAuthorityId equals the Guid argument, so that RA's stored count can be replaced by
        /// another figure.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, Guid, IEnumerable<int>>
            CompiledGetRAUserCountExcludeRa;

        /// <summary>
        /// Compiled query equivalent to repository.RegAuthorities.FirstOrDefault(i =&gt;
        /// i.Authority.AuthorityId == ca.AuthorityId &amp;&amp; i.AccountName == identifier). It
        /// returns null when no RA of that CA has the account name.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, Authority, string, RegAuthority>
            CompiledGetRAByPersonName;

        /// <summary>
        /// Licensed user total. Lazy in its default thread-safe mode runs RunOnceTotalFactory at
        /// most once and keeps the result, so license changes made afterwards are not seen by this
        /// class.
        /// </summary>
        private static readonly Lazy<int> RunOnceTotal;
        /// <summary>
        /// Проверка текущей достаточности лицензий.
        /// </summary>
        /// <param name="r">репозиторий</param>
        /// <returns>Хватает ли лицензий.</returns>
        public static bool Check(CertificateServiceRepository r)
        {
            // The first access triggers the license read, and later calls reuse the cached value.
            int total = RunOnceTotal.Value;
            // The query runs on every call. Sum over an empty sequence gives 0, so with no RAs the
            // check passes for any non-negative total. Example: counts 3, null and 5 give 3 + 0 +
            // 5 = 8, and with a total of 10 the result is true.
            int used = CompiledGetRAUserCount.Invoke(r).Sum();
            // Usage exactly equal to the licensed total still passes.
            return used <= total;
        }

        /// <summary>
        /// Проверка достаточности лицензий.
        /// </summary>
        /// <param name="r">репозиторий</param>
        /// <param name="ra">RA</param>
        /// <returns>Хватает ли лицензий.</returns>
        public static bool Check(CertificateServiceRepository r, RegAuthority ra, int updatedUserCount)
        {
            // r and ra go through Guard before any query or license read runs; updatedUserCount is
            // used as given.
            Guard.IsNotNull((object)r, "Объект Enitity репозитория");
            Guard.IsNotNull((object) ra, "Центр регистрации");
            
             int total = RunOnceTotal.Value;
             // ra is excluded by its RegAuthorityId only, so its CurrentCount in the database is
             // ignored and updatedUserCount takes its place.
             var used = CompiledGetRAUserCountExcludeRa.Invoke(r, ra.RegAuthorityId);
             int usedCa = used.Sum();
             // Example: with a total of 10 and the other RAs summing to 7, updatedUserCount 3
             // gives 10 <= 10, true, while 4 gives 11, false.
             return (usedCa + updatedUserCount) <= total;
        }

        /// <summary>
        /// Проверить можно ли добавить N новых пользюков для текущей учетной записи при условии
        /// что будут обновлены все пользователи этой учетки.
        /// </summary>
        /// <param name="r">репозиторий</param>
        /// <param name="updatedUserCount">число обновляемых пользователей.</param>
        /// <param name="ca">ЦС</param>
        /// <returns>true- вопрос лицензированию решен положительно.</returns>
        public static bool CheckWithCurrentRa(CertificateServiceRepository r, Authority ca, int updatedUserCount)
        {
            // Throws InvalidOperationException when no RA of ca matches the caller's account, and
            // this method does not catch it.
            RegAuthority ra = GetRaByCurrentIdentity(r, ca);

            // The matched RA's stored count is replaced by updatedUserCount. The question becomes
            // whether the CA stays within its license once this RA's users number
            // updatedUserCount.
            return Check(r, ra, updatedUserCount);
        }

        /// <summary>
        /// Выводит какой электронный центр регистрации соответсвует текущей учетной записи
        /// </summary>
        /// <param name="r">репозиторий</param>
        /// <param name="ca">ЦС</param>
        /// <returns>Электронный центр регистрации</returns>
        /// <exception cref="InvalidOperationException">Для текущей учетной записи не зарегистрирован ни один центр регистрации.</exception>
        public static RegAuthority GetRaByCurrentIdentity(CertificateServiceRepository r, Authority ca)
        {
            // The outer try only logs a failure before rethrowing it, and that includes the "no
            // RA" error thrown below.
            try
            {
                // The account comes from the thread's current principal, so the result depends on
                // whose identity the calling thread carries.
                IPrincipal principal = Thread.CurrentPrincipal;
                IIdentity identity = principal.Identity;
                string canonicAccountName;
                try
                {
                    // The name is converted to canonical form before the exact string comparison
                    // in the compiled query.
                    canonicAccountName = SecurityUtilities.ConvertAccountNameToCanonicForm(identity.Name);
                }
                catch (IdentityNotMappedException)
                {
                    // A name that cannot be mapped to a security account is compared as it is
                    // instead of failing.
                    canonicAccountName = identity.Name;
                }
                // The match needs both the CA's AuthorityId and the account name, so an RA with
                // the same account under another CA is not returned.
                var ra = CompiledGetRAByPersonName.Invoke(r, ca, canonicAccountName);
                if (ra == null)
                {
                    const string ErrMessage =
                        @"Не удалось сопоставить ни один экземпляр центра регистрации с учетной записью ""{0}"". Возможно, подключение между центром регистрации и ЦС было выполнено для сертификата проходящим успешную аутентификацию, но не на ту учетною запись которая указана для центра регистрации в настройкай экземпляра ЦС. Проверте настройки подключения центра регистрации к экземпляру ЦС, а также наличие отображения сертификата для указаной в настройках экземпляра ЦС учетной записи.";
                    // The message carries the name that was actually searched, canonical or raw,
                    // so it can be checked against the RA account set in the CA settings.
                    throw new InvalidOperationException(string.Format(ErrMessage, canonicAccountName));
                }

                return ra;
            }
            catch (Exception ex)
            {
                // The log entry takes the authority value from the logger's current parameters,
                // together with the exception message.
                string authoritLog = Logger.Instance.GetLogParam(LogParam.Authority);
                Logger.Instance.PulseUnableIndentifyRegAuthority(authoritLog, ex.Message);
                // A plain throw keeps the original exception type and stack trace for callers.
                throw;
            }
        }

        /// <summary>
        /// Builds the licensed total from the CA license list in service state. Only licenses that
        /// parse and verify for ProductVersion.E3 and ProductType.CA count, and the others are
        /// skipped without error.
        /// </summary>
        private static int RunOnceTotalFactory()
        {
            int total = 0;
            var state = new PkiServiceState();
            // Example: verified quantities 5 and 20 give 25, while 5 followed by a quantity-0
            // license gives int.MaxValue whatever comes after. With no valid license the total
            // stays 0, and Check then passes only when the usage sum is 0 or less.
            foreach (PkiServiceState.CALicensePair pair in state.CALicenseList)
            {
                var lc = new License();
                if (lc.TryParseAndVerifyLicense(pair.Serial, pair.Licensee, ProductVersion.E3, ProductType.CA))
                {
                    // A verified license with Quantity 0 is treated as unlimited.
                    if (lc.Quantity == 0)
                    {
                        total = int.MaxValue;
                        // The break keeps later quantities from being added to int.MaxValue.
                        break;
                    }
                    total += lc.Quantity;
                }
            }
            return total;
        }

        #region Compile queries

        /// <summary>
        /// Resolves the generic LINQ methods and entity property getters by reflection, assembles
        /// the three query trees and compiles each with CompiledQuery.Compile. If any Single lookup
        /// finds no match or more than one, the type fails to initialize and no member of the class
        /// can be used.
        /// </summary>
        static CALicense()
        {
            // Parameter for the repository argument of the first compiled lambda; each later query
            // gets its own parameter object.
            var repository = Expression.Parameter(typeof(CertificateServiceRepository), "repository");

            // Resolves Enumerable.AsEnumerable<int>, the single generic overload that takes and
            // returns IEnumerable<T>. Wrapping the query in it gives the compiled delegate an
            // IEnumerable<int> result, which callers sum in memory.
            var sumRaUserCount = typeof(Enumerable).GetMethods(System.Reflection.BindingFlags.Public
                                                                     | System.Reflection.BindingFlags.Static
                                                                     | System.Reflection.BindingFlags.DeclaredOnly)
                .Single(m =>
                        m.Name == "AsEnumerable"
                        && m.IsGenericMethodDefinition
                        && m.IsStatic
                        && m.GetGenericArguments().Length == 1
                        && m.GetParameters().Length == 1
                        && m.ReturnType == typeof(IEnumerable<>).MakeGenericType(m.GetGenericArguments()[0])
                        && m.GetParameters().Select(p1 => p1.ParameterType).SequenceEqual(
                            new[]
                            {
                                typeof (IEnumerable<>).MakeGenericType(m.GetGenericArguments()[0])
                            })).MakeGenericMethod(typeof(int));

            // Arguments for Queryable.Select: the source query and the quoted selector.
            Expression[] expressions = new Expression[2];

            // Picks the Select overload whose selector is Expression<Func<T, TResult>>, which
            // excludes the overload whose lambda also takes an int index, and closes it over
            // RegAuthority and int.
            var selectRaUserCount = typeof(Queryable).GetMethods(System.Reflection.BindingFlags.Static
                                                                     | System.Reflection.BindingFlags.Public
                                                                     | System.Reflection.BindingFlags.DeclaredOnly)
                .Single(m =>
                        m.Name == "Select"
                        && m.IsGenericMethodDefinition
                        && m.IsStatic
                        && m.GetGenericArguments().Length == 2
                        && m.GetParameters().Length == 2
                        && m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[1])
                        && m.GetParameters().Select(p1 => p1.ParameterType).SequenceEqual(
                            new[]
                            {
                                typeof (IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]),
                                typeof(Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], m.GetGenericArguments()[1]))
                            })).MakeGenericMethod(typeof(RegAuthority), typeof(int));

            // The getter lookup includes non-public members. Expression.Property accepts the
            // accessor method and builds a property access on the repository parameter.
            expressions[0] = Expression.Property(repository, typeof(CertificateServiceRepository)
                                                                .GetMethod("get_RegAuthorities",
                                                                           System.Reflection.BindingFlags.Instance
                                                                           | System.Reflection.BindingFlags.Public
                                                                            | System.Reflection.BindingFlags.NonPublic,
                                                                           null,
                                                                           new Type[] { },
                                                                           null));
            var raFromRepo = Expression.Parameter(typeof(RegAuthority), "ra");
            var userCountPropertryExpress = Expression.Property(raFromRepo, typeof(RegAuthority)
                                                                .GetMethod("get_CurrentCount",
                                                                           System.Reflection.BindingFlags.NonPublic |
                                                                           System.Reflection.BindingFlags.Public |
                                                                           System.Reflection.BindingFlags.Instance,
                                                                           null,
                                                                           new Type[] { },
                                                                           null));
            // Selector ra => ra.CurrentCount ?? 0. Coalesce needs CurrentCount to be nullable and
            // makes an RA without a count contribute 0. The same lambda is reused by the second
            // query.
            var coalesce = Expression.Lambda<Func<RegAuthority, int>>(
                                        Expression.Coalesce(userCountPropertryExpress, Expression.Constant(0)),
                                         raFromRepo);

            // Quote keeps the selector as an expression tree. Queryable.Select takes
            // Expression<Func<...>>, and Entity Framework has to translate the selector rather
            // than invoke it.
            expressions[1] = Expression.Quote(coalesce);
            
            // A static method call, so the instance argument is null.
            var raUserCountExpress = Expression.Call(null, selectRaUserCount, expressions);
            // .Sum() можно сделать через linq вне запроса
            CompiledGetRAUserCount =
               CompiledQuery.Compile(
                   Expression.Lambda<Func<CertificateServiceRepository, IEnumerable<int>>>(
                       Expression.Call(null, sumRaUserCount, raUserCountExpress),
                           repository));
            
            

            //Вторая версия запросов
            repository = Expression.Parameter(typeof(CertificateServiceRepository), "repository");
            // Second parameter of the compiled lambda, carrying the RegAuthorityId to exclude.
            var excludeIdVariable = Expression.Parameter(typeof(Guid), "excludeId");
            // The same AsEnumerable<int> lookup, repeated for the second query.
            sumRaUserCount = typeof(Enumerable).GetMethods(System.Reflection.BindingFlags.Public
                                                                     | System.Reflection.BindingFlags.Static
                                                                     | System.Reflection.BindingFlags.DeclaredOnly)
                .Single(m =>
                        m.Name == "AsEnumerable"
                        && m.IsGenericMethodDefinition
                        && m.IsStatic
                        && m.GetGenericArguments().Length == 1
                        && m.GetParameters().Length == 1
                        && m.ReturnType == typeof(IEnumerable<>).MakeGenericType(m.GetGenericArguments()[0])
                        && m.GetParameters().Select(p1 => p1.ParameterType).SequenceEqual(
                            new[]
                            {
                                typeof (IEnumerable<>).MakeGenericType(m.GetGenericArguments()[0])
                            })).MakeGenericMethod(typeof(int));

            // A fresh argument array, so the second Select does not share the array captured by
            // the first query's tree.
            expressions = new Expression[2];

            selectRaUserCount = typeof(Queryable).GetMethods(System.Reflection.BindingFlags.Static
                                                                     | System.Reflection.BindingFlags.Public
                                                                     | System.Reflection.BindingFlags.DeclaredOnly)
                .Single(m =>
                        m.Name == "Select"
                        && m.IsGenericMethodDefinition
                        && m.IsStatic
                        && m.GetGenericArguments().Length == 2
                        && m.GetParameters().Length == 2
                        && m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[1])
                        && m.GetParameters().Select(p1 => p1.ParameterType).SequenceEqual(
                            new[]
                            {
                                typeof (IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]),
                                typeof(Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], m.GetGenericArguments()[1]))
                            })).MakeGenericMethod(typeof(RegAuthority), typeof(int));

            // Resolves Where with an Expression<Func<T, bool>> predicate, which excludes the
            // index-taking overload, and closes it over RegAuthority.
            var whereMethod = typeof(Queryable).GetMethods(System.Reflection.BindingFlags.Static
                                                                    | System.Reflection.BindingFlags.Public
                                                                    | System.Reflection.BindingFlags.DeclaredOnly)
               .Single(m =>
                       m.Name == "Where"
                       && m.IsGenericMethodDefinition
                       && m.IsStatic
                       && m.GetGenericArguments().Length == 1
                       && m.GetParameters().Length == 2
                       && m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0])
                       && m.GetParameters().Select(p1 => p1.ParameterType).SequenceEqual(
                           new[]
                            {
                                typeof (IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]),
                                typeof(Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], typeof(bool)))
                            })).MakeGenericMethod(typeof(RegAuthority));
            var repoRegAuth = Expression.Property(repository, typeof(CertificateServiceRepository)
                               .GetMethod("get_RegAuthorities",
                                          System.Reflection.BindingFlags.Instance
                                          | System.Reflection.BindingFlags.Public
                                           | System.Reflection.BindingFlags.NonPublic,
                                          null,
                                          new Type[] { },
                                          null));
            // Arguments for Where: the RegAuthorities source and the quoted predicate.
            var expressArray = new Expression[2];
            expressArray[0] = repoRegAuth;
            var raEqualsIdVariable = Expression.Parameter(typeof(RegAuthority), "ra");
            var raId = Expression.Property(raEqualsIdVariable, typeof(RegAuthority)
                                                    .GetMethod("get_RegAuthorityId",
                                                                System.Reflection.BindingFlags.NonPublic |
                                                                System.Reflection.BindingFlags.Public |
                                                                System.Reflection.BindingFlags.Instance,
                                                                null,
                                                                new Type[] { },
                                                                null));
            // Compares through Guid's op_Inequality with liftToNull false, giving the bool
            // predicate ra => ra.RegAuthorityId != excludeId.
            var raIdNotEqualsIdVar = Expression.NotEqual(raId, excludeIdVariable,
                                        false, typeof(Guid)
                                                    .GetMethod("op_Inequality", new[]{typeof(Guid), typeof(Guid)}));
            var quote = Expression.Quote(Expression.Lambda<Func<RegAuthority, bool>>(raIdNotEqualsIdVar, raEqualsIdVariable));
            expressArray[1] = quote;

            // The Where call becomes the source of Select, so filtering happens before projection.
            expressions[0] = Expression.Call(null, whereMethod, expressArray);

            // Reuses the CurrentCount ?? 0 selector from the first query. Its lambda has its own
            // parameter, so it can sit inside a different tree.
            expressions[1] = Expression.Quote(coalesce);
            
            raUserCountExpress = Expression.Call(null, selectRaUserCount, expressions);
            
            // Compiled as (repository, excludeId) =>
            // repository.RegAuthorities.Where(...).Select(...).AsEnumerable().
            CompiledGetRAUserCountExcludeRa =
               CompiledQuery.Compile(
                   Expression.Lambda<Func<CertificateServiceRepository, Guid, IEnumerable<int>>>(
                       Expression.Call(null, sumRaUserCount, raUserCountExpress),
                           repository, excludeIdVariable));

            // The third query gets new parameters for the repository, the CA and the account
            // identifier.
            repository = Expression.Parameter(typeof(CertificateServiceRepository), "repository");
            var authVariable = Expression.Parameter(typeof(Authority), "ca");
            var identifierVariable = Expression.Parameter(typeof(string), "identifier");

            // Resolves FirstOrDefault with a predicate argument, closed over RegAuthority. Its
            // result is one entity or null.
            var firstOrDefault = typeof(Queryable).GetMethods(System.Reflection.BindingFlags.Static
                                                                     | System.Reflection.BindingFlags.Public
                                                                     | System.Reflection.BindingFlags.DeclaredOnly)
                .Single(m =>
                        m.Name == "FirstOrDefault"
                        && m.IsGenericMethodDefinition
                        && m.IsStatic
                        && m.GetGenericArguments().Length == 1
                        && m.GetParameters().Length == 2
                        && m.ReturnType == m.GetGenericArguments()[0]
                        && m.GetParameters().Select(p1 => p1.ParameterType).SequenceEqual(
                            new[]
                                {
                                    typeof (IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]),
                                    typeof(Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], typeof(bool)))
                                })).MakeGenericMethod(typeof(RegAuthority));

            expressArray = new Expression[2];
            expressArray[0] = Expression.Property(repository, typeof(CertificateServiceRepository)
                                                                .GetMethod("get_RegAuthorities",
                                                                           System.Reflection.BindingFlags.Instance
                                                                           | System.Reflection.BindingFlags.Public
                                                                            | System.Reflection.BindingFlags.NonPublic,
                                                                           null,
                                                                           new Type[] { },
                                                                           null));
            var regAuthVariavble = Expression.Parameter(typeof(RegAuthority), "i");
            // i.Authority.AuthorityId, which navigates from the RA to its CA.
            var authIdPropertryExpess = Expression.Property(
                Expression.Property(regAuthVariavble, typeof(RegAuthority)
                                                                .GetMethod("get_Authority",
                                                                           System.Reflection.BindingFlags.NonPublic |
                                                                           System.Reflection.BindingFlags.Public |
                                                                           System.Reflection.BindingFlags.Instance,
                                                                           null,
                                                                           new Type[] { },
                                                                           null)),
                typeof(Authority).GetMethod("get_AuthorityId",
                                                           System.Reflection.BindingFlags.NonPublic |
                                                           System.Reflection.BindingFlags.Public |
                                                           System.Reflection.BindingFlags.Instance,
                                                           null,
                                                           new Type[] { },
                                                           null));
            // Only AuthorityId is taken from the Authority argument, and it is compared through
            // Guid's op_Equality with liftToNull false.
            var authIdPropertryEqualsCaIdExpress = Expression.Equal(authIdPropertryExpess,
                                                                     Expression.Property(authVariable, typeof(Authority)
                                                                .GetMethod("get_AuthorityId",
                                                                           System.Reflection.BindingFlags.NonPublic |
                                                                           System.Reflection.BindingFlags.Public |
                                                                           System.Reflection.BindingFlags.Instance,
                                                                           null,
                                                                           new Type[] { },
                                                                           null)),
                                                                   false,
                                                                   typeof(Guid).GetMethod("op_Equality",
                                                                                          new[] {typeof(Guid),typeof(Guid)}));
            var accountNamePropertyExpress = Expression.Property(regAuthVariavble
                                                                 , typeof(RegAuthority)
                                                                                .GetMethod("get_AccountName",
                                                                                           System.Reflection.BindingFlags.NonPublic |
                                                                                           System.Reflection.BindingFlags.Public |
                                                                                           System.Reflection.BindingFlags.Instance,
                                                                                           null,
                                                                                           new Type[] { },
                                                                                           null));
            // Exact string equality in the tree, so the name built in GetRaByCurrentIdentity must
            // equal the stored AccountName.
            var accountNameEquals = Expression.Equal(accountNamePropertyExpress, identifierVariable);
            // AndAlso requires both the CA and the account name to match.
            var radeAccountEqualsExpress = Expression.AndAlso(authIdPropertryEqualsCaIdExpress, accountNameEquals);

            var predicate = Expression.Lambda<Func<RegAuthority, bool>>(radeAccountEqualsExpress, regAuthVariavble);

            expressArray[1] = Expression.Quote(predicate);

            var firstOrDefaultResultV3 = Expression.Call(null, firstOrDefault, expressArray);

            // Compiled as (repository, ca, identifier) =>
            // repository.RegAuthorities.FirstOrDefault(predicate).
            CompiledGetRAByPersonName = CompiledQuery.Compile(
                Expression.Lambda<Func<CertificateServiceRepository, Authority, string, RegAuthority>>(
                    firstOrDefaultResultV3, repository, authVariable, identifierVariable));

            // Assigned last. The Lazy wrapper keeps the license read out of the static constructor
            // and defers it to the first Check.
            RunOnceTotal = new Lazy<int>(RunOnceTotalFactory);
        }

        #endregion
    }
}
