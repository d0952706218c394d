// Stand-in for the outside library CryptoPro.CertEncode (not available here): the Private Key Usage Period extension (2.5.29.16).
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using PrivateKeyUsagePeriod = Org.BouncyCastle.Asn1.X509.PrivateKeyUsagePeriod;

namespace CryptoPro.CertEncode
{
    /// <summary>
    /// PrivateKeyUsagePeriod ::= SEQUENCE { notBefore [0] GeneralizedTime OPTIONAL,
    /// notAfter [1] GeneralizedTime OPTIONAL } (RFC 3280, 4.2.1.4); times are whole seconds UTC.
    /// </summary>
    public class X509PrivateKeyUsagePeriodExtension : X509Extension
    {
        public const string PrivateKeyUsagePeriodOid = "2.5.29.16";

        public X509PrivateKeyUsagePeriodExtension(DateTimeOffset? notBefore, DateTimeOffset? notAfter, bool critical)
            : base(PrivateKeyUsagePeriodOid, Encode(notBefore, notAfter), critical)
        {
            this.Decode();
        }

        public X509PrivateKeyUsagePeriodExtension(X509Extension encodedExtension, bool critical)
            : base(PrivateKeyUsagePeriodOid, encodedExtension.RawData, critical)
        {
            this.Decode();
        }

        public DateTimeOffset? NotAfter { get; private set; }

        public DateTimeOffset? NotBefore { get; private set; }

        private static byte[] Encode(DateTimeOffset? notBefore, DateTimeOffset? notAfter)
        {
            if (notBefore.HasValue && notAfter.HasValue && notBefore.Value > notAfter.Value)
            {
                throw new ArgumentException("Начало срока действия закрытого ключа позже его окончания");
            }

            var vector = new Asn1EncodableVector();
            if (notBefore.HasValue)
            {
                vector.Add(new DerTaggedObject(false, 0, ToGeneralizedTime(notBefore.Value)));
            }

            if (notAfter.HasValue)
            {
                vector.Add(new DerTaggedObject(false, 1, ToGeneralizedTime(notAfter.Value)));
            }

            return new DerSequence(vector).GetDerEncoded();
        }

        private static DerGeneralizedTime ToGeneralizedTime(DateTimeOffset time)
        {
            return new DerGeneralizedTime(time.UtcDateTime.ToString("yyyyMMddHHmmss'Z'", CultureInfo.InvariantCulture));
        }

        private void Decode()
        {
            try
            {
                PrivateKeyUsagePeriod period = PrivateKeyUsagePeriod.GetInstance(Asn1Object.FromByteArray(this.RawData));
                this.NotBefore = ToDateTimeOffset(period.NotBefore);
                this.NotAfter = ToDateTimeOffset(period.NotAfter);
            }
            catch (Exception exception)
            {
                throw new CryptographicException("Неверное значение расширения \"Срок действия закрытого ключа\"", exception);
            }
        }

        private static DateTimeOffset? ToDateTimeOffset(DerGeneralizedTime time)
        {
            if (time == null)
            {
                return null;
            }

            return new DateTimeOffset(DateTime.SpecifyKind(time.ToDateTime().ToUniversalTime(), DateTimeKind.Utc));
        }
    }
}
