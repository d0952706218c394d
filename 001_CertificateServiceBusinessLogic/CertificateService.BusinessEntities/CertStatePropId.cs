namespace CertificateService.BusinessEntities
{
    /// <summary>
    /// Indexed state properties (GetCertStatePropertyTransaction), with the certsrv CR_PROP_*
    /// numbers.
    /// </summary>
    public enum CertStatePropId
    {
        /// <summary>CR_PROP_CACERTSTATE.</summary>
        CaCertState = 19,

        /// <summary>CR_PROP_CRLSTATE.</summary>
        CrlState = 20,

        /// <summary>CR_PROP_CAFORWARDCROSSCERTSTATE.</summary>
        CaForwardCrossCertState = 37,

        /// <summary>CR_PROP_CABACKWARDCROSSCERTSTATE.</summary>
        CaBackwardCrossCertState = 38,
    }
}
