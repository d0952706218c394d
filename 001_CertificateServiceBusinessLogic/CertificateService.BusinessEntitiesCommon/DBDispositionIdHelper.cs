using System.Collections.Generic;
using CertificateService.BusinessEntities;

namespace CertificateService.BusinessEntitiesCommon
{
    /// <summary>
    /// Display names of the request dispositions, one entry per stored value; they seed the
    /// ReqDispositions table (SetReqDesposionTransaction).
    /// </summary>
    public static class DBDispositionIdHelper
    {
        /// <summary>
        /// Returns a new dictionary on each call. Names that alias one value (RequestIssued and
        /// Issued, for example) give one entry. NotFound (no row) and KeyCompromise are never
        /// stored in Request.Disposition and have no entry.
        /// </summary>
        public static IDictionary<DBDispositionId, DBDispositionIdHelper.Disposition> GetDictionary()
        {
            return new Dictionary<DBDispositionId, Disposition>
            {
                { DBDispositionId.IncompleteRequest, new Disposition("No certificate", "Incomplete request") },
                { DBDispositionId.Pending, new Disposition("No certificate", "Pending") },
                { DBDispositionId.Granted, new Disposition("No certificate", "Approved, waiting for issue") },
                { DBDispositionId.ExternallySupplied, new Disposition("Foreign certificate", "Imported") },
                { DBDispositionId.RequestInQueue, new Disposition("Authority certificate", "Authority certificate") },
                { DBDispositionId.Issued, new Disposition("Issued", "Issued") },
                { DBDispositionId.Revoked, new Disposition("Revoked", "Issued") },
                { DBDispositionId.Failed, new Disposition("No certificate", "Failed") },
                { DBDispositionId.Denied, new Disposition("No certificate", "Denied") },
                { DBDispositionId.ParseFailedFatal, new Disposition("No certificate", "Request could not be parsed") },
            };
        }

        public class Disposition
        {
            internal Disposition(string certStatusName, string reqStatusName)
            {
                this.CertStatusName = certStatusName;
                this.ReqStatusName = reqStatusName;
            }

            /// <summary>Status of the certificate while the request is in this disposition.</summary>
            public string CertStatusName { get; private set; }

            /// <summary>Status of the request itself.</summary>
            public string ReqStatusName { get; private set; }
        }
    }
}
