// Stand-in for the outside library CryptoPro.Configuration (not available here): who may supply a value that a certificate template leaves open.
using System;

namespace CryptoPro.Configuration
{
    /// <summary>
    /// Who may supply a value of a template item (validity period, dates) in the request
    /// attributes (CpRaCertPeriod, CpRaStartDate...). None: the template alone decides.
    /// </summary>
    [Flags]
    public enum RoleList
    {
        None = 0,

        /// <summary>The requester (user).</summary>
        User = 0x1,

        /// <summary>The registration authority operator.</summary>
        Operator = 0x2,

        Any = User | Operator,
    }
}
