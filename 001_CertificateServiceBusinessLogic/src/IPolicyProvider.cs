using System.Collections.Generic;
using CryptoPro.Configuration;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Интерфейс, определяющий функции, предоставляемые провайдерами политик
    /// </summary>
    public interface IPolicyProvider
    {
        /// <summary>
        /// Returns policy modules.
        /// </summary>
        IEnumerable<IPolicyModule> GetPolicies();
    }
}
