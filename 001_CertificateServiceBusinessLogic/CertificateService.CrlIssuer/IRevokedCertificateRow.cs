/*
 * One revoked or released certificate as read into a CRL entry; its serial number comes
 * little-endian.
 */
using System;
using CertificateService.BusinessEntities;

namespace CertificateService.CrlIssuer
{
    public interface IRevokedCertificateRow
    {
        DBDispositionId DBDisposition { get; }
        byte[] GetSerialNumber();
        DateTimeOffset NotAfter { get; }
        DateTimeOffset RevocationDate { get; }
        int RevokedReason { get; }
        DateTimeOffset RevokedWhen { get; }
    }
}
