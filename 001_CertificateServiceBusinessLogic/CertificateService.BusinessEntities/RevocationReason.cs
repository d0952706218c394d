namespace CertificateService.BusinessEntities
{
    /// <summary>
    /// Revocation reason of a certificate, the int columns Request.RevokedReason,
    /// PendingRevocationReason and UnholdReason: the CRL reason codes of RFC 5280 (5.3.1), as
    /// certsrv's CRL_REASON_* take them, plus -1 (certsrv's MAXDWORD) for a certificate released
    /// from hold (RevokeCertificateTransaction stores -1 on unhold and reads an UnholdReason of -1
    /// as "back to issued"; a delta CRL lists such rows as removeFromCRL).
    /// </summary>
    public enum RevocationReason
    {
        ACMRC_Unhold = -1,
        ACMRC_Unspecified = 0,
        ACMRC_KeyCompromise = 1,
        ACMRC_CACompromise = 2,
        ACMRC_AffiliationChanged = 3,
        ACMRC_Superseded = 4,
        ACMRC_CessationOfOperation = 5,
        ACMRC_CertificateHold = 6,
    }
}
