/*
 * Sets an extension on one certificate request of the current authority, updating it in place if
 * present and adding it otherwise. The request is looked up by a numeric id or by a GUID, and a
 * request that is not found is silently ignored. After the change, a request in the
 * WaitingIssuingOverriden state is moved to WaitingIssuingExtendend. Changes are made only to the
 * loaded entities and are not saved here.
 */
namespace CertificateService.BusinessLogic
{
    using System;
    using System.Linq;
    using CertificateService.BusinessEntities;
    using CertificateService.BusinessEntitiesCommon;

    /// <summary>
    /// Установки для расширений запроса на издание сертификата.
    /// </summary>
    public class SetExtensionTransaction : CertScript
    {
        /// <summary>
        /// Редактировать для расширения запроса на издание сертификата свойства: критическое или некритическое, а также запрещено или разрешено.
        /// </summary>
        /// <param name="requestId">Идентификатор запроса.</param>
        /// <param name="critical">Критическое расширение.</param>
        /// <param name="disabled">Запрещено использование расширения.</param>
        /// <param name="extensionName">Имя расширения.</param>
        /// <param name="extensionValue">Значения расширения.</param>
        public void Run(string requestId, bool critical, bool disabled, string extensionName, byte[] extensionValue)
        {
            var repository = this.Current.Repository;
            var authority = this.Current.Authority;
            IQueryable<Request> q;
            uint parsedRequestId;
            // Numeric ids are tried first, so a string that parses as uint never falls through to
            // GUID parsing.
            if (uint.TryParse(requestId, out parsedRequestId))
            {
                // Ids above int.MaxValue wrap to negative values to match the int CompatRequestId;
                // for example 4294967295 becomes -1.
                int compatRequestId = unchecked((int)parsedRequestId);
                // Include loads Extensions with the request so the loop below sees the existing
                // entries.
                q = from r in repository.Requests.Include("Extensions")
                    where r.Authority.AuthorityId == authority.AuthorityId
                    where r.CompatRequestId == compatRequestId
                    select r;
            }
            else
            {
                Guid requestGuid;
                if (Guid.TryParse(requestId, out requestGuid))
                {
                    q = from r in repository.Requests.Include("Extensions")
                        where r.Authority.AuthorityId == authority.AuthorityId
                        where r.RequestId == requestGuid
                        select r;
                }
                else
                {
                    throw Utility.CreateInvalidRequestIdException(requestId);
                }
            }

            var request = q.FirstOrDefault();
            if (request == null)
            {
                // Мы ничего не нашли по запросу.
                return;
            }

            bool extensionFound = false;
            // Every extension with a matching name is updated, not just the first; the ==
            // comparison is ordinal and case-sensitive.
            foreach (Extension ext in request.Extensions)
            {
                if (ext.ExtensionName == extensionName)
                {
                    ext.ExtensionRawValue = extensionValue;
                    ext.Critical = critical;
                    // The disabled flag is stored inverted as Enabled.
                    ext.Enabled = !disabled;

                    extensionFound = true;
                }
            }

            if (!extensionFound)
            {
                var extension = new Extension
                {
                    ExtensionName = extensionName,
                    ExtensionRawValue = extensionValue,
                    Critical = critical,
                    Enabled = !disabled
                };

                request.Extensions.Add(extension);
            }
            
            // Only this one state changes; requests in any other disposition keep it.
            if (request.DBDisposition == DBDispositionId.WaitingIssuingOverriden)
            {
                request.DBDisposition = DBDispositionId.WaitingIssuingExtendend;
            }
        }
    }
}
