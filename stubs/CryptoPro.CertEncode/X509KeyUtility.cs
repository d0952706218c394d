// Stand-in for the outside library CryptoPro.CertEncode (not available here): public key sizes (BouncyCastle decodes the key).
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace CryptoPro.CertEncode
{
    public static class X509KeyUtility
    {
        /// <summary>
        /// The key length in bits: the RSA modulus, the DSA prime, the EC field, or for GOST keys
        /// four times the key value's length in bytes (256 or 512).
        /// </summary>
        public static int GetPublicKeyLength(PublicKey publicKey)
        {
            if (publicKey == null)
            {
                throw new ArgumentNullException("publicKey");
            }

            string oid = publicKey.Oid.Value;
            if (oid.StartsWith("1.2.643.", StringComparison.Ordinal))
            {
                // OCTET STRING of the point coordinates: 2 + 64 or 2/3 + 128 bytes.
                byte[] keyValue = publicKey.EncodedKeyValue.RawData;
                return keyValue.Length > 100 ? 512 : 256;
            }

            AsymmetricKeyParameter key;
            try
            {
                key = PublicKeyFactory.CreateKey(X509Utils.ToSubjectPublicKeyInfo(publicKey));
            }
            catch (Exception exception)
            {
                throw new CryptographicException("Неподдерживаемый открытый ключ " + oid, exception);
            }

            var rsa = key as RsaKeyParameters;
            if (rsa != null)
            {
                return rsa.Modulus.BitLength;
            }

            var dsa = key as DsaPublicKeyParameters;
            if (dsa != null)
            {
                return dsa.Parameters.P.BitLength;
            }

            var ec = key as ECPublicKeyParameters;
            if (ec != null)
            {
                return ec.Parameters.Curve.FieldSize;
            }

            throw new CryptographicException("Неподдерживаемый открытый ключ " + oid);
        }
    }
}
