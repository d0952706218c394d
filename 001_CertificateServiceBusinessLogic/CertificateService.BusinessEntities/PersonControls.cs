/*
 * Four person actions with the fixed numeric values 0 to 3.
 */
namespace CertificateService.BusinessEntities
{
    public enum PersonControls
    {
        Activate = 0,
        SetOnHold = 1,
        AddAuthPerson = 2,
        RemoveAuthPerson = 3,
    }
}
