// Stand-in for the outside library CryptoPro.CertEncode (not available here): certificate signature checks (BouncyCastle does the work).
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;

namespace CryptoPro.CertEncode
{
    public static class X509Utils
    {
        /// <summary>
        /// True when the certificate names itself as issuer and its signature verifies with its
        /// own public key.
        /// </summary>
        public static bool IsSelfSignedCertificate(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            if (!certificate.IssuerName.RawData.SequenceEqual(certificate.SubjectName.RawData))
            {
                return false;
            }

            try
            {
                VerifyCertificateSignature(certificate, certificate.PublicKey);
                return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        /// <summary>
        /// Throws CryptographicException unless the certificate's signature verifies with the
        /// issuer's public key.
        /// </summary>
        public static void VerifyCertificateSignature(X509Certificate2 certificate, PublicKey issuerPublicKey)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            if (issuerPublicKey == null)
            {
                throw new ArgumentNullException("issuerPublicKey");
            }

            Org.BouncyCastle.X509.X509Certificate bcCertificate;
            Org.BouncyCastle.Crypto.AsymmetricKeyParameter key;
            try
            {
                bcCertificate = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(certificate.RawData);
                key = PublicKeyFactory.CreateKey(ToSubjectPublicKeyInfo(issuerPublicKey));
            }
            catch (Exception exception)
            {
                throw new CryptographicException("Не удалось проверить подпись сертификата", exception);
            }

            try
            {
                bcCertificate.Verify(key);
            }
            catch (Exception exception)
            {
                throw new CryptographicException("Подпись сертификата неверна", exception);
            }
        }

        internal static SubjectPublicKeyInfo ToSubjectPublicKeyInfo(PublicKey publicKey)
        {
            byte[] parameters = publicKey.EncodedParameters.RawData;
            Asn1Encodable algorithmParameters = parameters == null || parameters.Length == 0
                ? null
                : Asn1Object.FromByteArray(parameters);
            var algorithm = new AlgorithmIdentifier(new DerObjectIdentifier(publicKey.Oid.Value), algorithmParameters);
            return new SubjectPublicKeyInfo(algorithm, publicKey.EncodedKeyValue.RawData);
        }
    }
}
