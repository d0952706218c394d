using System;

namespace CertificateService.BusinessEntities
{
    /// <summary>
    /// Publication state of a CRL, the int column Crl.PublishInfo, as flag bits ORed in by
    /// PublishCrlsTransaction. The bits are certsrv's CRL publish status bits (CPF_*), the values
    /// CR_PROP_BASECRLPUBLISHSTATUS and CR_PROP_DELTACRLPUBLISHSTATUS report.
    /// </summary>
    [Flags]
    public enum CrlPublishIndications
    {
        /// <summary>CPF_COMPLETE: every publication step succeeded.</summary>
        CR_PUB_POSTPUBLISH = 0x4,

        /// <summary>CPF_CASTORE_ERROR: installing the CRL into the certificate store failed.</summary>
        CR_PUB_PUBLISHERROR = 0x10,

        /// <summary>CPF_BADURL_ERROR: a publication URL is not a file location.</summary>
        CR_PUB_BADURLFORMAT = 0x20,

        /// <summary>CPF_FILE_ERROR: writing the CRL to a file location failed.</summary>
        CR_PUB_FILECOPYERROR = 0x200,

        /// <summary>CPF_POSTPONED_BASE_FILE_ERROR: a delta CRL whose base CRL failed to be written to a file.</summary>
        CR_PUB_DSBELOWBASE = 0x2000,
    }
}
