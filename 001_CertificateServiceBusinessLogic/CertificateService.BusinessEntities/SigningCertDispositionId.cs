namespace CertificateService.BusinessEntities
{
    /// <summary>
    /// State of a CA certificate, CRL or cross certificate (the CR_PROP_*STATE properties) and the
    /// answer of IsValidCertificateTransaction, with the certsrv CA_DISP_* numbers those
    /// properties and ICertAdmin.IsValidCertificate use. The sources give several names to some
    /// states; each state is one value.
    /// </summary>
    public enum SigningCertDispositionId
    {
        /// <summary>CA_DISP_INCOMPLETE: no certificate at this version.</summary>
        New = 0,

        /// <summary>CA_DISP_ERROR.</summary>
        Error = 1,

        /// <summary>CA_DISP_REVOKED (for a CA certificate also a chain or policy check that failed).</summary>
        Revoked = 2,
        CertRevoked = Revoked,
        RevokedOrExpired = Revoked,

        /// <summary>CA_DISP_VALID.</summary>
        Valid = 3,
        Good = Valid,

        /// <summary>
        /// CA_DISP_INVALID: a CA certificate outside its validity period, or, for
        /// IsValidCertificate, a certificate this CA did not issue.
        /// </summary>
        CertExpired = 4,
        NotFound = CertExpired,

        /// <summary>CA_DISP_UNDER_SUBMISSION: not valid yet.</summary>
        NotValidYet = 5,

        /// <summary>The version was removed from the repository (no CA_DISP_* counterpart).</summary>
        RemovedFromRepository = 6,
    }
}
