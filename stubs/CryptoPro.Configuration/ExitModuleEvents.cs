// Stand-in for the outside library CryptoPro.Configuration (not available here): only the members the sources call.
using System;

namespace CryptoPro.Configuration
{
    /// <summary>
    /// Events an exit module subscribes to (the mask returned by IExitModule.Initialize) and is
    /// notified of, with the certsrv EXITEVENT_* bits.
    /// </summary>
    [Flags]
    public enum ExitModuleEvents
    {
        /// <summary>EXITEVENT_INVALID: nothing to notify.</summary>
        NoExecute = 0x0,

        /// <summary>EXITEVENT_CERTISSUED.</summary>
        CertIssued = 0x1,

        /// <summary>EXITEVENT_CERTPENDING: the policies approved the request (or set it pending) and it awaits issuing.</summary>
        RequestApproved = 0x2,

        /// <summary>EXITEVENT_CERTDENIED: the request was denied.</summary>
        CertDenied = 0x4,
        RequestDenied = CertDenied,

        /// <summary>EXITEVENT_CERTREVOKED.</summary>
        CertRevoked = 0x8,

        /// <summary>EXITEVENT_CERTRETRIEVEPENDING: an issued certificate was retrieved.</summary>
        CertRetrievePending = 0x10,

        /// <summary>EXITEVENT_CRLISSUED.</summary>
        CRLIssued = 0x20,
    }
}
