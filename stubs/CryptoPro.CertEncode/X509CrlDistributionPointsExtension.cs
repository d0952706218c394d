// Stand-in for the outside library CryptoPro.CertEncode (not available here): the CRL Distribution Points extension (RFC 5280 4.2.1.13) over BouncyCastle.
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using X509Extension = System.Security.Cryptography.X509Certificates.X509Extension;
using BcDistributionPoint = Org.BouncyCastle.Asn1.X509.DistributionPoint;
using BcDistributionPointName = Org.BouncyCastle.Asn1.X509.DistributionPointName;

namespace CryptoPro.CertEncode
{
    public class X509CrlDistributionPointsExtension : X509Extension
    {
        public const string OidValue = "2.5.29.31";

        public X509CrlDistributionPointsExtension(AsnEncodedData encodedExtension, bool critical)
            : base(OidValue, encodedExtension.RawData, critical)
        {
            this.DistributionPoints = new DistributionPointCollection();
            foreach (BcDistributionPoint point in CrlDistPoint.GetInstance(Der.Decode(encodedExtension.RawData)).GetDistributionPoints())
            {
                var name = point.DistributionPointName;
                var fullName = name != null && name.PointType == BcDistributionPointName.FullName
                    ? new GeneralNameCollection(GeneralNames.GetInstance(name.Name))
                    : new GeneralNameCollection();
                this.DistributionPoints.Add(new DistributionPoint(new DistributionPointName(fullName)));
            }
        }

        public X509CrlDistributionPointsExtension(DistributionPointCollection distributionPoints, bool critical)
            : base(OidValue, Encode(distributionPoints), critical)
        {
            this.DistributionPoints = distributionPoints;
        }

        public DistributionPointCollection DistributionPoints { get; private set; }

        private static byte[] Encode(DistributionPointCollection points)
        {
            var items = points.Select(p => new BcDistributionPoint(
                new BcDistributionPointName(p.DistributionPointName.FullName.ToAsn1()), null, null)).ToArray();
            return new CrlDistPoint(items).GetDerEncoded();
        }
    }
}
