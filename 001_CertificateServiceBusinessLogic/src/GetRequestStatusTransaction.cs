/*
 * Resolves a request of the current authority from its numeric or GUID id, notifies exit modules
 * when its certificate is already issued, and builds the CMC response into FullResponse. Request
 * and FullResponse are members of IssuingCertScript. Run sets Request before
 * ExitModulesRetrievePendingNotify and the response builder read it.
 */
using System;
using System.Linq;
using CertificateService.BusinessEntities;
using CertificateService.BusinessEntitiesCommon;
using CryptoPro.Cmc;
using CryptoPro.CertEncode;
using CryptoPro.Configuration;
using CryptoPro.Native;

namespace CertificateService.BusinessLogic
{
    public class GetRequestStatusTransaction : IssuingCertScript
    {
        public void Run(string requestId)
        {
            Guard.IsNotNullOrEmpty(requestId, "requestId");

            var repository = this.Current.Repository;
            var ca = this.Current.Authority;

            uint parsedRequestId;
            IQueryable<Request> requests;

            // A decimal id that fits in a uint is treated as the compat id. The cast to int wraps
            // values above int.MaxValue, so 4294967295 becomes -1. Any other text must parse as a
            // GUID.
            if (UInt32.TryParse(requestId, out parsedRequestId))
            {
                int compatRequestId = (int)parsedRequestId;
                requests = repository.Requests
                    .Where(r => r.Authority.AuthorityId == ca.AuthorityId)
                    .Where(r => r.CompatRequestId == compatRequestId);
            }
            else
            {
                Guid requestGuid;
                if (Guid.TryParse(requestId, out requestGuid))
                {
                    requests = repository.Requests
                    .Where(r => r.Authority.AuthorityId == ca.AuthorityId)
                    .Where(r => r.RequestId == requestGuid);
                }
                else
                {
                    throw Utility.CreateInvalidRequestIdException(requestId);
                }
            }

            // A malformed id and an unknown id both throw the same invalid-id exception, so
            // callers cannot tell them apart.
            Request = requests.FirstOrDefault();
            if (Request == null)
            {
                throw Utility.CreateInvalidRequestIdException(requestId);
            }

            ExitModulesRetrievePendingNotify();

            CmcResponseBuilder responseBuilder = CreateCmcResponseBuilder(null);
            FullResponse = responseBuilder.Build(this.Current, Request);
        }

        private void ExitModulesRetrievePendingNotify()
        {
            // Only an issued request that carries a certificate raises the retrieve-pending event.
            // Any other request returns without loading modules.
            if (Request.DBDisposition != DBDispositionId.Issued
                || Request.RawCertificate == null
                )
                return;

            AuthorityProperties properties = new AuthorityProperties(this.Current, 0);
            CertServerPolicy policy = new CertServerPolicy(properties);
            ExitModuleEvents events = ExitModuleEvents.CertRetrievePending;
            using (ModuleManager manager = new ModuleManager())
            {
                manager.InitializeExits(this.Current.Navigator);
                ServerExitDecorator exits = new ServerExitDecorator(policy);
                manager.ExitNotify(exits, events);
            }
        }
    }
}
