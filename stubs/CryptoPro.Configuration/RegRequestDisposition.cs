// Stand-in for the outside library CryptoPro.Configuration (not available here): the policy setting "RequestDisposition".
using System;

namespace CryptoPro.Configuration
{
    /// <summary>
    /// The policy setting "RequestDisposition" (also CARequestDisposition), with the certsrv
    /// REQDISP_* numbers: a base disposition in the low byte and the set-aside (pending first) flag.
    /// </summary>
    [Flags]
    public enum RegRequestDisposition
    {
        /// <summary>REQDISP_PENDING.</summary>
        Pending = 0x0,

        /// <summary>REQDISP_ISSUE.</summary>
        Issue = 0x1,

        /// <summary>REQDISP_DENY.</summary>
        Reject = 0x2,
        Failed = Reject,

        /// <summary>REQDISP_MASK: the bits of the base disposition.</summary>
        BaseDispositions = 0xff,

        /// <summary>REQDISP_PENDINGFIRST: a new request goes to pending whatever the base.</summary>
        SetAsidePending = 0x100,
    }
}
