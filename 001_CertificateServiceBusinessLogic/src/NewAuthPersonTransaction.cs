/*
 * Registers a new CA administrator for the current authority. Run takes the first non-empty line
 * of the common name as the person's name and brings the account into canonical form. It lets the
 * repository check both against existing entries, then adds the name and the administrator record
 * to the repository and links the record to the authority.
 */
using System;
using System.Linq;

using CertificateService.BusinessEntities;
using CryptoPro.Configuration;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Процесс регистрации нового администратора ЦС.
    /// </summary>
    public class NewAuthPersonTransaction: CertScript
    {
        /// <summary>
        /// Реализация бизнес-логики для регистрации нового администратора ЦС.
        /// </summary>
        public void Run(string account, Name name)
        {
            // Splitting on '\n' with RemoveEmptyEntries means "A\nB" gives "A"; an empty or
            // newline-only common name makes First throw before anything is touched.
            var personName = name.CommonName.Split(new char[] {'\n'}, StringSplitOptions.RemoveEmptyEntries).First();

            CertificateServiceRepository repository = Current.Repository;
            Authority authority = Current.Authority;

            string normalizedAccount = SecurityUtilities.ConvertAccountNameToCanonicForm(account);
            // The check runs before any Add call, so a rejected name or account leaves the
            // repository untouched by this method.
            repository.CheckNameAndAccount(authority.AuthorityId, Guid.Empty, personName, normalizedAccount);

            var authPerson = new AuthPerson {Name = name, AccountName = normalizedAccount, ContainerId = 0, PersonStatus = 0};
            repository.AddToNames(name);
            repository.AddToAuthPersons(authPerson);

            // The record is added both to the repository and to the authority's AuthPersons
            // collection; nothing is saved in this method.
            authority.AuthPersons.Add(authPerson);
        }

        static void CheckAccount(AuthPerson ap, string account)
        {
            if (ap.AccountName.Equals(account, StringComparison.OrdinalIgnoreCase))
            {
                string message = "Администратор ЦС для указанной учетной записи уже зарегистрирован";
                throw new ArgumentOutOfRangeException("account", account, message);
            }
        }

        static void CheckName(AuthPerson ap, string personName)
        {
            if (!ap.NameReference.IsLoaded)
                ap.NameReference.Load();

            string[] value = ap.Name.CommonName.Split(new char[] {'\n'}, StringSplitOptions.RemoveEmptyEntries);
            if (value.First().Equals(personName, StringComparison.OrdinalIgnoreCase))
            {
                string message = "Администратор ЦС с указанным именем уже зарегистрирован";
                throw new ArgumentOutOfRangeException("personName", personName, message);
            }
        }

    }
}
