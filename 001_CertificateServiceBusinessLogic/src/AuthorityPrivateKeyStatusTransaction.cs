/*
 * Reports whether the private key of a signing certificate is loaded in the key service for CRL
 * issuing or for certificate issuing. Both public checks call GetAcquiredKeyUsage and then test a
 * single flag bit. GetAcquiredKeyUsage opens a KeySrvClient, finds the key registration from the
 * certificate's raw bytes and reads back its usage flags.
 */
using CryptoPro.ComTypes;
using System;

namespace CertificateService.BusinessLogic
{
    using BE = CertificateService.BusinessEntities;
    using CryptoPro.Native;

    public static class AuthorityPrivateKeyStatusTransaction
    {
        public static bool IsPrivateKeyAcquiredForCrlIssuing(BE.SigningCert sc)
        {
            Guard.IsNotNull(sc, "sc");
            AuthorityKeyUsage keyUsage = GetAcquiredKeyUsage(sc);

            // Only the Crl bit is tested, so other flags set alongside it do not change the
            // result.
            return (keyUsage & AuthorityKeyUsage.Crl) == AuthorityKeyUsage.Crl;
        }

        public static bool IsPrivateKeyAcquiredForCertificateIssuing(BE.SigningCert sc)
        {
            Guard.IsNotNull(sc, "sc");
            AuthorityKeyUsage keyUsage = GetAcquiredKeyUsage(sc);

            return (keyUsage & AuthorityKeyUsage.Certificate) == AuthorityKeyUsage.Certificate;
        }

        internal static AuthorityKeyUsage GetAcquiredKeyUsage(BE.SigningCert sc)
        {
            try
            {
                using (IKeySrvClient client = new KeySrvClient())
                {
                    int regId = client.KeyService.FindRegistrationId(sc.SstCertificate.X509Certificate.RawData);
                    if (regId < 0)
                    {
                        return AuthorityKeyUsage.None;
                    }

                    // When the key is registered but not acquired, its stored usage is reset to
                    // None before it is read back.
                    if (!client.KeyService.PrivateKeyAcquired(regId))
                    {
                        client.SetKeyUsage(regId, AuthorityKeyUsage.None);
                    }

                    return client.GetKeyUsage(regId);
                }
            }
            catch (Exception)
            {
                // Any failure, including a failure to reach the key service, is reported as no
                // usage, so both public checks return false instead of throwing.
                return AuthorityKeyUsage.None;
            }
        }
    }
}
