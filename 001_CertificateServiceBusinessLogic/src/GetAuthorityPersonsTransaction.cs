/*
 * Returns the account names of all persons that belong to the current authority. The query is
 * compiled once into a static delegate and then reused. Run passes it the repository and authority
 * from the script's Current context and materializes the results.
 */
using System;
using System.Data.Objects;
using System.Linq;
using CertificateService.BusinessEntities;
using CryptoPro.Native;
using CryptoPro.CertEncode;
using CryptoPro.ComTypes;

namespace CertificateService.BusinessLogic
{
    public class GetAuthorityPersonsTransaction : CertScript
    {        
        /// <summary>
        /// The query is compiled once and shared by all instances, and it filters by AuthorityId
        /// only.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, Authority, IQueryable<string>> GetAuthorityPersons =
            CompiledQuery.Compile((CertificateServiceRepository repository, Authority ca) => 
                repository
                    .AuthPersons.Include("Authority")
                    .Where(n => n.Authority.AuthorityId == ca.AuthorityId)
                    .Select(x => x.AccountName));

        public string[] Run()
        {
            var repository = this.Current.Repository;
            var ca = this.Current.Authority;
            var query = GetAuthorityPersons(repository, ca);

            // ToArray runs the query, and an authority with no persons gives an empty array.
            return query.ToArray();
        }
    }
}
