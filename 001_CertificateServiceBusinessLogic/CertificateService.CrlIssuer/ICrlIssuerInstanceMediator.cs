/*
 * Everything CrlProductionLine asks of the CA instance: settings, clock, CRL numbering, stored
 * CRLs, revoked-certificate lists and signing. Building a CRL thus needs no direct access to
 * storage or keys.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Security.Cryptography.Pkcs;

namespace CertificateService.CrlIssuer
{
    public interface ICrlIssuerInstanceMediator
    {
        ICrlRow CreateCrlTableRow();
        bool IsDeltaEnabled();
        bool IsManualPublication();
        bool IsNextPublishDisabled();
        ICACertificateInfo QueryCACertificate();
        int QueryCAVersion();
        TimeSpan QueryClockSkew();
        TimeSpan QueryCrlOverlapPeriod(bool delta);
        TimeSpan QueryCrlValidityPeriod(bool delta);
        DateTimeOffset QueryCurrentTime();
        StringCollection QueryFreshestCrlEntryList();
        StringCollection QueryIdpEntryList();
        ICrlRow QueryLastBaseCrl();
        ICrlRow QueryLastCrl(bool delta);
        int QueryNextCrlNumber();
        ICrlRow QueryOldestUnexpiredBaseCrl();
        StringCollection QueryPublishedCrlLocationList(bool delta);
        /// <summary>
        /// For a delta, rows whose disposition is not Revoked are listed with reason 8
        /// (removeFromCRL).
        /// </summary>
        Collection<IRevokedCertificateRow> QueryRevokedCertificateList(bool delta);
        AlgorithmIdentifier QuerySignatureAlgorithm();
        /// <summary>
        /// Gets the DER-encoded TBSCertList and returns the signed, encoded CRL that
        /// CrlProductionLine stores with SetRawCrl.
        /// </summary>
        byte[] SignAndEncode(byte[] encodedToBeSigned);
    }
}
