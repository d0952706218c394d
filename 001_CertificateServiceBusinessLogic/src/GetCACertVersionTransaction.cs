/*
 * Lists the signing certificate versions of the current authority. A compiled query selects the
 * authority's signing certificates ordered by CertVersionId, and Run pairs each version with its
 * private key version in a CertRevisionCollection.
 */
using System;
using System.Linq;
using CertificateService.BusinessEntities;
using CryptoPro.CertEncode;

namespace CertificateService.BusinessLogic
{
    public class GetCACertVersionTransaction : CertScript
    {
        /// <summary>
        /// The query is compiled once per type and reused on every call. It filters through the
        /// authorized person's authority, so certificates of other authorities never appear.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, Guid, IOrderedQueryable<SigningCert>> GetCACertVersion =
            System.Data.Objects.CompiledQuery.Compile(
            (CertificateServiceRepository repository, Guid authorityId) => repository.SigningCerts.Where(n => n.AuthPerson.Authority.AuthorityId == authorityId).OrderBy(n => n.CertVersionId)
        );

        public CertRevisionCollection Run()
        {
            var repository = this.Current.Repository;
            var authorityId = this.Current.Authority.AuthorityId;
            var certs = GetCACertVersion(repository, authorityId);

            // The rows are materialized first, so the CertRevision constructor runs in memory and
            // not inside the query.
            var certsList = certs.ToList();
            var certRevisions = from cert in certsList
                                select new CertRevision(cert.CertVersionId, cert.PrivateKeyVersionId);

            return new CertRevisionCollection(certRevisions.ToList());
        }
    }
}
