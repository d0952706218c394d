/*
 * Installs CRLs into the key service's store. The public Run accepts either a serialized store or
 * a PKCS #7 blob, extracts the CRLs and installs them one by one. The internal overload installs a
 * single CRL that has already been decoded.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.CertEncode;
using CryptoPro.Native;

namespace CertificateService.BusinessLogic
{
    public static class InstallCACrlTransaction
    {
        public static void Run(byte[] encodedSstWithCrls)
        {
            Guard.IsNotNullOrEmpty(encodedSstWithCrls, "encodedSstWithCrls");

            // The serialized-store reader is tried first, and null from both readers means neither
            // format matched.
            X509Store store = X509StoreUtility.TryOpenSerializedStore(encodedSstWithCrls) ?? X509StoreUtility.TryOpenPkcs7Store(encodedSstWithCrls);
            if (store == null)
            {
                throw new CryptographicException("Неверный формат кэша CRL");
            }

            try
            {
                var crlStore = X509StoreUtility.RetrieveCrlsFromStore(store);

                using (KeySrvClient client = new KeySrvClient())
                {
                    // Each CRL is installed through the same client connection, in store order.
                    foreach (var crl in crlStore)
                    {
                        client.KeyService.InstallCrlToStore(crl.RawData);
                    }
                }
            }
            finally
            {
                // The store is closed even when an install throws partway through the loop.
                store.Close();
            }
        }

        internal static void Run(X509Crl crl)
        {
            Guard.IsNotNull(crl, "crl");
            using (KeySrvClient client = new KeySrvClient())
            {
                client.KeyService.InstallCrlToStore(crl.RawData);
            }
        }
    }
}
