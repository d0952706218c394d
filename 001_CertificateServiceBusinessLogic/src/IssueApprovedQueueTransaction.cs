/*
 * Resubmits every granted request of the current authority unless key-acquired issuing is disabled
 * in settings. A query compiled once in the static constructor yields the request ids, which are
 * read into an array and passed one by one to a single request transaction.
 */
using System;
using System.Linq;
using CertificateService.BusinessEntities;
using CryptoPro.Native;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Класс, содержащий реализацию повторной выдачи ожидающих в очереди одобренных запросов
    /// </summary>
    internal class IssueApprovedQueueTransaction : CertScript
    {
        /// <summary>
        /// Compiled once per type and shared by all instances; it takes the repository and the
        /// authority id.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, Guid, IQueryable<Guid>>
            CompiledGetApprovedRequests;

        /// <summary>
        /// Запускает процесс выдачи 
        /// </summary>
        public void Run()
        {
            Guard.IsExpressionNotNull(this.Current.Settings, "this.Current.Settings");
            Properties.InstanceSettings instanceSettings = this.Current.Settings;
            if (instanceSettings.DisableKeyAcquiredIssuing != 0) return;
            var repository = this.Current.Repository;
            var requests = CompiledGetApprovedRequests(repository, this.Current.Authority.AuthorityId);

            // When nothing is granted, no transaction is created.
            if (requests.Count() == 0) return;

            var transaction = CertificateService.BusinessLogic.IssuingCertScript<CertRequestTransaction>.Create(this.Current, false, false);
            // The ids are read into an array so the query runs once, before any request is
            // resubmitted.
            var ids = requests.ToArray();
            foreach (var id in ids)
            {
                transaction.ResubmitRequest(id.ToString());
            }
        }

        static IssueApprovedQueueTransaction()
        {
            CompiledGetApprovedRequests = System.Data.Objects.CompiledQuery.Compile<CertificateServiceRepository, Guid, IQueryable<Guid>>(
                (repository, authorityId) =>
                  repository.Requests.Where(n => n.AuthorityId == authorityId)
                    .Where(n => n.Disposition == (int)DBDispositionId.Granted)
                    .Select(x => x.RequestId));
        }
    }
}
