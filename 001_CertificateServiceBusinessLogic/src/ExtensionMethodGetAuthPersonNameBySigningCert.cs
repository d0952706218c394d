using System;
using System.Data.Objects;
using System.Linq;
using CertificateService.BusinessEntities;
using CryptoPro.Native;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Методы-расширения для CertificateServiceRepository.
    /// </summary>
    internal static class ExtensionMethodGetAuthPersonNameBySigningCert
    {
        #region Public methods


        #endregion

        #region Private methods

        /// <summary>
        /// Compiled once and shared by all calls, so each call only binds the identifier.
        /// FirstOrDefault yields null when no signing certificate row has this identifier.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, Guid, string> CompiledGetAuthPersonNameBySigningCertId =
            CompiledQuery.Compile<CertificateServiceRepository, Guid, string>(
                (repository, signingCertId) =>
                    repository.SigningCerts
                        .Where(n => n.SigningCertId == signingCertId)
                        .Select(n => n.AuthPerson.AccountName)
                        .FirstOrDefault());

        /// <summary>
        /// Создает объект исключения, когда персона не найдена.
        /// </summary>
        /// <param name="signingCertId">
        /// Идентификатор сертификата администратора, по которому была выполнена выборка.
        /// </param>
        /// <returns>Объект исключения.</returns>
        private static ArgumentOutOfRangeException CreateAuthPersonNotFoundException(Guid signingCertId)
        {
            var message = "Недопустимый идентификатор сертификата Администратора ЦС SigningCertId";
            return new ArgumentOutOfRangeException("signingCertId", signingCertId, message);
        }

        #endregion

        #region CertificateServiceRepository implementation

        /// <summary>
        /// Метод, возвращающий персону по сертификату.
        /// </summary>
        /// <param name="repository">Контекст EF.</param>
        /// <param name="sc">Сертификат администратор ЦС, по которому ищется персона.</param>
        public static string GetAuthPersonName(this CertificateServiceRepository repository, SigningCert sc)
        {
            Guard.IsNotNull(repository, "repository");
            Guard.IsNotNull(sc, "sc");

            // Only the identifier of the passed certificate is used. The name is read from the
            // database, not from the certificate object.
            var signingCertId = sc.SigningCertId;
            var accountName = CompiledGetAuthPersonNameBySigningCertId.Invoke(repository, signingCertId);

            // An empty account name is rejected the same way as a missing row, so callers never
            // receive null or an empty string.
            if (string.IsNullOrEmpty(accountName))
            {
                throw CreateAuthPersonNotFoundException(signingCertId);
            }

            return accountName;
        }

        #endregion
    }
}
