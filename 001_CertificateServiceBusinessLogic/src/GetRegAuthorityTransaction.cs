/*
 * Lists the registration authorities of the current authority as triples of account name, current
 * count and raw encoded name. Run queries the repository by the current authority id, loads each
 * name reference when needed, and packs the three values into nested key/value pairs in the order
 * the repository returns them.
 */
using System.Collections.Generic;
using CertificateService.BusinessEntities;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Процесс получения информации о регистрирующих центрах.
    /// </summary>
    public class GetRegAuthorityTransaction: CertScript
    {
        /// <summary>
        /// Реализация бизнес-логики для получения информации о регистрирующем центре.
        /// </summary>
        /// <returns>Информация о регистрирующем центре.</returns>
        public IEnumerable<KeyValuePair<string, KeyValuePair<int, byte[]>>> Run()
        {
            CertificateServiceRepository repository = Current.Repository;
            Authority authority = Current.Authority;

            IEnumerable<RegAuthority> regAuthorities = repository.GetRegAuthoritiesForAuthority(authority.AuthorityId);

            var results = new List<KeyValuePair<string, KeyValuePair<int, byte[]>>>();
            foreach (RegAuthority regAuthority in regAuthorities)
            {
                if (!regAuthority.NameReference.IsLoaded)
                    regAuthority.NameReference.Load();

                string key = regAuthority.AccountName;

                // A null CurrentCount is reported as 0, so callers see no difference between an
                // unset count and a zero count.
                int value = regAuthority.CurrentCount ?? 0;

                byte[] bytes = regAuthority.Name.RawName;

                var result = new KeyValuePair<string, KeyValuePair<int, byte[]>>(key, new KeyValuePair<int, byte[]>(value, bytes));
                
                results.Add(result);
            }

            return results;
        }
    }
}
