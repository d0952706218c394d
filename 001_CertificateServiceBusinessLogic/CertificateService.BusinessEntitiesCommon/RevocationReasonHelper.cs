/*
 * Maps each revocation reason to a Reason holding its English display name. GetDictionary builds a
 * new dictionary and new Reason objects on every call, so a caller may change the result without
 * affecting other callers.
 */
using System.Collections.Generic;
using CertificateService.BusinessEntities;

namespace CertificateService.BusinessEntitiesCommon
{
    /// <summary>
    /// Display names of the revocation reasons, one entry per value; they seed the RevReasons
    /// table (SetRevocationReasonTransaction).
    /// </summary>
    public static class RevocationReasonHelper
    {
        /// <summary>
        /// Returns a new dictionary on each call.
        /// </summary>
        public static IDictionary<RevocationReason, RevocationReasonHelper.Reason> GetDictionary()
        {
            // Eight entries, each key once. Collection initializers call Add, so a repeated key
            // here would throw ArgumentException on every call.
            return new Dictionary<RevocationReason, Reason>
            {
                { RevocationReason.ACMRC_Unhold, new Reason("Released from hold") },
                { RevocationReason.ACMRC_Unspecified, new Reason("Unspecified") },
                { RevocationReason.ACMRC_KeyCompromise, new Reason("Key compromise") },
                { RevocationReason.ACMRC_CACompromise, new Reason("CA compromise") },
                { RevocationReason.ACMRC_AffiliationChanged, new Reason("Affiliation changed") },
                { RevocationReason.ACMRC_Superseded, new Reason("Superseded") },
                { RevocationReason.ACMRC_CessationOfOperation, new Reason("Cessation of operation") },
                { RevocationReason.ACMRC_CertificateHold, new Reason("Certificate hold") },
            };
        }

        public class Reason
        {
            /// <summary>
            /// Internal, so code outside this assembly can read Name but cannot make new reasons.
            /// </summary>
            internal Reason(string name)
            {
                this.Name = name;
            }

            public string Name { get; private set; }
        }
    }
}
