/*
 * Provides two repository lookups on requests. One takes the hash of an issued certificate and
 * returns only that request's disposition; the other takes a serial number and returns the whole
 * request. Both run as Entity Framework compiled queries, assembled once in the static constructor
 * from hand-built expression trees and kept in static delegates shared by every call. Each public
 * method checks the repository and then invokes its delegate. The database does the filtering and
 * returns only the first matching row.
 */
using System.Data.Objects;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography.X509Certificates;
using CertificateService.BusinessEntities;
using CertificateService.BusinessEntitiesCommon;
using CryptoPro.Native;


namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// позволяет получить запрос на сертификат по хэшу издаваемого сертификата
    /// </summary>
    public static class ExtensionMethodGetRequestByCertificate
    {
        /// <summary>
        /// Takes the repository and a certificate hash and yields the Disposition column of the
        /// first request that has a stored certificate with that hash. Only the static constructor
        /// assigns it.
        /// </summary>
        private static readonly System.Func<CertificateServiceRepository, byte[], int> CompiledGetRequestDispositionByCertHash;
        /// <summary>
        /// Takes the repository and a serial number and yields the first matching Request entity.
        /// Only the static constructor assigns it.
        /// </summary>
        private static readonly System.Func<CertificateServiceRepository, string, Request> CompiledGetRequestBySerialNumber;

        
        /// <summary>
        /// возвращает запрос на сертификат по хэшу издаваемого сертификата
        /// 
        /// Запрос выполняется на стороне БД и получает лишь поле Disposition.
        /// </summary>
        /// <returns></returns>
        public static DBDispositionId GetRequestDispositionByCertificate(this CertificateServiceRepository repository, X509Certificate2 certificate)
        {
            // Only the repository is checked. GetCertHash gives the SHA-1 hash of the
            // certificate's encoding, which the query compares with the CertificateHash column.
            // The int result is then cast to DBDispositionId.
            Guard.IsNotNull(repository, "repository");

            // Выполняем скомпилированный запрос
            return (DBDispositionId)CompiledGetRequestDispositionByCertHash(repository, certificate.GetCertHash());
        }

        /// <summary>
        /// Returns the full Request entity, not just one column. The match is done by the
        /// database's comparison of the stored serial number, not by .NET string rules.
        /// </summary>
        public static Request GetRequestBySerialNumber(this CertificateServiceRepository repository, string serialNumber)
        {
            Guard.IsNotNull(repository, "repository");

            // The result is null when no request matches, since FirstOrDefault over an entity type
            // yields its default.
            return CompiledGetRequestBySerialNumber(repository, serialNumber);
        }

        /// <summary>
        /// Runs once, before the first use of either method. If any reflection lookup or
        /// compilation step throws here, type initialisation fails, and every later call to either
        /// method throws TypeInitializationException.
        /// </summary>
        static ExtensionMethodGetRequestByCertificate()
        {
            // Предварительно компилируем запрос 
            var repositoryParameter = Expression.Parameter(typeof(CertificateServiceRepository), "repository");
            // Becomes the second argument of the compiled delegate, bound to the certificate hash
            // on each call.
            var certHashParameter = Expression.Parameter(typeof(byte[]), "certHash");
            // The Where and Select lambdas each get their own parameter object. A lambda's body
            // must use the ParameterExpression that lambda declares, and the shared name n is only
            // a label.
            var whereParameter = Expression.Parameter(typeof(Request), "n");
            // Parameter of the projection lambda; it reads Disposition from the same Request row
            // that passed the filter.
            var selectParameter = Expression.Parameter(typeof(Request), "n");

            // Reading from the innermost call out, the tree is repository.Requests.Where(n =>
            // n.RawCertificate != null && n.CertificateHash == certHash).Select(n =>
            // n.Disposition).FirstOrDefault(). Each Queryable method is picked by reflection on
            // name, generic arity, parameter count and parameter types, and MakeGenericMethod
            // closes it over Request and int. Expression.Quote passes each lambda as an expression
            // tree, so the filter and projection are translated into the database query and only
            // the disposition integer comes back.
            CompiledGetRequestDispositionByCertHash = CompiledQuery.Compile(
                Expression.Lambda<System.Func<CertificateServiceRepository, byte[], int>>(
                    Expression.Call(
                        typeof (Queryable).GetMethods()
                                          .Single(
                                              m =>
                                              m.Name == "FirstOrDefault" && m.IsGenericMethodDefinition &&
                                              m.IsStatic && m.GetGenericArguments().Length == 1 &&
                                              m.GetParameters().Length == 1 && m.ReturnType == m.GetGenericArguments()[0] &&
                                              m.GetParameters().Select(p1 => p1.ParameterType).SequenceEqual(
                                                  new[] { typeof (IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]) })).
                                          MakeGenericMethod(typeof(int)),
                        Expression.Call(
                            typeof(Queryable).GetMethods().Single(
                                m => m.Name == "Select" && m.IsGenericMethodDefinition && m.IsStatic &&
                                     m.GetGenericArguments().Length == 2 && m.GetParameters().Length == 2 &&
                                     m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[1]) &&
                                     m.GetParameters().Select(p1 => p1.ParameterType).SequenceEqual(
                                         new[] { typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]),
                                                 typeof(Expression<>).MakeGenericType(
                                               typeof(System.Func<,>).MakeGenericType(m.GetGenericArguments()[0],
                                                                                      m.GetGenericArguments()[1]))})
                                 ).MakeGenericMethod(typeof(Request), typeof(int)),
                            Expression.Call(
                                typeof(Queryable).GetMethods().Single(
                                    m => m.Name == "Where" && m.IsGenericMethodDefinition && m.IsStatic &&
                                         m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 2 &&
                                         m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]) &&
                                         m.GetParameters().Select(p1 => p1.ParameterType).SequenceEqual(
                                             new[] { typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]),
                                                     typeof(Expression<>).MakeGenericType(
                                                   typeof(System.Func<,>).MakeGenericType(m.GetGenericArguments()[0], 
                                                   typeof(bool)))})
                                     ).MakeGenericMethod(typeof(Request)),
                                      Expression.Property(repositoryParameter, 
                                                          typeof (CertificateServiceRepository).GetProperty("Requests")), 
                                            Expression.Quote(
                                            Expression.Lambda<System.Func<Request, bool>>(
                                                    Expression.AndAlso(
                                                        Expression.NotEqual(Expression.Property(whereParameter, typeof(Request).GetProperty("RawCertificate")),
                                                                                               Expression.Constant(null)),
                                                                       Expression.Equal(Expression.Property(whereParameter, typeof(Request).GetProperty("CertificateHash")), 
                                                                                        certHashParameter)),
                                                    whereParameter
                                                )
                                            )
                                ),
                            Expression.Quote(
                                Expression.Lambda<System.Func<Request, int>>(
                                    Expression.Property(selectParameter, typeof (Request).GetProperty("Disposition")
                                ),
                                            selectParameter
                                        )
                                    )
                        )
                    ),
                        repositoryParameter, 
                        certHashParameter));

            // Предварительно компилируем запрос 
            var serialRepositoryParameter = Expression.Parameter(typeof(CertificateServiceRepository), "repository");
            // Mirrors the hash query with fresh parameter objects, so nothing is shared between
            // the two trees. This one becomes the delegate's second argument, the serial number
            // string.
            var serialNumberParameter = Expression.Parameter(typeof(string), "serialNumber");
            // Lambda parameter for the Where filter. This query has no Select step, so
            // FirstOrDefault is closed over Request and the whole entity is materialised.
            var serialWhereParameter = Expression.Parameter(typeof(Request), "n");

            // Equivalent to repository.Requests.Where(n => n.SerialNumber == serialNumber)
            // .FirstOrDefault(), a comparison the store can translate (its collation ignores the
            // case of the hex digits). Each Single filter
            // below keeps exactly one overload. It rejects the indexed forms, whose lambda takes
            // an extra int, and the predicate form of FirstOrDefault. If the framework ever gained
            // a second match, Single would throw here.
            CompiledGetRequestBySerialNumber = CompiledQuery.Compile(
                Expression.Lambda<System.Func<CertificateServiceRepository, string, Request >>(
                    Expression.Call(
                        typeof (Queryable).GetMethods()
                                          .Single(
                                              m =>
                                              m.Name == "FirstOrDefault" && m.IsGenericMethodDefinition &&
                                              m.IsStatic && m.GetGenericArguments().Length == 1 &&
                                              m.GetParameters().Length == 1 && m.ReturnType == m.GetGenericArguments()[0] &&
                                              m.GetParameters().Select(p1 => p1.ParameterType).SequenceEqual(
                                                  new[] { typeof (IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]) })).
                                          MakeGenericMethod(typeof(Request)),
                        Expression.Call(
                                typeof(Queryable).GetMethods().Single(
                                    m => m.Name == "Where" && m.IsGenericMethodDefinition && m.IsStatic &&
                                         m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 2 &&
                                         m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]) &&
                                         m.GetParameters().Select(p1 => p1.ParameterType).SequenceEqual(
                                             new[] { typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]),
                                                     typeof(Expression<>).MakeGenericType(
                                                   typeof(System.Func<,>).MakeGenericType(m.GetGenericArguments()[0], 
                                                   typeof(bool)))})
                                     ).MakeGenericMethod(typeof(Request)),
                                      Expression.Property(serialRepositoryParameter, 
                                                          typeof (CertificateServiceRepository).GetProperty("Requests")), 
                                            Expression.Quote(
                                            Expression.Lambda<System.Func<Request, bool>>(
                                                Expression.Equal(Expression.Property(serialWhereParameter, typeof(Request).GetProperty("SerialNumber")),
                                                                                    serialNumberParameter),
                                                    serialWhereParameter
                                                )
                                            )
                                )
                        ),
                        serialRepositoryParameter, 
                        serialNumberParameter));
        }
    }
}
