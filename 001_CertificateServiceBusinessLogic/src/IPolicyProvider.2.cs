namespace CertificateService.BusinessLogic
{
    using System.Collections.Generic;
    using CryptoPro.Configuration;
    using CertificateService.BusinessEntities;

    /// <summary>
    /// Интерфейс для получения списка модулей всех политик, исходя из списка идентификаторов установленных модулей.
    /// </summary>
    public interface IPolicyProvider
    {
        /// <summary>
        /// Метод, возвращающий список модулей политик, соответствующих идентификаторам из исходного списка из файла или из БД (в зависимости от переданной сущности Current).
        /// </summary>
        /// <returns>Список модулей политик.</returns>
        IEnumerable<IPolicyModule> GetPolicies();
    }
}
