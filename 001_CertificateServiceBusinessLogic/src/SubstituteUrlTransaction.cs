using System;
using CertificateService.BusinessEntities;
using CryptoPro.Configuration;
using CryptoPro.Native;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    ///     Подстановка URL-адресов для параметров расширения сертификата в шаблонах.
    /// </summary>
    /// <remarks>
    ///     Класс, наследующий от <see cref="CertScript" />.
    /// </remarks>
    [CLSCompliant(false)]
    public class SubstituteUrlTransaction : CertScript
    {
        /// <summary>
        /// Создание объекта данных с подставляемыми URL-адресами для заданной версии сертификата.
        /// </summary>
        /// <param name="certVersionId">Идентификатор версии сертификата.</param>
        /// <returns>
        /// Сформированный объект <see cref="UrlPatternSubstitute"/> с подставляемыми URL-адресами.
        /// </returns>
        public UrlPatternSubstitute Run(Int32 certVersionId)
        {
            // Builds URL substitutions for the signing certificate with the given version of the
            // current authority.
            CertificateServiceRepository repository = Current.Repository;
            Guid authorityId = Current.Authority.AuthorityId;
            SigningCert signingCert = repository.GetSigningCert(authorityId, certVersionId);
            // The stored CertVersionId of the signing certificate is passed on, not the id the
            // caller gave.
            Int16 certVersionNumber = signingCert.CertVersionId;

            var authorityProperties = new AuthorityProperties(Current, certVersionNumber);
            var policy = new CertServerPolicy(authorityProperties);
            // The true flag is passed unchanged to UrlPatternSubstitute.
            return new UrlPatternSubstitute(policy, true);
        }
    }
}
