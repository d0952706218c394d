// Stand-in for the outside library CryptoPro.CertEncode (not available here): a parsed X.509 CRL over BouncyCastle.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.Native;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace CryptoPro.CertEncode
{
    public class X509Crl
    {
        private readonly Org.BouncyCastle.X509.X509Crl crl;

        public X509Crl(byte[] rawData)
        {
            Guard.IsNotNullOrEmpty(rawData, "rawData");
            try
            {
                this.crl = new X509CrlParser().ReadCrl(rawData);
            }
            catch (Exception ex)
            {
                throw new CryptographicException("Неверная кодировка CRL: " + ex.Message, ex);
            }

            if (this.crl == null)
            {
                throw new CryptographicException("Неверная кодировка CRL");
            }

            this.RawData = (byte[])rawData.Clone();
        }

        /// <summary>Время следующего обновления (UTC); DateTime.MaxValue, если его нет.</summary>
        public DateTime NextUpdate
        {
            get { return this.crl.NextUpdate == null ? DateTime.MaxValue : this.crl.NextUpdate.Value; }
        }

        public DateTime ThisUpdate
        {
            get { return this.crl.ThisUpdate; }
        }

        public byte[] RawData { get; private set; }

        /// <summary>Есть ли расширение Freshest CRL (2.5.29.46).</summary>
        public bool HasFreshestCrl()
        {
            return this.crl.GetExtensionValue(new Org.BouncyCastle.Asn1.DerObjectIdentifier("2.5.29.46")) != null;
        }

        /// <summary>Проверяет подпись CRL ключом издателя; неверная подпись - CryptographicException.</summary>
        public void Verify(X509Certificate2 issuer)
        {
            Guard.IsNotNull(issuer, "issuer");
            try
            {
                this.crl.Verify(new X509CertificateParser().ReadCertificate(issuer.RawData).GetPublicKey());
            }
            catch (Exception ex)
            {
                throw new CryptographicException("Подпись CRL неверна: " + ex.Message, ex);
            }
        }
    }
}
