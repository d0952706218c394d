// Stand-in for the outside library CryptoPro.CertEncode (not available here): the fullName form of a DistributionPointName.
namespace CryptoPro.CertEncode
{
    public class DistributionPointName
    {
        public DistributionPointName(GeneralNameCollection fullName)
        {
            this.FullName = fullName;
        }

        public GeneralNameCollection FullName { get; private set; }
    }
}
