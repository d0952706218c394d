// Stand-in for the outside library CryptoPro.CertEncode (not available here): the CA version (certificate and key index) of a CA certificate.
using System;
using System.Globalization;

namespace CryptoPro.CertEncode
{
    /// <summary>
    /// The version of a CA certificate as the CA Version extension (1.3.6.1.4.1.311.21.1) holds
    /// it: the certificate index in the low 16 bits, the key index in the high 16 bits.
    /// </summary>
    public class CertRevision
    {
        public CertRevision(int caVersion)
            : this(caVersion & 0xFFFF, (caVersion >> 16) & 0xFFFF)
        {
        }

        public CertRevision(int certificateIndex, int keyIndex)
        {
            if (certificateIndex < 0 || certificateIndex > 0xFFFF)
            {
                throw new ArgumentOutOfRangeException("certificateIndex", certificateIndex, "Индекс сертификата должен быть от 0 до 65535");
            }

            if (keyIndex < 0 || keyIndex > 0xFFFF)
            {
                throw new ArgumentOutOfRangeException("keyIndex", keyIndex, "Индекс ключа должен быть от 0 до 65535");
            }

            this.CertificateIndex = certificateIndex;
            this.KeyIndex = keyIndex;
        }

        public int CertificateIndex { get; private set; }

        public int KeyIndex { get; private set; }

        public int ToCAVersion()
        {
            return (this.KeyIndex << 16) | this.CertificateIndex;
        }

        /// <summary>
        /// "V{certificate}.{key}", as certsrv shows a CA version.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "V{0}.{1}", this.CertificateIndex, this.KeyIndex);
        }
    }
}
