namespace CertificateService.BusinessEntities
{
    /// <summary>
    /// Table of a DeleteRowTransaction call, with the certsrv CVRC_TABLE_* numbers that
    /// ICertAdmin2.DeleteRow takes.
    /// </summary>
    public enum TableId
    {
        /// <summary>CVRC_TABLE_REQCERT.</summary>
        Requests = 0x0,

        /// <summary>CVRC_TABLE_EXTENSIONS.</summary>
        Extensions = 0x3000,

        /// <summary>CVRC_TABLE_ATTRIBUTES.</summary>
        Attributes = 0x4000,

        /// <summary>CVRC_TABLE_CRL.</summary>
        Crl = 0x5000,
    }
}
