using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.Configuration;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Методы относящиеся к определению корневышх ЦС
    /// </summary>
    public static class ExtensionIsRoot
    {
        /// <summary>
        /// Determines whether the certificate is a CA certificate or not.
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if [is CA] [the specified sp]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsCA(this IServerPolicy sp)
        {
            StatedX509Extension etx = sp.GetCertificateExtension("2.5.29.19");
            // A disabled Basic Constraints extension counts as absent, so the request is not
            // treated as a CA.
            X509BasicConstraintsExtension ca = (null != etx && etx.Enabled)
                ? new X509BasicConstraintsExtension(etx, etx.Critical)
                : null;

            if (null != ca)
            {
                // An enabled Basic Constraints extension without the CA flag is rejected outright
                // instead of returning false.
                if (ca.CertificateAuthority)
                {
                    return true;
                }
                else
                {
                    var messageFormat = "Расширение \"{0}\" не должно присутствовать в сертификате конечного пользователя.";
                    throw new System.InvalidOperationException(string.Format(messageFormat, "2.5.29.19"));
                }
            }
            return false;
        }


        /// <summary>
        /// Определяет, является ли данный сертификат корневым.
        /// </summary>
        /// <param name="sp">
        /// Обрабатываемый запрос на сертификат.
        /// </param>
        /// <returns>
        /// значение true, если данный сертификат является корневым;
        /// в противном случае — false.
        /// </returns>
        public static bool IsRoot(this IServerPolicy sp)
        {
            // Root means a CA request whose public key equals the signing CA key, byte for byte.
            if (sp.IsCA())
            {
                // NOTE: СА сертификат является корневым, если открытый ключ
                // соответствует открытому ключу сертификата ЦС
                PublicKey publicKey = sp.GetPublicKey();
                X509Certificate2 issuerCert = sp.GetSigningCert();

                // Without a signing certificate the request is never root.
                return null != issuerCert
                    && issuerCert.PublicKey.EncodedKeyValue.RawData.SequenceEqual(publicKey.EncodedKeyValue.RawData);
            }
            
            return false;
        }
    }
}
