/*
 * Defines the certificate-service script type, bound to CertScriptContext and its repository.
 */
namespace CertificateService.BusinessLogic
{
    using CryptoPro.Data;

    public class CertScript : Script<CertScriptContext, CertificateService.BusinessEntities.CertificateServiceRepository>
    {
    }
}
