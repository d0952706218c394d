using System;
using System.Data.Objects.SqlClient;
using System.Linq;
using System.Transactions;
using CertificateService.BusinessEntities;
using CertificateService.BusinessEntitiesCommon;
using CryptoPro.Native;
using CryptoPro.PkiService.Eventing;
using Unity;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    ///     Транзакция удаления записей из таблиц базы данных сеpвиса сеpтификации.
    /// </summary>
    public class DeleteRowTransaction : CertScript
    {
        /// <summary>
        ///     Entry point.
        /// </summary>
        /// <param name="tableId">Идентификатор таблицы, в которой производится удаление записей.</param>
        /// <param name="deleteFilter">
        ///     Фильтр, применяемый к таблице Certificates или Requests, в которой производится удаление
        ///     записей.
        /// </param>
        /// <param name="rowId">Идентификатор просроченной заявки или запись реестра, подлежащие удалению.</param>
        /// <param name="till">Просроченная дата.</param>
        /// <returns>Количество удаленных записей.</returns>
        /// <exception cref="System.ArgumentOutOfRangeException">
        ///     Неопределено ни одно из значений <paramref name="rowId" /> и <paramref name="till" />.
        ///     -или-
        ///     Несочетаемые значения <paramref name="rowId" /> и <paramref name="till" />.
        ///     -или-
        ///     <paramref name="tableId" /> не определен нормативными документами.
        ///     -или-
        ///     <paramref name="tableId" /> не соответствует ни одной таблице.
        ///     -или-
        ///     <paramref name="tableId" /> соответствует таблице, которая не поддерживается функцией.
        /// </exception>
        public int Run(TableId tableId, DeleteRowFilter deleteFilter, int rowId, DateTime? till)
        {
            // Exactly one selector must be given: a nonzero rowId deletes a single row, a till
            // date deletes everything older than it. Zero counts as "no rowId", so a row with id 0
            // cannot be deleted through this path.
            if (rowId == 0 && till == null)
                throw new ArgumentOutOfRangeException("rowId", "both rowId and till are empty");
            if (rowId != 0 && till != null)
                throw new ArgumentOutOfRangeException("rowId", "both rowId and till are set");
            // The enum check comes before the switch so that an undefined numeric value gets its
            // own message, and the default branch is left for defined tables this method does not
            // handle.
            if (!Enum.IsDefined(typeof (TableId), tableId))
                throw new ArgumentOutOfRangeException("tableId", tableId, "Неизвестная таблица");

            switch (tableId)
            {
                case TableId.Requests:
                    // For Requests, a till date needs a filter choosing between expired
                    // certificates (Cert) and stale or failed requests (Request). A single-row
                    // delete by rowId must pass None.
                    if (till != null)
                    {
                        Guard.AreEqualAny("deleteFilter", deleteFilter, DeleteRowFilter.Cert, DeleteRowFilter.Request);
                        if (deleteFilter == DeleteRowFilter.Cert) return DeleteExpiredCertificates(till.Value);
                        return DeletePendingAndFailedRequests(till.Value);
                    }

                    Guard.AreEqual(DeleteRowFilter.None, deleteFilter, "deleteFilter");
                    return DeleteRequest(rowId);
                case TableId.Crl:
                    Guard.AreEqual(DeleteRowFilter.None, deleteFilter, "deleteFilter");
                    // CRLs accept both modes, and the filter must be None in each.
                    return till != null ? DeleteCrls(till.Value) : DeleteCrl(rowId);
                case TableId.Extensions:
                    // Extensions and attributes can only be deleted by request id. A till date is
                    // rejected here because rowId is then 0.
                    Guard.AreNotEqual(0, rowId, "rowId");
                    Guard.AreEqual(DeleteRowFilter.None, deleteFilter, "deleteFilter");
                    return DeleteExtension(rowId);
                case TableId.Attributes:
                    Guard.AreNotEqual(0, rowId, "rowId");
                    Guard.AreEqual(DeleteRowFilter.None, deleteFilter, "deleteFilter");
                    return DeleteAttribute(rowId);
                default:
                    throw new ArgumentOutOfRangeException("tableId", tableId, "Не поддерживаемая таблица");
            }
        }

        /// <summary>
        ///     Проверка и перевод запроса <paramref name="value" /> из состояния RenewPending в состояние Pending.
        /// </summary>
        /// <param name="value">Прверяемая и модифицируемая заявка на сертификат.</param>
        static void ProcessApprovedRequest(Request value)
        {
            // Removing an extension or attribute from a request that is waiting for renewal puts
            // it back into plain Pending. Requests in any other state are left as they are.
            if (value.DBDisposition == DBDispositionId.RenewPending)
                value.DBDisposition = DBDispositionId.Pending;
        }

        /// <summary>
        ///     Удаление просроченных сертификатов.
        /// </summary>
        /// <param name="till">Дата и время до которых удаляются записи.</param>
        /// <returns>Кол-во удаленных записей.</returns>
        int DeleteExpiredCertificates(DateTimeOffset till)
        {
            CertScriptContext current = Current;
            CertificateServiceRepository repository = current.Repository;
            Authority ca = current.Authority;

            // Only rows of the current authority are touched. Disposition 20 or 21 combined with
            // NotAfter selects certificates whose validity has ended before till.
            IQueryable<Request> requestDeleteData =
                from r in repository.Requests
                where r.Authority.AuthorityId == ca.AuthorityId
                where r.Disposition == (int)DBDispositionId.Issued || r.Disposition == (int)DBDispositionId.Revoked
                where r.NotAfter < till
                select r;

            int numDeleted = 0;
            // Each row is only marked for deletion in the context. The returned count is the
            // number of rows marked, and nothing is written until the surrounding transaction
            // saves.
            foreach (Request request in requestDeleteData)
            {
                repository.DeleteObject(request);
                numDeleted++;
            }

            return numDeleted;
        }

        /// <summary>
        ///     Удаление зависших и неуспешных заявок.
        /// </summary>
        /// <param name="till">Дата и время до которых удаляются записи.</param>
        /// <returns>Кол-во удаленных записей.</returns>
        int DeletePendingAndFailedRequests(DateTimeOffset till)
        {
            CertScriptContext current = Current;
            CertificateServiceRepository repository = current.Repository;
            Authority ca = current.Authority;

            // Disposition 9 or 30 combined with SubmittedWhen selects requests that were submitted
            // before till and never produced a certificate. PubKey is included so that it can be
            // deleted alongside each request.
            IQueryable<Request> requestDeleteData =
                from r in repository.Requests.Include("PubKey")
                where r.Authority.AuthorityId == ca.AuthorityId
                where r.Disposition == (int)DBDispositionId.Pending || r.Disposition == (int)DBDispositionId.Failed
                where r.SubmittedWhen < till
                select r;


            int numDeleted = 0;
            foreach (Request request in requestDeleteData)
            {
                DeleteRequestAndDependences(request);
                numDeleted++;
            }

            return numDeleted;
        }

        void DeleteRequestAndDependences(Request value)
        {
            // The public key has to be loaded before both deletes. The request is deleted first,
            // then its key.
            if (!value.PubKeyReference.IsLoaded)
                value.PubKeyReference.Load();

            CertificateServiceRepository repository = Current.Repository;
            PubKey pubKey = value.PubKey;
            repository.DeleteObject(value);

            // A request that failed to parse has no key. Requests with the same key share its row
            // (a repeated key is reused and then denied as not unique), so the key goes only with
            // the last request that refers to it.
            if (pubKey == null)
                return;

            Guid pubKeyId = pubKey.PublicKeyId;
            if (!repository.Requests.Any(r => r.PublicKeyId == pubKeyId))
                repository.DeleteObject(pubKey);
        }

        /// <summary>
        ///     Удаление заявки.
        /// </summary>
        /// <param name="compatRequestId">
        ///     Идентификатор заявки в текущей базе данных.
        /// </param>
        /// <returns>
        ///     1 если запись была удалена.
        ///     или 0 если запись не найдена.
        /// </returns>
        int DeleteRequest(int compatRequestId)
        {
            CertScriptContext current = Current;
            CertificateServiceRepository repository = current.Repository;
            Authority ca = current.Authority;

            // CompatRequestId is the per-database number shown in the snap-in. Scoping by
            // authority keeps one CA from deleting another CA's row with the same number.
            IQueryable<Request> requestDeleteData =
                from r in repository.Requests
                where r.Authority.AuthorityId == ca.AuthorityId
                where r.CompatRequestId == compatRequestId
                select r;

            // Only the first match is deleted, so the method returns 0 or 1.
            Request request = requestDeleteData.FirstOrDefault();
            if (request != null)
            {
                DeleteRequestAndDependences(request);
                return 1;
            }
            return 0;
        }

        /// <summary>
        ///     Удаление CRL.
        /// </summary>
        /// <param name="compatCrlId">
        ///     Идентификатор CRL в текущей базе данных.
        /// </param>
        /// <returns>
        ///     1 если запись была удалена.
        ///     или 0 если запись не найдена.
        /// </returns>
        int DeleteCrl(int compatCrlId)
        {
            CertScriptContext current = Current;
            CertificateServiceRepository repository = current.Repository;
            Authority ca = current.Authority;

            int numDeleted = 0;
            IQueryable<Crl> crlDeleteData =
                from c in repository.Crls
                where c.Authority.AuthorityId == ca.AuthorityId
                where c.CompatRowId == compatCrlId
                select c;

            // Only the first CRL matching the compat id is deleted, so the result is 0 or 1.
            Crl crl = crlDeleteData.FirstOrDefault();
            if (crl != null)
            {
                repository.DeleteObject(crl);
                numDeleted++;
            }

            return numDeleted;
        }

        /// <summary>
        ///     Удаление просроченных CRL.
        /// </summary>
        /// <param name="till">Дата и время до которых удаляются записи.</param>
        /// <returns>Кол-во удаленных записей.</returns>
        int DeleteCrls(DateTimeOffset till)
        {
            CertScriptContext current = Current;
            CertificateServiceRepository repository = current.Repository;
            Authority ca = current.Authority;

            int numDeleted = 0;
            // A CRL counts as expired once its NextUpdate is earlier than till.
            IQueryable<Crl> crlDeleteData =
                from c in repository.Crls
                where c.Authority.AuthorityId == ca.AuthorityId
                where c.NextUpdate < till
                select c;

            foreach (Crl crl in crlDeleteData)
            {
                repository.DeleteObject(crl);
                numDeleted++;
            }

            return numDeleted;
        }

        /// <summary>
        ///     Удаляем записи расширений.
        /// </summary>
        /// <param name="compatRequestId">
        ///     Идентификатор заявки в текущей базе данных.
        /// </param>
        /// <returns>
        ///     Кол-во удаленных записей или ноль если записей не было.
        /// </returns>
        int DeleteExtension(int compatRequestId)
        {
            CertificateServiceRepository repository = Current.Repository;
            Authority ca = Current.Authority;

            int numDeleted = 0;
            // The join with Requests restricts the extensions to those whose request belongs to
            // the current authority and carries the given compat id.
            IQueryable<Extension> extensionDeleteData =
                from r in repository.Requests
                from e in repository.Extensions
                where r.Authority.AuthorityId == ca.AuthorityId
                where e.Request.RequestId == r.RequestId
                where e.Request.CompatRequestId == compatRequestId
                select e;
            foreach (Extension extension in extensionDeleteData)
            {
                // The owning request must be loaded so that its disposition can be reset before
                // the extension is removed.
                if (!extension.RequestReference.IsLoaded)
                    extension.RequestReference.Load();
                ProcessApprovedRequest(extension.Request);
                repository.DeleteObject(extension);
                numDeleted++;
            }

            return numDeleted;
        }

        /// <summary>
        ///     Удаляем записи аттрибутов.
        /// </summary>
        /// <param name="compatRequestId">
        ///     Идентификатор заявки в текущей базе данных.
        /// </param>
        /// <returns>
        ///     Кол-во удаленных записей или ноль если записей не было.
        /// </returns>
        int DeleteAttribute(int compatRequestId)
        {
            CertificateServiceRepository repository = Current.Repository;
            Authority ca = Current.Authority;

            int numDeleted = 0;
            // Same scoping as for extensions: only attributes of this authority's request with the
            // given compat id are selected.
            IQueryable<Attrib> attributeDeleteData =
                from r in repository.Requests
                from a in repository.Attributes
                where r.Authority.AuthorityId == ca.AuthorityId
                where a.Request.RequestId == r.RequestId
                where a.Request.CompatRequestId == compatRequestId
                select a;
            foreach (Attrib attribute in attributeDeleteData)
            {
                // The owning request is loaded so that a RenewPending request can be returned to
                // Pending as its attribute is removed.
                if (!attribute.RequestReference.IsLoaded)
                    attribute.RequestReference.Load();
                ProcessApprovedRequest(attribute.Request);
                repository.DeleteObject(attribute);
                numDeleted++;
            }

            return numDeleted;
        }
    }
}
