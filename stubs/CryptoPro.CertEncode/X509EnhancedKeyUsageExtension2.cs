// Stand-in for the outside library CryptoPro.CertEncode (not available here): an editable Extended Key Usage extension (RFC 5280 4.2.1.12).
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;

namespace CryptoPro.CertEncode
{
    public class X509EnhancedKeyUsageExtension2 : X509Extension
    {
        public const string OidValue = "2.5.29.37";

        private OidCollection usages;

        public X509EnhancedKeyUsageExtension2(X509Extension encodedExtension, bool critical)
            : base(OidValue, encodedExtension.RawData, critical)
        {
            this.usages = new OidCollection();
            foreach (Asn1Encodable item in Der.DecodeSequence(encodedExtension.RawData))
            {
                this.usages.Add(new Oid(DerObjectIdentifier.GetInstance(item).Id));
            }
        }

        /// <summary>Назначение меняет и значение расширения (RawData).</summary>
        public OidCollection EnhancedKeyUsages
        {
            get
            {
                return this.usages;
            }

            set
            {
                this.usages = value ?? new OidCollection();
                this.RawData = this.ExportValue().RawData;
            }
        }

        /// <summary>Значение расширения по текущему списку назначений.</summary>
        public AsnEncodedData ExportValue()
        {
            var encoded = new DerSequence(this.usages.Cast<Oid>()
                .Select(o => (Asn1Encodable)new DerObjectIdentifier(o.Value)).ToArray()).GetDerEncoded();
            return new AsnEncodedData(OidValue, encoded);
        }
    }
}
