/*
 * Rejects a name or account already used by another administrator of the same authority by
 * throwing ArgumentOutOfRangeException. CheckNameAndAccount reads the authority's administrators
 * from the repository and skips the one whose id is authPersonId. For every other administrator it
 * checks the name, then checks the account when one is given. Both checks ignore case, and the
 * name check looks only at the first line of the stored common name.
 */
using System;
using System.Linq;

using CertificateService.BusinessEntities;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Метод-расширение для репозитория, который проверяет что
    /// список администраторов не содержит администратора с указанным именем или учетной записью
    /// </summary>
    public static class ExtensionMethodCheckAuthPersonNameAndAccount
    {
        #region Методы
        /// <summary>
        /// Проверить, что имя и учетная запись не заняты другими администраторами ЦС.
        /// </summary>
        public static void CheckNameAndAccount(this CertificateServiceRepository repository,
            Guid authorityId, Guid authPersonId, string personName, string accountCanonicalForm)
        {
            var authPersons = repository.GetAuthPersonsForAuthority(authorityId);

            foreach (var ap in authPersons)
            {
                // Skipping the record with the caller's own id lets an existing administrator be
                // saved again under its current name and account without clashing with itself.
                if (ap.AuthPersonId != authPersonId)
                {
                    CheckName(ap, personName);
                    // A null or empty account skips the account check, so administrators without
                    // an account never clash on it.
                    if (!String.IsNullOrEmpty(accountCanonicalForm))
                    {
                        CheckAccount(ap, accountCanonicalForm);
                    }
                }
            }
        }
        #endregion

        #region Вспомогательные методы
        private static void CheckName(AuthPerson ap, string personName)
        {
            // The related name entity is loaded on demand before ap.Name is read.
            if (!ap.NameReference.IsLoaded)
            {
                ap.NameReference.Load();
            }
            // Only the first non-empty line counts. For example, "Ivanov\nDept" gives "Ivanov",
            // which matches "IVANOV". A common name made only of newlines gives no lines, and
            // First then throws InvalidOperationException.
            string[] lines = ap.Name.CommonName.Split(new Char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            string cname = lines.First();
            if (cname.Equals(personName, StringComparison.OrdinalIgnoreCase))
            {
                string errmsg = "Администратор ЦС с указанным именем уже зарегистрирован";
                throw new ArgumentOutOfRangeException("personName",
                    personName, errmsg);
            }
        }

        private static void CheckAccount(AuthPerson ap, string account)
        {
            // The static string.Equals accepts a null AccountName, which never matches the
            // non-empty account passed in.
            if (string.Equals(ap.AccountName, account, StringComparison.OrdinalIgnoreCase))
            {
                string errmsg = "Администратор ЦС для указанной учетной записи уже зарегистрирован";
                throw new ArgumentOutOfRangeException("account",
                    account, errmsg);
            }
        }
        #endregion
    }
}
