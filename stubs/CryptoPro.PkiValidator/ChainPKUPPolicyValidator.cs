// Stand-in for the outside library CryptoPro.PkiValidator (not available here): chain status and private key usage period (2.5.29.16) checks over a built X509Chain.
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.CertEncode;

namespace CryptoPro.PkiValidator
{
    /// <summary>
    /// Verifies a built chain: the status of its elements, less what the verification flags
    /// ignore, and the private key usage periods: the end certificate's key must be usable now,
    /// and each issuer's key must have been usable when it issued the certificate below it.
    /// </summary>
    public class ChainPKUPPolicyValidator
    {
        private const int CERT_E_EXPIRED = unchecked((int)0x800B0101);
        private const int CERT_E_VALIDITYPERIODNESTING = unchecked((int)0x800B0102);
        private const int CERT_E_CRITICAL = unchecked((int)0x800B0105);
        private const int CERT_E_UNTRUSTEDROOT = unchecked((int)0x800B0109);
        private const int CERT_E_CHAINING = unchecked((int)0x800B010A);
        private const int TRUST_E_FAIL = unchecked((int)0x800B010B);
        private const int CERT_E_REVOKED = unchecked((int)0x800B010C);
        private const int CERT_E_WRONG_USAGE = unchecked((int)0x800B0110);
        private const int CERT_E_INVALID_POLICY = unchecked((int)0x800B0113);
        private const int CERT_E_INVALID_NAME = unchecked((int)0x800B0114);
        private const int TRUST_E_CERT_SIGNATURE = unchecked((int)0x80096004);
        private const int TRUST_E_BASIC_CONSTRAINTS = unchecked((int)0x80096019);
        private const int CRYPT_E_NO_REVOCATION_CHECK = unchecked((int)0x80092012);
        private const int CRYPT_E_REVOCATION_OFFLINE = unchecked((int)0x80092013);

        private const X509ChainStatusFlags RevocationUnknown =
            X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation;

        private readonly X509Chain chain;

        private VerificationStatus verificationStatus = new VerificationStatus(0, null);

        public ChainPKUPPolicyValidator(X509Chain chain)
        {
            if (chain == null)
            {
                throw new ArgumentNullException("chain");
            }

            this.chain = chain;
        }

        /// <summary>
        /// The end certificate is neither status- nor period-checked.
        /// </summary>
        public bool SkipEndCert { get; set; }

        /// <summary>
        /// Read the status of each element (so end-, CA- and root-only flags apply per element)
        /// instead of the chain's summary status.
        /// </summary>
        public bool UseExtraStatus { get; set; }

        public VerificationStatus VerificationStatus
        {
            get { return this.verificationStatus; }
        }

        public bool Verify(X509VerificationFlags flags)
        {
            X509ChainElement[] elements = this.chain.ChainElements.Cast<X509ChainElement>().ToArray();
            if (elements.Length == 0)
            {
                return this.Fail(CERT_E_CHAINING, "Цепочка сертификатов не построена");
            }

            int first = this.SkipEndCert ? 1 : 0;
            if (this.UseExtraStatus)
            {
                for (int i = first; i < elements.Length; i++)
                {
                    X509ChainStatusFlags ignored = Ignored(flags, i == 0, i == elements.Length - 1);
                    foreach (X509ChainStatus status in elements[i].ChainElementStatus)
                    {
                        if ((status.Status & ~ignored) != X509ChainStatusFlags.NoError)
                        {
                            return this.Fail(ToHResult(status.Status & ~ignored), status.StatusInformation);
                        }
                    }
                }
            }
            else
            {
                X509ChainStatusFlags ignored = Ignored(flags, true, true);
                foreach (X509ChainStatus status in this.chain.ChainStatus)
                {
                    if ((status.Status & ~ignored) != X509ChainStatusFlags.NoError)
                    {
                        return this.Fail(ToHResult(status.Status & ~ignored), status.StatusInformation);
                    }
                }
            }

            if (first == 0 && !IsKeyUsable(elements[0].Certificate, DateTimeOffset.UtcNow))
            {
                return this.Fail(CERT_E_EXPIRED, "Срок действия закрытого ключа сертификата истек или не наступил");
            }

            for (int i = 1; i < elements.Length; i++)
            {
                if (!IsKeyUsable(elements[i].Certificate, new DateTimeOffset(elements[i - 1].Certificate.NotBefore.ToUniversalTime())))
                {
                    return this.Fail(CERT_E_VALIDITYPERIODNESTING, "Сертификат выпущен вне срока действия закрытого ключа издателя");
                }
            }

            this.verificationStatus = new VerificationStatus(0, null);
            return true;
        }

