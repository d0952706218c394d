using System.Collections.Generic;
using CryptoPro.Configuration;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Интерфейс, определяющий функции, предоставляемые провайдерами политик
    /// Интерфейс для получения списка модулей всех политик, исходя из списка идентификаторов установленных модулей.
    /// </summary>
    public interface IPolicyProvider
    {
        /// <summary>
        /// Returns policy modules.
        /// Метод, возвращающий список модулей политик, соответствующих идентификаторам из исходного списка из файла или из БД (в зависимости от переданной сущности Current).
        /// </summary>
        /// <returns>Список модулей политик.</returns>
        IEnumerable<IPolicyModule> GetPolicies();
    }
}
