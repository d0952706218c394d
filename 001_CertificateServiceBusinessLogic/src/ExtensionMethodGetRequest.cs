namespace CertificateService.BusinessLogic
{
    using System;
    using System.Data.Objects;
    using System.Linq;
    using CertificateService.BusinessEntities;
    using CryptoPro.Native;

    /// <summary>
    /// Repository lookups for certificate requests; compiled queries are cached in static fields so
    /// each plan is built once and shared across repository instances.
    /// </summary>
    internal static class ExtensionMethodGetRequest
    {
        /// <summary>
        /// Кеширует оптимизированный план SQL-запроса для получения запроса по уникальному идентификатору.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, Guid, Request> CompiledGetRequestById =
            CompiledQuery.Compile((CertificateServiceRepository repository, Guid requestId) => repository.Requests.FirstOrDefault(n => n.RequestId == requestId));

        /// <summary>
        /// Кеширует оптимизированный план SQL-запроса для определения наличия запроса сертификата с таким же публичным ключом.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, Guid, Guid, object> CompiledGetRequestByUniquePubKeyId =
            CompiledQuery.Compile((CertificateServiceRepository repository, Guid requestId, Guid pubKeyId) => repository.Requests.Where(
                i => i.RequestId != requestId &&
                     i.PublicKeyId == pubKeyId &&
                     i.RawCertificate != null &&
                     i.SkipPubKey == false).Select(i => new object()).FirstOrDefault());

        /// <summary>
        /// Получает запрос.
        /// </summary>
        /// <param name="repository">Хранилище.</param>
        /// <param name="requestId">Идентификатор запроса.</param>
        /// <returns>Запрос.</returns>
        public static Request GetRequest(this CertificateServiceRepository repository, Guid requestId)
        {
            Guard.IsNotNull(repository, "repository");

            // FirstOrDefault returns null when no row has this id, so the null check below is the
            // only not-found signal.
            var request = CompiledGetRequestById(repository, requestId);
            if (request == null)
            {
                // A missing request is reported as an argument error naming requestId, not as a
                // null return, so callers never need their own null check.
                throw CreateRequestNotFoundException(requestId);
            }

            return request;
        }

        /// <summary>
        /// Определяет существует ли запрос сертификата с таким же публичным ключом.
        /// </summary>
        /// <param name="repository">Хранилище.</param>
        /// <param name="requestId">Идентификатор текущего запроса. Если запрос с таким же публичным ключом найден
        /// и совпадает с данным идентификатором запроса, то такой запрос не учитывается при проверке.</param>
        /// <param name="pubKeyId">Идентификатор публичного ключа.</param>
        /// <returns>Существует ли запрос с таким же публичным ключом (<c>true</c>) или нет (<c>false</c>).</returns>
        public static bool ExistsAnotherRequestWithSamePubKeyId(
            this CertificateServiceRepository repository,
            Guid requestId,
            Guid pubKeyId)
        {
            // The current request is excluded by id, so a request never counts as a duplicate of
            // itself; only rows with an issued certificate and SkipPubKey false are considered.
            Guard.IsNotNull(repository, "repository");

            // считается только то, что на этот ключ был сформирован сертификат и запрос был успешно отвалидирован.
            var request = CompiledGetRequestByUniquePubKeyId(repository, requestId, pubKeyId);

            // The query projects each match to a placeholder object, so only presence matters and
            // no entity is materialized.
            return request != null;
        }

        /// <summary>
        /// Создает исключение отсутствия запроса с указанным идентификатором.
        /// </summary>
        /// <param name="requestId">Идентификатор запроса.</param>
        /// <returns>Объект системного исключения.</returns>
        private static ArgumentOutOfRangeException CreateRequestNotFoundException(Guid requestId)
        {
            // The message is fixed; the actual id travels as the exception's ActualValue.
            var messageText = "Запрос на сертификат с заданным идентификатором RequestId не найден";
            return new ArgumentOutOfRangeException("requestId", requestId, messageText);
        }
    }
}
