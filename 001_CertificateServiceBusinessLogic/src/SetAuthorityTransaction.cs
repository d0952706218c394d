using System;
using CertificateService.BusinessEntities;
using CryptoPro.CertEncode;
using CryptoPro.Native;
using X500DistinguishedName = System.Security.Cryptography.X509Certificates.X500DistinguishedName;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    ///     Обновление свойств центра сертификации.
    /// </summary>
    /// <remarks>
    ///     Класс, наследующий от <see cref="CertScript" />
    /// </remarks>
    /// <example>
    ///     <code>
    /// byte[] rawName = new NortaVio.CertEncode.DistinguishedName("O=Отдел внутренних проблем,CN=CA forama=InternalProblems,C=RU").RawData;
    /// var transaction = new SetAuthorityTransaction();
    /// transaction.Run(rawName);
    ///     </code>
    /// </example>
    public class SetAuthorityTransaction : CertScript
    {
        /// <summary>
        ///     Обновление свойств центра сертификации в таблице.
        /// </summary>
        /// <param name="rawName">Задает значение поля NameHash свойства разделимого имени центра сертификации (тип bytea).</param>
        public void Run(Byte[] rawName)
        {
            // The input name is decoded and re-encoded with forced UTF-8, the same settings used
            // on the stored name, so both sides are compared and merged in one encoding.
            var authNames = new DistinguishedName(new DistinguishedNameDecoder(new X500DistinguishedName(rawName)), DistinguishedNameEncodingSettings.ForceUtf8Unicode);
            Authority authority = Current.Authority;
            // load lazy loadable object.
            if (!authority.BaseNameReference.IsLoaded)
            {
                // The stored base name is loaded lazily. Without loading it, BaseName may be null
                // when it is read below.
                authority.BaseNameReference.Load();
            }
            var source = new DistinguishedName(new DistinguishedNameDecoder(new X500DistinguishedName(authority.BaseName.RawName)), DistinguishedNameEncodingSettings.ForceUtf8Unicode);
            // Attributes from the new name are merged into the stored one, not used as a
            // replacement. The two flags are passed to Merge unchanged.
            var target = source.Merge(authNames, true, false);

            // Only the raw name of the base-name entity changes here. Saving is left to whatever
            // commits the repository.
            authority.BaseName.RawName = target.Encode(DistinguishedNameEncodingSettings.ForceUtf8Unicode);
        }
    }
}
