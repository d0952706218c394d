namespace CertificateService.BusinessLogic
{
    using System;
    using CertificateService.KeySrv;
    using CryptoPro.ComTypes;

    /// <summary>
    /// Клиент службы ключей: дает доступ к ее интерфейсу администрирования и к назначениям
    /// ключей, которые служба хранит для каждой регистрации.
    /// </summary>
    [CLSCompliant(false)]
    public class KeySrvClient : IKeySrvClient
    {
        private IKeySrvAdmin keyService;

        /// <summary>
        /// Подключается к службе ключей этого процесса.
        /// </summary>
        public KeySrvClient()
        {
            this.keyService = KeySrvAdmin.Instance;
        }

        public IKeySrvAdmin KeyService
        {
            get
            {
                if (this.keyService == null)
                {
                    throw new ObjectDisposedException("KeySrvClient");
                }

                return this.keyService;
            }
        }

        public AuthorityKeyUsage GetKeyUsage(int keyId)
        {
            return (AuthorityKeyUsage)this.KeyService.GetKeyUsage(keyId);
        }

        public void SetKeyUsage(int keyId, AuthorityKeyUsage keyUsage)
        {
            this.KeyService.SetKeyUsage(keyId, (int)keyUsage);
        }

        /// <summary>
        /// Закрывает подключение; ключи остаются загруженными в службе.
        /// </summary>
        public void Dispose()
        {
            this.keyService = null;
        }
    }
}
