using System;
using CertificateService.BusinessEntities;
using CryptoPro.CertEncode;
using CryptoPro.Native;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    ///     Удаление зарегистрированного центра регистрации.
    /// </summary>
    /// <remarks>
    ///     Класс, наследующий от <see cref="CertScript" />.
    /// </remarks>
    /// <example>
    ///     <code>
    /// string commonName = "Удостоверяющий центр Test3";
    /// var transaction = new RemoveRegAuthorityTransaction();
    /// transaction.Run(commonName);
    ///     </code>
    /// </example>
    public class RemoveRegAuthorityTransaction : CertScript
    {
        /// <summary>
        ///     Удаление записи уже зарегистрированного центра регистрации из таблицы.
        /// </summary>
        /// <param name="commonName">Задает значение поля commonName разделимого имени УЦ (тип bytea).</param>
        public void Run(String commonName)
        {
            // Removes the registration authority whose first common-name line matches commonName,
            // ignoring case. An unknown name throws ArgumentOutOfRangeException, and nothing is
            // deleted.
            CertificateServiceRepository repository = Current.Repository;
            String authorityName = Current.AuthorityName;
            Guid authorityId = Current.Authority.AuthorityId;
            RegAuthority regAuthority = repository.GetRegAuthority(authorityId, authorityName, commonName);
            repository.DeleteObject(regAuthority);
        }
    }
}
