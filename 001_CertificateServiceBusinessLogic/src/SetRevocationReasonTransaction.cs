/*
 * Fills RevReasons with one row for each RevocationReasonHelper entry, storing the enum value as
 * an int together with its name.
 */
namespace CertificateService.BusinessLogic
{
    using System.Collections.Generic;
    using CertificateService.BusinessEntities;
    using CertificateService.BusinessEntitiesCommon;

    public class SetRevocationReasonTransaction : CertScript
    {
        public void Run()
        {
            var dictionary = RevocationReasonHelper.GetDictionary();
            foreach (KeyValuePair<RevocationReason, RevocationReasonHelper.Reason> pair in dictionary)
            {
                var reason = new RevReason
                {
                    Reason = (int)pair.Key,
                    Name = pair.Value.Name
                };
                // The row is only staged in the context; Run itself does not save changes.
                this.Current.Repository.RevReasons.AddObject(reason);
            }
        }
    }
}
