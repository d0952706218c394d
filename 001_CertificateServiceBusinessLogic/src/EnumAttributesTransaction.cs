using System;
using System.Collections.Generic;
using System.Linq;
using CertificateService.BusinessEntities;
using CryptoPro.Native;
using CryptoPro.PkiService.Eventing;
using Unity;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    ///     Перечисление аттрибутов заявки на сертификат.
    /// </summary>
    public class EnumAttributesTransaction : CertScript
    {
        /// <summary>
        ///     Точка входа функции.
        ///     Формирует перечень аттрибутов заявки в панель просмотра оснастки.
        /// </summary>
        /// <param name="requestId">
        ///     Идентификатор в текущей базе данных (показывается в оснастке) или
        ///     глобальный идентификатор (используется при межсерверных обращениях), однозначно идентифицирующие запрос.
        /// </param>
        /// <param name="last">Последний элемент перечисления из предыдущего перечисления или пустое значение.</param>
        /// <param name="requestedCount">Запрашиваемый остаток элементов перечисления.</param>
        /// <returns>
        ///     Список аттрибутов заявки на сертификат: имя аттрибута и его значение.
        /// </returns>
        public Dictionary<string, string> Run(string requestId, string last, int requestedCount)
        {
            CertificateServiceRepository repository = Current.Repository;
            Authority ca = Current.Authority;
            var authorityId = ca.AuthorityId;
            IQueryable<Attrib> attributeEnumData;
            uint compatId;

            // The same id parsing as in DenyRequestTransaction: the compat number first, then a
            // Guid, otherwise an exception.
            if (UInt32.TryParse(requestId, out compatId))
            {
                var compatRequestId = (int) compatId;
                attributeEnumData =
                    from a in repository.Attributes
                    where a.Request.Authority.AuthorityId == authorityId
                    where a.Request.CompatRequestId == compatRequestId
                    orderby a.AttributeName
                    select a;
            }
            else
            {
                Guid requestGuid;
                if (Guid.TryParse(requestId, out requestGuid))
                {
                    attributeEnumData =
                        from a in repository.Attributes
                        where a.Request.Authority.AuthorityId == authorityId
                        where a.Request.RequestId == requestGuid
                        orderby a.AttributeName
                        select a;
                }
                else
                {
                    throw Utility.CreateInvalidRequestIdException(requestId);
                }
            }

            var nameValueMap = new Dictionary<string, string>();
            int numEnumeratedValues = 0;
            bool found = false;
            // Paging restarts from the first attribute, in name order, on every call. When last is
            // given (not null or empty), everything up to and including the attribute with that
            // name is skipped. If last never matches, the result is empty.
            foreach (Attrib attribute in attributeEnumData)
            {
                if (!string.IsNullOrEmpty(last) && !found)
                {
                    if (attribute.AttributeName == last)
                    {
                        found = true;
                    }
                    continue;
                }
                // Add throws on a duplicate attribute name within one request.
                nameValueMap.Add(attribute.AttributeName, attribute.AttributeValue);
                numEnumeratedValues++;
                // The loop stops once requestedCount entries have been collected. A count of zero
                // or less never matches, so every remaining attribute is returned.
                if (numEnumeratedValues == requestedCount)
                {
                    break;
                }
            }
            return nameValueMap;
        }
    }
}
