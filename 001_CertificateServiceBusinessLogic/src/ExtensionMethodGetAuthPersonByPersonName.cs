using System;
using System.Data.Objects;
using System.Linq;
using System.Security.Principal;
using System.Text;
using CertificateService.BusinessEntities;
using CryptoPro.Configuration;
using CryptoPro.Native;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Методы-расширения для CertificateServiceRepository.
    /// </summary>
    public static class ExtensionMethodGetAuthPersonByPersonName
    {
        #region Public methods

        /// <summary>
        /// Метод, возвращающий персону по имени.
        /// </summary>
        /// <param name="repository">Контекст EF.</param>
        /// <param name="authorityId">Идентификатор ЦС, которому принадлежит пользователь.</param>
        /// <param name="authority">Имя ЦС для сообщения об ошибке.</param>
        /// <param name="account">Имя пользователя или другой учетной записи Windows.</param>
        public static AuthPerson GetAuthPerson(
            this CertificateServiceRepository repository,
            Guid authorityId, string authority, string account) {
            Guard.IsNotNull(repository, "repository");
            // The reported parameter name is "personName", matching the not-found exception below.
            Guard.IsNotNullOrEmpty(account, "personName");
            string canonicPersonName;
            // The account is first converted to canonical form so that differently written names
            // of the same Windows account match the stored value.
            try {
                canonicPersonName =
                    SecurityUtilities.ConvertAccountNameToCanonicForm(account);
            } catch (IdentityNotMappedException) {
                // If Windows cannot map the account, it is searched exactly as given, so stored
                // names of accounts unknown to this machine can still match.
                canonicPersonName = account;
            }
            // The search is limited to one authority. The same account under another authority is
            // not found here.
            var ap = CompiledGetAuthPersonByPersonName.Invoke(
                repository,
                authorityId,
                canonicPersonName);
            if (null != ap) {
                return ap;
            }
            throw CreateAuthPersonNotFoundException(authority, account);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Include loads the Authority with the person, so the returned object carries it without a
        /// separate load. If several rows match, FirstOrDefault returns only one of them.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, Guid, string, AuthPerson>
            CompiledGetAuthPersonByPersonName =
            CompiledQuery.Compile<CertificateServiceRepository, Guid, string, AuthPerson>(
                (repository, authorityId, personName) =>
                    repository.AuthPersons
                        .Include("Authority")
                        .Where(n => n.Authority.AuthorityId == authorityId)
                        .Where(n => n.AccountName == personName)
                        .FirstOrDefault());

        /// <summary>
        /// Creates ArgumentOutOfRangeException when there's no AuthPerson.
        /// </summary>
        /// <param name="authorityName">Authority name, used in search.</param>
        /// <param name="personName">AuthPerson name, used in search.</param>
        /// <returns>Exception object.</returns>
        private static ArgumentOutOfRangeException CreateAuthPersonNotFoundException(
            string authorityName, string personName) {
            var builder = new StringBuilder();
            var message = "Имя Администратора ЦС \"{0}\" задано неверно";
            builder.AppendFormat(message, authorityName);
            const string paramName = "personName";
            throw new ArgumentOutOfRangeException(paramName, personName, builder.ToString());
        }

        #endregion
    }
}
