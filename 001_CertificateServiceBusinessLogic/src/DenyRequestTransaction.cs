/*
 * Denies one certificate request of the current authority. The id string is read first as an
 * unsigned number, matched against the request's number in this database, and otherwise as a Guid,
 * matched against the global request id; any other text throws. Only a request waiting in Pending
 * or RenewPending can be denied, and the denial records who made it in the disposition message.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using CertificateService.BusinessEntities;
using CertificateService.BusinessEntitiesCommon;
using CryptoPro.Native;
using CryptoPro.PkiService.Eventing;
using Unity;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    ///     Транзакция отклонения запроса на сертификат.
    /// </summary>
    public class DenyRequestTransaction : CertScript
    {
        /// <summary>
        ///     Отклонение запроса с номером в текущей базе данных.
        /// </summary>
        /// <param name="requestId">
        ///     Идентификатор в текущей базе данных (показывается в оснастке) или
        ///     глобальный идентификатор (используется при межсерверных обращениях), однозначно идентифицирующие запрос.
        /// </param>
        /// <exception cref="System.InvalidOperationException">
        ///     Указанный запрос не найден.
        /// </exception>
        public void Run(string requestId)
        {
            uint compatId;
            Authority ca = Current.Authority;
            CertificateServiceRepository repository = Current.Repository;
            IQueryable<Request> requestData = null;

            // Text such as "42" takes this branch. A Guid string or a negative number such as "-5"
            // fails here, and "-5" then fails the Guid parse too and throws.
            if (UInt32.TryParse(requestId, out compatId))
            {
                var compatRequestId = (int) compatId;
                requestData =
                    from r in repository.Requests
                    where r.Authority.AuthorityId == ca.AuthorityId
                    where r.CompatRequestId == compatRequestId
                    select r;
            }
            else
            {
                Guid requestGuid;
                if (Guid.TryParse(requestId, out requestGuid))
                {
                    requestData =
                        from r in repository.Requests
                        where r.Authority.AuthorityId == ca.AuthorityId
                        where r.RequestId == requestGuid
                        select r;
                }
                else
                {
                    throw Utility.CreateInvalidRequestIdException(requestId);
                }
            }

            // Both queries filter by the current authority, so a request that belongs to another
            // authority is reported as not found.
            Request request = requestData.FirstOrDefault();
            if (request == null)
            {
                throw new InvalidOperationException("Inquired request not found.");
            }
            var disposition = (DBDispositionId) request.Disposition;
            // Any other state throws, so denying the same request a second time fails instead of
            // overwriting its message.
            if (disposition != DBDispositionId.Pending && disposition != DBDispositionId.RenewPending)
            {
                throw new InvalidOperationException("Inquired request not in pending state.");
            }

            // The identity name of the calling thread's principal becomes part of the stored
            // message, for example "Denied by " followed by that name.
            string userName = Thread.CurrentPrincipal.Identity.Name;
            request.DispositionMessage = "Denied by " + userName;
            request.DBDisposition = DBDispositionId.Denied;
        }
    }
}
