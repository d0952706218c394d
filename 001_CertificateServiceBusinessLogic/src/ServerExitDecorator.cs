using System;
using CryptoPro.Configuration;
using CryptoPro.Native;
using SystemStringCollection = System.Collections.Specialized.StringCollection;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Упрощает получения данных обрабатываемого запроса на сертификат без
    /// необходимости реализации собственной политики обработки сертификатов.
    /// </summary>
    public class ServerExitDecorator : IServerExit
    {
        /// <summary>
        /// Обрабатываемый запрос на сертификат.
        /// </summary>
        private IServerPolicy serverPolicy;

        /// <summary>
        /// Возвращает коллекцию отсутствующих расширений,
        /// которые следует включить в сертификат.
        /// </summary>
        /// <value></value>
        SystemStringCollection IServerExit.Extensions
        {
            // Every member forwards straight to the wrapped request; no values are cached.
            get { return this.serverPolicy.Extensions; }
        }

        /// <summary>
        /// Возвращает коллекцию отсутствующих атрибутов запроса на сертификат,
        /// которые следует включить в сертификат.
        /// </summary>
        /// <value></value>
        SystemStringCollection IServerExit.Attributes
        {
            get { return this.serverPolicy.Attributes; }
        }

        /// <summary>
        /// Создает новый экземпляр класса ServerExitDecorator.
        /// </summary>
        /// <param name="serverPolicy">
        /// Объект, предоставляющий контроль над обработкой запроса на сертификат.
        /// </param>
        public ServerExitDecorator(IServerPolicy serverPolicy)
        {
            // Null is rejected here, so the forwarding members can always dereference
            // serverPolicy.
            Guard.IsNotNull(serverPolicy, "serverPolicy");
            this.serverPolicy = serverPolicy;
        }

        /// <summary>
        /// Возвращает значение указанного свойства запроса на сертификат.
        /// </summary>
        /// <param name="propertyName">
        /// Имя требуемого свойства.
        /// </param>
        /// <returns></returns>
        Object IServerExit.GetRequestProperty(String propertyName)
        {
            // Exposes only the read side of IServerPolicy, so exit code can inspect a request but
            // not change it.
            return this.serverPolicy.GetRequestProperty(propertyName);
        }

        /// <summary>
        /// Возвращает указанный атрибут запроса на сертификат.
        /// </summary>
        /// <param name="attributeName">
        /// Имя требуемого атрибута запроса на сертификат
        /// </param>
        /// <returns></returns>
        String IServerExit.GetRequestAttribute(String attributeName)
        {
            return this.serverPolicy.GetRequestAttribute(attributeName);
        }


        /// <summary>
        /// Возвращает указанное свойство сертификата.
        /// </summary>
        /// <param name="propertyName">
        /// Имя требуемого свойства сертифката
        /// </param>
        /// <returns></returns>
        Object IServerExit.GetCertificateProperty(String propertyName)
        {
            return this.serverPolicy.GetCertificateProperty(propertyName);
        }

        /// <summary>
        /// Возвращает указанное расширение сертификата.
        /// </summary>
        /// <param name="extensionNameOrOid">
        /// ИД или имя требуемого расширения сертификата.
        /// </param>
        /// <returns></returns>
        StatedX509Extension IServerExit.GetCertificateExtension(String extensionNameOrOid)
        {
            // Takes an OID or a name and returns the extension with its enabled state.
            return this.serverPolicy.GetCertificateExtension(extensionNameOrOid);
        }
    }
}
