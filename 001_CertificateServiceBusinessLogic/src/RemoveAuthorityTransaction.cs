using System;
using System.Data.Objects;
using CertificateService.BusinessEntities;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Процесс удаления экземпляра служб сертификатов.
    /// </summary>
    [CLSCompliant(false)]
    public class RemoveAuthorityTransaction: CertScript
    {
        /// <summary>
        /// Реализация бизнес-логики для удаления всех регистраций служб сертификатов, выполняемых для конкретного экземпляра.
        /// </summary>
        public void Run()
        {
            Authority authority = Current.Authority;
            string authorityName = Current.AuthorityName;

            // Удаляем задачи по отзыву
            RemoveCrlPublicationTasksTransaction.TryRemoveTasks(authority, authorityName);

            // Pending changes are discarded before deletion so that only the removal of the
            // authority remains; removing the tasks never throws, so deletion goes ahead even if
            // that removal failed.
            Current.DiscardChanges();
            Current.Repository.DeleteObject(Current.Authority);
        }
    }
}
