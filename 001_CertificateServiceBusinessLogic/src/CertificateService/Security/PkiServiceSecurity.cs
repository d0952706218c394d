using System;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CertificateService.Security
{
    /// <summary>
    /// Represents the PkiService specific security and audit properties for an entry.
    /// </summary>
    public sealed class PkiServiceSecurity : CommonObjectSecurity
    {
        /// <summary>
        /// Initializes a new instance of the PkiServiceSecurity class.
        /// </summary>
        /// <param name="rawSecurityDescriptor">Binary security descriptor.</param>
        public PkiServiceSecurity(Byte[] rawSecurityDescriptor)
            : base(false)
        {
            // Builds the security object from a binary descriptor. A malformed byte array makes
            // the base class throw here.
            SetSecurityDescriptorBinaryForm(rawSecurityDescriptor);
        }

        /// <summary>
        /// Initializes a new instance of the PkiServiceSecurity class.
        /// </summary>
        /// <param name="sddlSecurityDescriptor">Security descriptor string in SDDL format.</param>
        public PkiServiceSecurity(String sddlSecurityDescriptor)
            : base(false)
        {
            // Builds the same object from SDDL text, so a stored or configured descriptor can be
            // written as a string.
            SetSecurityDescriptorSddlForm(sddlSecurityDescriptor);
        }

        /// <summary>
        /// Gets the type of the rights the PkiServiceAccessRule class controls.
        /// </summary>
        public override Type AccessRightType
        {
            get
            {
                return typeof(PkiServiceRights);
            }
        }

        /// <summary>
        /// Gets the type of the PkiServiceAccessRule class, which represents a discretionary
        /// access control list (DACL) access control entry (ACE).
        /// </summary>
        public override Type AccessRuleType
        {
            get
            {
                return typeof(PkiServiceAccessRule);
            }
        }

        /// <summary>
        /// Audit rules are not supported.
        /// </summary>
        public override Type AuditRuleType
        {
            get
            {
                // Audit rules are not supported, so code that asks the base class for audit rule
                // types fails here rather than creating the wrong rule type.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Creates a new PkiServiceAccessRule init class.
        /// </summary>
        /// <param name="identityReference">The identity to which the ace applies.</param>
        /// <param name="accessMask">The access mask to use.</param>
        /// <param name="isInherited"><b>true</b>, if the rule is inherited; otherwise, <b>false</b>.</param>
        /// <param name="inheritanceFlags">The inheritance flags.</param>
        /// <param name="propagationFlags">The propagation flags.</param>
        /// <param name="type">The access control type.</param>
        /// <returns>The new PkiServiceAccessRule instance.</returns>
        public override AccessRule AccessRuleFactory(IdentityReference identityReference, Int32 accessMask, Boolean isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
        {
            // The base class calls this while reading ACEs out of the descriptor. The inheritance
            // arguments are dropped, so every rule it returns is non-inherited with no inheritance
            // or propagation flags. A mask with bits outside 0x303 makes the rule constructor
            // throw.
            return new PkiServiceAccessRule(identityReference, (PkiServiceRights)accessMask, type);
        }

        /// <summary>
        /// Audit rules are not supported.
        /// </summary>
        /// <param name="identityReference">The identity to which the ace applies.</param>
        /// <param name="accessMask">The access mask to use.</param>
        /// <param name="isInherited"><b>true</b>, if the rule is inherited; otherwise, <b>false</b>.</param>
        /// <param name="inheritanceFlags">The inheritance flags.</param>
        /// <param name="propagationFlags">The propagation flags.</param>
        /// <param name="flags">The type of activity to audit.</param>
        /// <returns>Never returns.</returns>
        public override AuditRule AuditRuleFactory(IdentityReference identityReference, Int32 accessMask, Boolean isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Adds a new access rule.
        /// </summary>
        /// <param name="rule">The PkiServiceAccessRule instance to add.</param>
        public void AddAccessRule(PkiServiceAccessRule rule)
        {
            // These typed wrappers restrict callers to PkiServiceAccessRule, so the DACL never
            // receives rules of another type.
            base.AddAccessRule(rule);
        }

        /// <summary>
        /// Removes access rules that contain the same identity and access control type as the specified rule.
        /// </summary>
        /// <param name="rule">The PkiServiceAccessRule instance that specifies the access rule to remove.</param>
        /// <returns><b>True</b> if successfully removed; otherwise, <b>false</b>.</returns>
        public Boolean RemoveAccessRule(PkiServiceAccessRule rule)
        {
            try
            {
                return base.RemoveAccessRule(rule);
            }
            catch (NotImplementedException)
            {
                // Mono не реализует частичное удаление прав: оставшиеся права записываются заново.
                int kept = GetAccessRules(true, false, rule.IdentityReference.GetType()).OfType<PkiServiceAccessRule>()
                    .Where(r => r.IdentityReference.Equals(rule.IdentityReference) && r.AccessControlType == rule.AccessControlType)
                    .Aggregate(0, (mask, r) => mask | (int)r.PkiServiceRights) & ~(int)rule.PkiServiceRights;
                base.RemoveAccessRuleAll(rule);
                if (kept != 0) base.AddAccessRule(new PkiServiceAccessRule(rule.IdentityReference, (PkiServiceRights)kept, rule.AccessControlType));
                return true;
            }
        }

        /// <summary>
        /// Removes all matching access rules that are contained in the DACL.
        /// </summary>
        /// <param name="rule">The PkiServiceAccessRule instance that specifies the access rule to remove.</param>
        public void RemoveAccessRuleAll(PkiServiceAccessRule rule)
        {
            base.RemoveAccessRuleAll(rule);
        }

        /// <summary>
        /// Removes the access rule that exactly matches the specified rule.
        /// </summary>
        /// <param name="rule">The PkiServiceAccessRule instance that specifies the access rule to remove.</param>
        public void RemoveAccessRuleSpecific(PkiServiceAccessRule rule)
        {
            base.RemoveAccessRuleSpecific(rule);
        }

        /// <summary>
        /// Removes all access rules for the identity of the specified rule and then adds the rule.
        /// </summary>
        /// <param name="rule">The PkiServiceAccessRule instance that specifies the access rule to reset.</param>
        public void ResetAccessRule(PkiServiceAccessRule rule)
        {
            // Reset removes every rule for the rule's identity before adding it. Set replaces only
            // rules of the same access control type.
            base.ResetAccessRule(rule);
        }

        /// <summary>
        /// Sets the specified access rule.
        /// </summary>
        /// <param name="rule">The PkiServiceAccessRule instance that specifies the access rule to set.</param>
        public void SetAccessRule(PkiServiceAccessRule rule)
        {
            base.SetAccessRule(rule);
        }
    }
}
