/*
 * Unregisters a CA administrator account from the current authority: it finds the authority
 * person, loads its signing records, refuses when any exist and otherwise marks the person for
 * deletion.
 */
using System;
using System.Data.Objects;

using CertificateService.BusinessEntities;

namespace CertificateService.BusinessLogic
{
    public class RemoveAuthPersonTransaction : CertScript
    {
        public void Run(string accountName)
        {
            CertificateServiceRepository repository = Current.Repository;
            string authorityName = Current.AuthorityName;
            Authority authority = Current.Authority;

            AuthPerson authPerson = repository.GetAuthPerson(authority.AuthorityId, authorityName, accountName);
            if (!authPerson.SigningCerts.IsLoaded)
            {
                authPerson.SigningCerts.Load();
            }

            // Any signing record counts, including a renewal placeholder, so such a request has to
            // be removed before the account can be unregistered.
            if (authPerson.SigningCerts.Count > 0)
            {
                const string Error = 
                    "Отмена регистрации Администратора ЦС " +
                    "для экземпляра службы невозможна из-за наличия " + 
                    "связанных сертификатов.";

                throw new InvalidOperationException(Error);
            }

            repository.DeleteObject(authPerson);
        }
    }
}
