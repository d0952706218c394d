namespace CertificateService.Security
{
    using System;

    /// <summary>
    /// Enumeration Pki security services rights
    /// on the basis of ISO/IEC 10181-3 Security Framework.
    /// </summary>
    [Flags]
    public enum PkiServiceRights
    {
        /// <summary> 
        /// Administration rights.
        /// </summary>
        Admin = 1 << 0,

        /// <summary>
        /// Officer rights.
        /// </summary>
        Officer = 1 << 1,

        /// <summary>
        /// Read-only rights.
        /// </summary>
        Read = 1 << 8,

        /// <summary>
        /// Enrollment rights.
        /// </summary>
        Enroll = 1 << 9
    }
}
