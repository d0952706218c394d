// Stand-in for the outside library CryptoPro.Configuration (not available here): the "flags:" prefix of a publication URL pattern.
using System;

namespace CryptoPro.Configuration
{
    /// <summary>
    /// The "flags:" prefix of a publication URL pattern (CRLPublicationURLs,
    /// CACertPublicationURLs), with the certsrv CSURL_* bits; a pattern belongs to every group
    /// whose bit its prefix carries.
    /// </summary>
    [Flags]
    public enum UrlPrefix
    {
        /// <summary>CSURL_SERVERPUBLISH: the server writes the base CRL here.</summary>
        CertIssuedCrlEntry = 0x1,

        /// <summary>CSURL_SERVERPUBLISH in CACertPublicationURLs: the server writes the CA certificate here.</summary>
        LdapUrlPrefix = CertIssuedCrlEntry,

        /// <summary>CSURL_ADDTOCERTCDP: goes into the CDP (CRL URLs) or the AIA caIssuers (CA certificate URLs) of issued certificates.</summary>
        CertCdpEntry = 0x2,

        /// <summary>CSURL_ADDTOFRESHESTCRL: goes into the Freshest CRL extension of base CRLs.</summary>
        FreshestCrlEntry = 0x4,

        /// <summary>CSURL_ADDTOCRLCDP: goes into the CDP extension of CRLs.</summary>
        CrlCdpEntry = 0x8,

        /// <summary>CSURL_ADDTOCERTOCSP: goes into the AIA OCSP entries of issued certificates.</summary>
        OcspEntry = 0x20,

        /// <summary>CSURL_SERVERPUBLISHDELTA: the server writes the delta CRL here.</summary>
        DeltaCrlEntry = 0x40,

        /// <summary>CSURL_ADDTOIDP: goes into the Issuing Distribution Point extension of CRLs.</summary>
        CertIssuedIdpEntry = 0x80,
    }
}
