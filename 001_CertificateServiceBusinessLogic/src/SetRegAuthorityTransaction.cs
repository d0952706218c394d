using System;
using CryptoPro.CertEncode;
using CryptoPro.Native;

namespace CertificateService.BusinessLogic
{
    using X500DistinguishedName = System.Security.Cryptography.X509Certificates.X500DistinguishedName;
    using CertificateService.BusinessEntities;

    /// <summary>
    ///     Обновление атрибутов центра регистрации.
    /// </summary>
    /// 
    /// <remarks>
    ///     Класс, наследующий от <see cref="CertScript" />.
    /// </remarks>
    /// 
    /// <example>
    ///     <code>
    /// string commonName = "Удостоверяющий центр Test3";
    /// byte[] rawName = new NortaVio.CertEncode.DistinguishedName("O=Отдел внутренних проблем,CN=CA forama=InternalProblems,C=RU").RawData;
    /// string personName = "TestAuthPerson";
    /// var transaction = new SetRegAuthorityTransaction();
    /// transaction.Run(commonName, rawName, personName);
    ///     </code>
    /// </example>
    public class SetRegAuthorityTransaction : CertScript
    {
        /// <summary>
        ///     Обновление атрибутов центра регистрации в таблице.
        /// </summary>
        /// <param name="commonName">Задает значение поля commonName разделимого имени УЦ (тип bytea).</param>
        /// <param name="rawName">Задает значение поля NameHash свойства разделимого имени центра регистрации (тип bytea).</param>
        /// <param name="personName">Задает значение поля accountName разделимого имени УЦ (тип text).</param>
        public void Run(String commonName, Byte[] rawName, String personName)
        {
            // The new name is decoded with the same forced UTF-8 settings as the stored name it is
            // merged into.
            var regName = new DistinguishedName(new DistinguishedNameDecoder(new X500DistinguishedName(rawName)), DistinguishedNameEncodingSettings.ForceUtf8Unicode);
            CertificateServiceRepository repository = Current.Repository;
            String authorityName = Current.AuthorityName;
            Guid authorityId = Current.Authority.AuthorityId;
            // The registration authority is found by the first line of its common name, ignoring
            // case. An unknown name throws before anything changes.
            RegAuthority regAuthority = repository.GetRegAuthority(authorityId, authorityName, commonName);
            // load lazy loadable object.
            if (!regAuthority.NameReference.IsLoaded)
            {
                // The name is loaded lazily. Without loading it, Name may be null when it is read
                // below.
                regAuthority.NameReference.Load();
            }
            // An empty personName leaves AccountName unchanged. Otherwise it is stored in
            // canonical account form.
            if (!String.IsNullOrEmpty(personName))
            {
                regAuthority.AccountName = CryptoPro.Configuration.SecurityUtilities.ConvertAccountNameToCanonicForm(personName);
            }
            var source = new DistinguishedName(new DistinguishedNameDecoder(new X500DistinguishedName(regAuthority.Name.RawName)), DistinguishedNameEncodingSettings.ForceUtf8Unicode);
            // Only attributes present in the new name are merged into the stored name. The flags
            // are passed to Merge unchanged.
            var target = source.Merge(regName, true, false);
            regAuthority.Name.RawName = target.Encode(DistinguishedNameEncodingSettings.ForceUtf8Unicode);
        }
    }
}
