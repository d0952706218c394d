/*
 * Enumerates parameter identifiers, grouped by blank lines into related sets such as request, CRL
 * publication, key, backup and row-deletion details. Members take default sequential values, so
 * inserting one in the middle shifts the numeric value of every later member.
 */
namespace CertificateService.BusinessLogic
{
    public enum LogParam
    {
        RequestId,
        SerialNumber,
        Reason,
        NextUpdate,

        PubBase,
        PubDelta,
        BaseCrl,
        CrlNumber,

        KeyContainer,
        NextPublish,
        PublishUrls,

        Name,
        Type,
        Parameters,
        Data,
        Attributes,

        BackupType,
        DatabaseHash,
        PrivateKeyUsageCount,
        CACertificateHash,
        CAPublicKeyHash,
        SecurityDescriptor,

        Certificate,

        Filter,

        Requester,

        Disposition,

        Ski,

        Subject,

        What,
        Value,
        Node,
        Entry,
        Property,

        Index,

        KraHashes,

        CertificateHash,

        ValidFrom, 
        ValidTo,

        TableId,
        RowsDeleted,

        KeyIndex,

        Authority
    }
}
