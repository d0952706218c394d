namespace CertificateService.BusinessEntities
{
    /// <summary>
    /// Disposition of a request row, the int column Request.Disposition (Request.DBDisposition
    /// wraps it). The numbers are the certsrv DB_DISP_* values, which the sources also query as
    /// raw literals (9, 10, 20, 21, 30). Names that the sources use for one state share its value.
    /// </summary>
    public enum DBDispositionId
    {
        /// <summary>No request row: the value FirstOrDefault gives over the int column.</summary>
        NotFound = 0,

        /// <summary>DB_DISP_ACTIVE: received and saved, not yet parsed.</summary>
        IncompleteRequest = 8,

        /// <summary>DB_DISP_PENDING: waits for an officer (or for a valid licence).</summary>
        Pending = 9,
        PendingFirst = Pending,
        RenewPending = Pending,

        /// <summary>Approved by the policies, waiting in the queue for an issuing key (IssueApprovedQueueTransaction reads 10).</summary>
        Granted = 10,
        WaitingIssuingOverriden = Granted,
        WaitingIssuingExtendend = Granted,

        /// <summary>DB_DISP_FOREIGN: a certificate imported from outside this CA.</summary>
        ExternallySupplied = 12,

        /// <summary>DB_DISP_CA_CERT: the authority's own self-signed certificate; stays out of the issued log.</summary>
        RequestInQueue = 15,

        /// <summary>DB_DISP_ISSUED.</summary>
        Issued = 20,
        RequestIssued = Issued,

        /// <summary>DB_DISP_REVOKED (also a certificate on hold).</summary>
        Revoked = 21,

        /// <summary>Never stored by this library.</summary>
        KeyCompromise = 22,

        /// <summary>DB_DISP_ERROR: processing failed.</summary>
        Failed = 30,

        /// <summary>DB_DISP_DENIED.</summary>
        Denied = 31,

        /// <summary>The encoded request could not be parsed; a resubmission parses it again.</summary>
        ParseFailedFatal = 32,
    }
}
