using System;
using System.Linq;
using CertificateService.BusinessEntities;
using CryptoPro.CertEncode;
using CryptoPro.Native;
using X500DistinguishedName = System.Security.Cryptography.X509Certificates.X500DistinguishedName;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    ///     Обновление свойств официального лица центра сертификации.
    /// </summary>
    /// <remarks>
    ///     Класс, наследующий от <see cref="CertScript" />.
    /// </remarks>
    /// <example>
    ///     <code>
    /// string personName = "TestAuthPerson";
    /// byte[] name = new byte[0];
    /// var transaction = new SetAuthPersonTransaction();
    /// transaction.Run(personName, name);
    ///     </code>
    /// </example>
    public class SetAuthPersonTransaction : CertScript
    {
        /// <summary>
        ///     Обновление свойств официального лица центра сертификации в таблице.
        /// </summary>
        /// <param name="personName">Имя официального лица, указанное в заявлении на выпуск сертификата (тип text).</param>
        /// <param name="rawName">
        ///     Задает значение поля NameHash свойства разделимого имени официального лица центра
        ///     сертификации (тип bytea).
        /// </param>
        /// <param name="account">Имя учетной записи службы.</param>
        public void Run(String personName, Byte[] rawName, String account)
        {
            // Merges a partial name into the official's stored name, checks the resulting common
            // name and the account together, and only then writes the new name and account.
            var authPersName = new DistinguishedName(new DistinguishedNameDecoder(new X500DistinguishedName(rawName)), DistinguishedNameEncodingSettings.ForceUtf8Unicode);
            CertificateServiceRepository repository = Current.Repository;
            String authorityName = Current.AuthorityName;
            Authority authority = Current.Authority;
            // An empty or null account stays empty. The canonical form is used both for the check
            // and for storage.
            String convertAccountName = !String.IsNullOrEmpty(account) ? CryptoPro.Configuration.SecurityUtilities.ConvertAccountNameToCanonicForm(account) : String.Empty;
            AuthPerson authPerson = repository.GetAuthPerson(authority.AuthorityId, authorityName, personName);
            // load lazy loadable object.
            if (!authPerson.NameReference.IsLoaded)
            {
                // The name is loaded lazily. Without loading it, Name may be null when it is read
                // below.
                authPerson.NameReference.Load();
            }
            var source = new DistinguishedName(new DistinguishedNameDecoder(new X500DistinguishedName(authPerson.Name.RawName)), DistinguishedNameEncodingSettings.ForceUtf8Unicode);
            var target = source.Merge(authPersName, true, false);
            const Char separator = '\n';
            // The first non-empty line of the merged common name is the one checked. First throws
            // if the common name has no non-empty lines.
            var commonName = target.CommonName.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries).First();
            // Runs before any assignment, so if the check throws, the entity is left unchanged.
            ExtensionMethodCheckAuthPersonNameAndAccount.CheckNameAndAccount(repository, authority.AuthorityId, authPerson.AuthPersonId, commonName, convertAccountName);
            authPerson.Name.RawName = target.Encode(DistinguishedNameEncodingSettings.ForceUtf8Unicode);
            // An empty account never clears an existing AccountName.
            if (!String.IsNullOrEmpty(convertAccountName))
            {
                if (authPerson.AccountName != convertAccountName)
                {
                    authPerson.AccountName = convertAccountName;
                }
            }
        }
    }
}
