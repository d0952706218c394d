// Stand-in for the outside library CryptoPro.ComTypes (not available here): only the members the sources call.
using System;

namespace CryptoPro.ComTypes
{
    /// <summary>
    /// Usages of a CA key: stored on SigningCert.KeyUsage (column UsingStatus, queried with a
    /// bit mask) and kept by the key service per registration. The sources name each bit in
    /// several ways; every name of one bit is one value.
    /// </summary>
    [Flags]
    public enum AuthorityKeyUsage
    {
        None = 0,

        /// <summary>The key signs certificates.</summary>
        CertificateSigning = 0x1,
        SignCert = CertificateSigning,
        Certificate = CertificateSigning,
        CertSign = CertificateSigning,
        CRT_CERT_SIGN = CertificateSigning,

        /// <summary>The key signs CRLs.</summary>
        CrlSigning = 0x2,
        Crl = CrlSigning,
        RevocationListSign = CrlSigning,
        CRT_CRL_SIGN = CrlSigning,

        /// <summary>
        /// The key may sign only its own (self-signed) certificate: a new key of a renewal
        /// (RenewingRequestTransaction stores 4 on the placeholder row).
        /// </summary>
        PublicKeyEncipherment = 0x4,
        CRT_DIGITAL_SIGNATURE = PublicKeyEncipherment,
    }
}
