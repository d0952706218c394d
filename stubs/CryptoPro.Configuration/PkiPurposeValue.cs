// Stand-in for the outside library CryptoPro.Configuration (not available here): a list of purpose OIDs of a certificate template (<KeyPurpose>, <CertPurpose>), comma separated.
namespace CryptoPro.Configuration
{
    public class PkiPurposeValue
    {
        public PkiPurposeValue(string values)
        {
            this.Values = values ?? string.Empty;
        }

        /// <summary>OID через запятую.</summary>
        public string Values { get; private set; }
    }
}
