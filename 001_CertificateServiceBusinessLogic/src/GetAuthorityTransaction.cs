using System.Collections.Generic;
using System.Linq;

using CertificateService.BusinessEntities;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Процесс получения информации об экземплярах служб сертификатов.
    /// </summary>
    public class GetAuthorityTransaction: CertScript
    {
        /// <summary>
        /// Returns the raw base names of all authorities; ToArray materialises the query now, so
        /// the result does not depend on the repository after return.
        /// </summary>
        public IEnumerable<byte[]> Runs()
        {
            CertificateServiceRepository repository = Current.Repository;
            return repository.Authorities.Select(i => i.BaseName.RawName).ToArray();
        }

        /// <summary>
        /// Реализация бизнес-логики для получения информации об экземпляре службы сертификатов.
        /// </summary>
        /// <returns>Информация об экземпляре службы сертификатов.</returns>
        public byte[] Run()
        {
            Authority instance = Current.Authority;
            // The base name reference is loaded lazily on demand; without loading, BaseName may
            // not be available here.
            if (!instance.BaseNameReference.IsLoaded)
                instance.BaseNameReference.Load();
            return instance.BaseName.RawName;
        }
    }
}
