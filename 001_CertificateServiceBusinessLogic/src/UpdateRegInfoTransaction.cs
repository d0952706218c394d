namespace CertificateService.BusinessLogic
{
    public class UpdateRegInfoTransaction : CertScript
    {
        /// <summary>
        /// Returns false, without saving, if an increase would exceed the license. Decreases skip
        /// the license check.
        /// </summary>
        public bool Run(int updatedUserCount, bool isIncreased)
        {
            var repository = this.Current.Repository;
            var authority = this.Current.Authority;

            // Проверка на количество допустимых подключений только если количество пользователей увеличилось.
            var regAuthority = CALicense.GetRaByCurrentIdentity(repository, authority);
            if (isIncreased && !CALicense.Check(repository, regAuthority, updatedUserCount))
            {
                Logger.Instance.PulseLicenseExceeded();
                return false;
            }

            //Перезагрузка репозитариев.
            //Если путь до БД открытого ЦС равен пути до БД выбранного ЦС,
            //то необходимо перезагрузить репозитарий для того, чтобы правильно завершить транзакцию.
            this.Current.Transaction.Save();
            this.Current.Transaction.Dispose();

            regAuthority.CurrentCount = updatedUserCount;
            repository.SaveChanges();

            return true;
        }
    }
}
