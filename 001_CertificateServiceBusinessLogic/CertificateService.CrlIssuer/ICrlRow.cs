/*
 * One stored CRL: CrlProductionLine sets its number, times, entry count and encoded CRL, then
 * calls AcceptChanges.
 */
using System;
using CertificateService.BusinessEntities;

namespace CertificateService.CrlIssuer
{
    public interface ICrlRow
    {
        void AcceptChanges();
        int Count { get; set; }
        int CrlNumber { get; set; }
        DateTimeOffset? Effective { get; set; }
        byte[] GetRawCrl();
        DateTimeOffset? LastPublished { get; set; }
        /// <summary>
        /// For a delta, the number of the base CRL it was built against; zero for a base CRL.
        /// </summary>
        int MinBase { get; set; }
        DateTimeOffset NextPublish { get; set; }
        DateTimeOffset NextUpdate { get; set; }
        /// <summary>
        /// Set to the publish time plus the clock skew.
        /// </summary>
        DateTimeOffset PropagationComplete { get; set; }
        int PublishAttempts { get; set; }
        string PublishError { get; set; }
        CrlPublishIndications PublishInfo { get; set; }
        int PublishStatusCode { get; set; }
        Guid RowId { get; set; }
        void SetRawCrl(byte[] rawCrl);
        DateTimeOffset ThisPublish { get; set; }
        DateTimeOffset ThisUpdate { get; set; }
    }
}
