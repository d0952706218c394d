/*
 * Fills ReqDispositions with one row for each entry of DBDispositionIdHelper's dictionary, holding
 * the key's int value and its certificate and request status names.
 */
namespace CertificateService.BusinessLogic
{
    using System.Collections.Generic;
    using CertificateService.BusinessEntities;
    using CertificateService.BusinessEntitiesCommon;

    public class SetReqDesposionTransaction : CertScript
    {
        public void Run()
        {
            var dictionary = DBDispositionIdHelper.GetDictionary();
            foreach (KeyValuePair<DBDispositionId, DBDispositionIdHelper.Disposition> pair in dictionary)
            {
                // Disposition stores the numeric value of the DBDispositionId key.
                var disposition = new ReqDisposition
                {
                    Disposition = (int)pair.Key,
                    Name = pair.Value.CertStatusName,
                    ReqName = pair.Value.ReqStatusName
                };
                // AddObject only stages the row in the repository context; nothing in Run saves
                // it.
                this.Current.Repository.ReqDispositions.AddObject(disposition);
            }
        }
    }
}
