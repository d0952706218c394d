/*
 * Lists the common name of every authority in the repository, keeping only the first non-empty
 * line of each name.
 */
namespace CertificateService.BusinessLogic
{
    using System;
    using System.Linq;
    using CertificateService.BusinessEntities;

    public class EnumInstanceTransaction : CertScript
    {
        /// <summary>
        /// Compiled once per type, so the LINQ-to-Entities translation is not repeated on each Run.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, IQueryable<string>> CompiledGetInstanceCommonName = System.Data.Objects.CompiledQuery.Compile(
            (CertificateServiceRepository repository) => repository.Authorities.Select(a => a.BaseName.CommonName));

        public string[] Run()
        {
            var repository = this.Current.Repository;

            string[] multilineCommonNameArray = CompiledGetInstanceCommonName(repository).ToArray();

            // A name "A\nB" yields "A"; a name that has no non-empty line makes First throw.
            var oneLineCommonNameArray = multilineCommonNameArray.Select(
                multiline =>
                    multiline.Split(
                        new[] { '\n' },
                        StringSplitOptions.RemoveEmptyEntries).First());
            return oneLineCommonNameArray.ToArray();
        }
    }
}
