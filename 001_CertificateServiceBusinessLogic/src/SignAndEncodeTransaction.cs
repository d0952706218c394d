/*
 * Signs encoded to-be-signed data with the private key of a stored signing certificate through the
 * key service. The certificate is looked up by id and its raw bytes locate the key registration.
 * Signing goes ahead only when that key is acquired.
 */
using CryptoPro.ComTypes;
using System;

namespace CertificateService.BusinessLogic
{
    using BE = CertificateService.BusinessEntities;
    using CryptoPro.Native;

    public class SignAndEncodeTransaction : CertScript
    {
        public byte[] Run(Guid signingCertId, byte[] encodedTbs)
        {
            Guard.IsNotNullOrEmpty(encodedTbs, "encodedTbs");

            var repository = this.Current.Repository;
            BE.SigningCert sc = repository.GetSigningCert(signingCertId);
            Guard.IsNotNull(sc, "sc");

            using (IKeySrvClient client = new KeySrvClient())
            {
                int regId = client.KeyService.FindRegistrationId(sc.SstCertificate.X509Certificate.RawData);
                // A negative id means there is no registration, and in either case an
                // InvalidOperationException is thrown before any signing.
                if (regId < 0 || !client.KeyService.PrivateKeyAcquired(regId))
                {
                    throw new InvalidOperationException("Ключ не загружен");
                }

                // The key service signs and encodes the data in one call, and its result is
                // returned unchanged.
                return client.KeyService.SignAndEncode(regId, encodedTbs);
            }
        }
    }
}
