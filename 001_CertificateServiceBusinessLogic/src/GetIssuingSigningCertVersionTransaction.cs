/*
 * Returns the CertVersionId of the signing certificate found or acquired by
 * FindOrAcquireSigningCert, or -1 when that result is not valid.
 */
namespace CertificateService.BusinessLogic
{
    using CryptoPro.Configuration;
    
    public class GetIssuingSigningCertVersionTransaction : CertScript
    {
        public int Run()
        {
            int defaultResult = -1;
            var foundCert = this.Current.FindOrAcquireSigningCert();

            if (foundCert.IsValid)
            {
                return foundCert.SigningCert.CertVersionId;
            }

            return defaultResult;
        }
    }
}
