namespace CertificateService.BusinessEntities
{
    /// <summary>
    /// Outcome reported to the caller of a request or status call (IssuingCertScript.RegDisposition,
    /// the switch of CmcResponseBuilder), with the certsrv CR_DISP_* numbers.
    /// </summary>
    public enum ReqDispositionId
    {
        /// <summary>CR_DISP_INCOMPLETE: no outcome was obtained (GetCertificateStatusTransaction before it completes).</summary>
        CertRequestTooOld = 0,

        /// <summary>CR_DISP_ERROR: the request gave no certificate (denied or failed).</summary>
        Failed = 1,

        /// <summary>CR_DISP_ISSUED: completed with a certificate.</summary>
        Issued = 3,
        Success = Issued,

        /// <summary>CR_DISP_UNDER_SUBMISSION: pending.</summary>
        CertReqPending = 5,
    }
}
