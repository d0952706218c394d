using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CertificateService.Security
{
    /// <summary>
    /// Provides methods to create sets of rights and access rules that can be used to determine whether
    /// to interfere the operation a principal can perform on an securable object.
    /// </summary>
    public class PkiServiceAccessRule : AccessRule
    {
        /// <summary>
        /// Initializes a new instance of the PkiServiceAccessRule class.
        /// </summary>
        /// <param name="identity">The identity to which the ace applies.</param>
        /// <param name="pkiServiceRights">Pki service specefic access rights.</param>
        /// <param name="type">Access control type.</param>
        public PkiServiceAccessRule(IdentityReference identity, PkiServiceRights pkiServiceRights, AccessControlType type)
            : base(identity, AccessMaskFromRights(pkiServiceRights, type), false, InheritanceFlags.None, PropagationFlags.None, type)
        {
        }

        /// <summary>
        /// Initializes a new instance of the PkiServiceAccessRule class.
        /// </summary>
        /// <param name="identity">The identity to which the ace applies.</param>
        /// <param name="pkiServiceRights">Pki service specefic access rights.</param>
        /// <param name="type">Access control type.</param>
        public PkiServiceAccessRule(String identity, PkiServiceRights pkiServiceRights, AccessControlType type)
            : this(new NTAccount(identity), pkiServiceRights, type)
        {
        }

        /// <summary>
        /// Gets pki service specific access rights.
        /// </summary>
        public PkiServiceRights PkiServiceRights
        {
            get
            {
                return RightsFromAccessMask(AccessMask);
            }
        }

        /// <summary>
        /// Accepts only bits inside 0x303, so 0x301 passes and 0x004 throws. Negative values are
        /// rejected before the cast to UInt32 could turn them into large positive masks. The
        /// control type does not affect the mask.
        /// </summary>
        private static Int32 AccessMaskFromRights(PkiServiceRights pkiServiceRights, AccessControlType controlType)
        {
            const UInt32 fullAccess = 0x303;

            if (pkiServiceRights < 0 || (((UInt32)pkiServiceRights) & ~fullAccess) != 0)
            {
                const String errorMessage = "Некорректная комбинация прав доступа";
                throw new ArgumentOutOfRangeException("pkiServiceRights", pkiServiceRights, errorMessage);
            }
            return (Int32)pkiServiceRights;
        }

        /// <summary>
        /// The mask is cast back without checking, so bits outside the PkiServiceRights values come
        /// back as they are.
        /// </summary>
        private static PkiServiceRights RightsFromAccessMask(Int32 accessMask)
        {
            return (PkiServiceRights)accessMask;
        }
    }
}
