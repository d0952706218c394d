// Stand-in for the outside library CryptoPro.CertEncode (not available here): one DistributionPoint of a CDP extension.
namespace CryptoPro.CertEncode
{
    public class DistributionPoint
    {
        public DistributionPoint(DistributionPointName distributionPointName)
        {
            this.DistributionPointName = distributionPointName;
        }

        public DistributionPointName DistributionPointName { get; private set; }
    }
}
