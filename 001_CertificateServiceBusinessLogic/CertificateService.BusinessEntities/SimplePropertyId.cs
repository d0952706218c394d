namespace CertificateService.BusinessEntities
{
    /// <summary>
    /// Simple (non-array) CA properties served by GetCAPropertyTransaction, with the certsrv
    /// CR_PROP_* number of the property each one returns.
    /// </summary>
    public enum SimplePropertyId
    {
        /// <summary>CR_PROP_FILEVERSION: version of this assembly.</summary>
        CertServFileVersion = 1,

        /// <summary>CR_PROP_PRODUCTVERSION.</summary>
        ProductVersion = 2,

        /// <summary>CR_PROP_EXITDESCRIPTION (indexed).</summary>
        ExitModules = 4,

        /// <summary>CR_PROP_POLICYDESCRIPTION (indexed here).</summary>
        PolicyModules = 5,

        /// <summary>CR_PROP_CANAME: the call returns the authority's simple name.</summary>
        Certtype = 6,

        /// <summary>CR_PROP_SANITIZEDCANAME.</summary>
        SanitizedName = 7,

        /// <summary>CR_PROP_SHAREDFOLDER.</summary>
        SharedFolder = 8,

        /// <summary>CR_PROP_PARENTCA.</summary>
        ParentCA = 9,

        /// <summary>CR_PROP_CASIGCERT.</summary>
        CaCertificate = 12,

        /// <summary>CR_PROP_CASIGCERTCHAIN.</summary>
        CaCertificateChain = 13,

        /// <summary>CR_PROP_BASECRL: the newest base CRL of a signing certificate.</summary>
        ResCrlFilePath = 17,
        CaCurCrl = ResCrlFilePath,

        /// <summary>CR_PROP_DELTACRL: the newest delta CRL of a signing certificate.</summary>
        ResDeltaCrlFilePath = 18,
        CaCurDCrl = ResDeltaCrlFilePath,

        /// <summary>CR_PROP_DNSNAME: the CA server's DNS name.</summary>
        CaServerName = 22,

        /// <summary>CR_PROP_BASECRLPUBLISHSTATUS: the CrlPublishIndications of the newest base CRL.</summary>
        CrlState = 30,

        /// <summary>CR_PROP_DELTACRLPUBLISHSTATUS: the CrlPublishIndications of the newest delta CRL.</summary>
        DeltaCrlState = 31,

        /// <summary>CR_PROP_CASIGCERTCRLCHAIN.</summary>
        CaCertificateCrlChain = 32,

        /// <summary>CR_PROP_CACERTSTATUSCODE: the status code of the signing certificate check.</summary>
        CaCertState = 34,

        /// <summary>CR_PROP_CAFORWARDCROSSCERT.</summary>
        CaForwardCrossCert = 35,

        /// <summary>CR_PROP_CABACKWARDCROSSCERT.</summary>
        CaBackwardCrossCert = 36,

        /// <summary>CR_PROP_SANITIZEDCASHORTNAME.</summary>
        SanitizedShortName = 40,

        /// <summary>Whether the configured settings differ from the running ones (no CR_PROP_* counterpart).</summary>
        RestartRequired = 1000,
    }
}