        private static bool IsKeyUsable(X509Certificate2 certificate, DateTimeOffset time)
        {
            X509Extension extension = certificate.Extensions[X509PrivateKeyUsagePeriodExtension.PrivateKeyUsagePeriodOid];
            if (extension == null)
            {
                return true;
            }

            var period = new X509PrivateKeyUsagePeriodExtension(extension, extension.Critical);
            return (!period.NotBefore.HasValue || period.NotBefore.Value <= time)
                && (!period.NotAfter.HasValue || time <= period.NotAfter.Value);
        }

        private static X509ChainStatusFlags Ignored(X509VerificationFlags flags, bool isEnd, bool isRoot)
        {
            X509ChainStatusFlags ignored = X509ChainStatusFlags.NoError;
            if ((flags & X509VerificationFlags.IgnoreNotTimeValid) != 0)
            {
                ignored |= X509ChainStatusFlags.NotTimeValid;
            }

            if ((flags & X509VerificationFlags.IgnoreCtlNotTimeValid) != 0)
            {
                ignored |= X509ChainStatusFlags.CtlNotTimeValid;
            }

            if ((flags & X509VerificationFlags.IgnoreNotTimeNested) != 0)
            {
                ignored |= X509ChainStatusFlags.NotTimeNested;
            }

            if ((flags & X509VerificationFlags.IgnoreInvalidBasicConstraints) != 0)
            {
                ignored |= X509ChainStatusFlags.InvalidBasicConstraints;
            }

            if ((flags & X509VerificationFlags.AllowUnknownCertificateAuthority) != 0)
            {
                ignored |= X509ChainStatusFlags.UntrustedRoot | X509ChainStatusFlags.PartialChain;
            }

            if ((flags & X509VerificationFlags.IgnoreWrongUsage) != 0)
            {
                ignored |= X509ChainStatusFlags.NotValidForUsage | X509ChainStatusFlags.CtlNotValidForUsage;
            }

            if ((flags & X509VerificationFlags.IgnoreInvalidName) != 0)
            {
                ignored |= X509ChainStatusFlags.InvalidNameConstraints | X509ChainStatusFlags.HasNotSupportedNameConstraint
                    | X509ChainStatusFlags.HasNotDefinedNameConstraint | X509ChainStatusFlags.HasNotPermittedNameConstraint
                    | X509ChainStatusFlags.HasExcludedNameConstraint;
            }

            if ((flags & X509VerificationFlags.IgnoreInvalidPolicy) != 0)
            {
                ignored |= X509ChainStatusFlags.InvalidPolicyConstraints | X509ChainStatusFlags.NoIssuanceChainPolicy;
            }

            if ((isEnd && (flags & X509VerificationFlags.IgnoreEndRevocationUnknown) != 0)
                || (!isEnd && !isRoot && (flags & X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown) != 0)
                || (isRoot && (flags & X509VerificationFlags.IgnoreRootRevocationUnknown) != 0))
            {
                ignored |= RevocationUnknown;
            }

            return ignored;
        }

        private static int ToHResult(X509ChainStatusFlags status)
        {
            if ((status & X509ChainStatusFlags.Revoked) != 0) return CERT_E_REVOKED;
            if ((status & X509ChainStatusFlags.NotSignatureValid) != 0) return TRUST_E_CERT_SIGNATURE;
            if ((status & X509ChainStatusFlags.NotTimeValid) != 0) return CERT_E_EXPIRED;
            if ((status & X509ChainStatusFlags.NotTimeNested) != 0) return CERT_E_VALIDITYPERIODNESTING;
            if ((status & X509ChainStatusFlags.UntrustedRoot) != 0) return CERT_E_UNTRUSTEDROOT;
            if ((status & X509ChainStatusFlags.PartialChain) != 0) return CERT_E_CHAINING;
            if ((status & X509ChainStatusFlags.OfflineRevocation) != 0) return CRYPT_E_REVOCATION_OFFLINE;
            if ((status & X509ChainStatusFlags.RevocationStatusUnknown) != 0) return CRYPT_E_NO_REVOCATION_CHECK;
            if ((status & X509ChainStatusFlags.InvalidBasicConstraints) != 0) return TRUST_E_BASIC_CONSTRAINTS;
            if ((status & X509ChainStatusFlags.NotValidForUsage) != 0) return CERT_E_WRONG_USAGE;
            if ((status & (X509ChainStatusFlags.InvalidPolicyConstraints | X509ChainStatusFlags.NoIssuanceChainPolicy)) != 0) return CERT_E_INVALID_POLICY;
            if ((status & X509ChainStatusFlags.InvalidNameConstraints) != 0) return CERT_E_INVALID_NAME;
            if ((status & X509ChainStatusFlags.HasNotSupportedCriticalExtension) != 0) return CERT_E_CRITICAL;
            return TRUST_E_FAIL;
        }

        private bool Fail(int statusCode, string message)
        {
            this.verificationStatus = new VerificationStatus(statusCode, message);
            return false;
        }
    }
}
