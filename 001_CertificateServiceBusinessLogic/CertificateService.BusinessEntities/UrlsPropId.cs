namespace CertificateService.BusinessEntities
{
    /// <summary>
    /// Indexed URL properties (GetCertUrlsTransaction), with the certsrv CR_PROP_* numbers.
    /// </summary>
    public enum UrlsPropId
    {
        /// <summary>CR_PROP_CERTCDPURLS.</summary>
        CertCdpUrls = 41,

        /// <summary>CR_PROP_CERTAIAURLS.</summary>
        CertAiaUrls = 42,

        /// <summary>CR_PROP_CERTAIAOCSPURLS.</summary>
        CertAiaOcspUrls = 43,
    }
}
