using CryptoPro.Configuration;
using System.Security.Cryptography.X509Certificates;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Методы, относящиесе к устанавливающим расширения в сертификат.
    /// </summary>
    public static class ExtensionSetEnabledCertificateExtension
    {
        /// <summary>
        /// Устанавливает в сертификат существующее расширение с заданным значением.
        /// Также включает это расширение.
        /// </summary>
        /// <param name="sp">
        /// Обрабатываемый запрос на сертификат.
        /// </param>
        /// <param name="value">
        /// Новое значение расширения.
        /// </param>
        public static void SetEnabledCertificateExtension(this IServerPolicy sp, X509Extension value)
        {
            // The value is stored before its state is set, so the state call refers to an
            // extension that already exists.
            sp.SetCertificateExtension(value);
            // Keeps the criticality carried by the value and marks the extension enabled.
            sp.SetCertificateExtensionState(value.Oid.Value, value.Critical, true);
        }
    }
}
