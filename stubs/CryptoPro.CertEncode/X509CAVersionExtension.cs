// Stand-in for the outside library CryptoPro.CertEncode (not available here): the CA Version extension (1.3.6.1.4.1.311.21.1).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;

namespace CryptoPro.CertEncode
{
    /// <summary>
    /// CA Version: an INTEGER with the certificate index in the low 16 bits and the key index in
    /// the high 16 bits (see CertRevision).
    /// </summary>
    public class X509CAVersionExtension : X509Extension
    {
        public const string CAVersionOid = "1.3.6.1.4.1.311.21.1";

        public X509CAVersionExtension(X509Extension encodedExtension, bool critical)
            : base(CAVersionOid, encodedExtension.RawData, critical)
        {
            try
            {
                this.CAVersion = DerInteger.GetInstance(Asn1Object.FromByteArray(encodedExtension.RawData)).IntValueExact;
            }
            catch (System.Exception exception)
            {
                throw new CryptographicException("Неверное значение расширения \"Версия ЦС\"", exception);
            }
        }

        public X509CAVersionExtension(int caVersion, bool critical)
            : base(CAVersionOid, new DerInteger(caVersion).GetDerEncoded(), critical)
        {
            this.CAVersion = caVersion;
        }

        public int CAVersion { get; private set; }
    }
}
