/*
 * Lists two server control actions as the int values 0 and 1.
 */
namespace CertificateService.BusinessEntities
{
    public enum ServerControlAction
    {
        ResetConfiguredSettings = 0,
        ApplyConfiguredSettings = 1,
    }
}
