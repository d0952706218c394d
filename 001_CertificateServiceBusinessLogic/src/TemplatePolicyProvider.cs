using System.Collections.Generic;
using CryptoPro.Configuration;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Предоставляет политику развязанную с конкретным экземпляром ЦС.
    /// </summary>
    public class TemplatePolicyProvider : IPolicyProvider
    {
        /// <summary>
        /// Шаблон, в котором политика определена.
        /// </summary>
        private PkiCertTemplate template;

        /// <summary>
        /// Конфигурация.
        /// </summary>
        private IConfigEntryNavigator navigator;

        /// <summary>
        /// Создает новый экземпляр класса TemplatePolicyProvider.
        /// </summary>
        /// <param name="template">
        /// Шаблон, в котором политика определена.
        /// </param>
        /// <param name="navigator">
        /// Конфигурация.
        /// </param>
        public TemplatePolicyProvider(PkiCertTemplate template, IConfigEntryNavigator navigator)
        {
            this.template = template;
            this.navigator = navigator;
        }

        /// <summary>
        /// Returns policy modules.
        /// </summary>
        /// <returns></returns>
        IEnumerable<IPolicyModule> IPolicyProvider.GetPolicies()
        {
            // NOTE: данный провайдер вызывает Initialize(), передавая ссылку на
            //       соответствующий шаблон.

            var pki = new Pki
            {
                Templates = { template },
                Rdns = template.Policy.Rdns,
                Strings = template.Policy.Strings
            };

            // Читаем из секции "CTN_OwnerPolicyName". Исключение в случае отсутствия
            // не требуется: используем эталонную реализацию для этого случая.
            TemplatePolicy templatePolicy = new TemplatePolicy();
            // Initialize runs on every call, so each call returns a freshly configured module.
            templatePolicy.Initialize(navigator, pki);

            return new IPolicyModule[] { templatePolicy };
        }
    }
}
