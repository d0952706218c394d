namespace CertificateService.BusinessEntities
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// Состояния сертификатов ЦС по их версиям (индекс - версия сертификата).
    /// </summary>
    public class SigningCertDispositionIdCollection : Collection<SigningCertDispositionId>
    {
    }
}
