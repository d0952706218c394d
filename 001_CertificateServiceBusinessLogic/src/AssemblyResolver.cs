/*
 * Redirects assembly load requests that the runtime cannot satisfy to assemblies this code already
 * references. The constructor subscribes a static handler to the current AppDomain's
 * AssemblyResolve event, and Dispose unsubscribes it, so the mappings apply only while an instance
 * is alive. The handler matches the requested full name by prefix and returns the assembly that
 * defines a chosen type.
 */
using System;
using System.Reflection;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Подсистема вычисления сборок.
    /// </summary>
    /// <remarks>
    /// Требуется для загрузки центра сертификации ADWS.
    /// </remarks>
    public sealed class AssemblyResolver: IDisposable
    {
        /// <summary>
        /// Конструктор объекта для разрешения имен сборок.
        /// </summary>
        public AssemblyResolver()
        {
            // The delegate is kept in a field so that Dispose removes the same instance it added.
            this.handler = new ResolveEventHandler(MyResolveEventHandler);
            AppDomain.CurrentDomain.AssemblyResolve += this.handler;
        }

        /// <summary>
        /// Высвобождает ресурсы, используемые объектом.
        /// </summary>
        public void Dispose()
        {
            if (this.handler != null)
            {
                AppDomain.CurrentDomain.AssemblyResolve -= this.handler;
            }
        }

        /// <summary>
        /// Находит сборки, на которые имеются ссылки, но имя которых не совпадает с именем сборки с манифестом.
        /// </summary>
        private static Assembly MyResolveEventHandler(Object sender, ResolveEventArgs args)
        {
            var assemblyName = args.Name;
            // The trailing comma limits the match to this exact simple name, so a longer name such
            // as one with ".Extra" appended falls through. Version, culture, key token and letter
            // case are ignored.
            if (assemblyName.StartsWith("NortaVio.Configuration,", StringComparison.OrdinalIgnoreCase))
            {
                return Assembly.GetAssembly(typeof(CryptoPro.Configuration.NavigatedSettingsProvider));
            }

            if (assemblyName.StartsWith("NortaVio.ComTypes,", StringComparison.OrdinalIgnoreCase))
            {
                return Assembly.GetAssembly(typeof(CryptoPro.ComTypes.AuthorityKeyUsage));
            }

            if (assemblyName.StartsWith("CertificateService.KeySrv,", StringComparison.OrdinalIgnoreCase))
            {
                return Assembly.GetAssembly(typeof(CertificateService.KeySrv.IKeySrvAdmin));
            }

            if (assemblyName.StartsWith("CertificateService.BusinessEntities,", StringComparison.OrdinalIgnoreCase))
            {
                return Assembly.GetAssembly(typeof(CryptoPro.Configuration.IConfigEntryNavigator));
            }

            if (assemblyName.StartsWith("CertificateService.BusinessLogic,", StringComparison.OrdinalIgnoreCase))
            {
                return Assembly.GetAssembly(typeof(CryptoPro.Configuration.IPolicyModule));
            }

            if (assemblyName.StartsWith("NortaVio.Diagnostics,", StringComparison.OrdinalIgnoreCase))
            {
                return Assembly.GetAssembly(typeof(CryptoPro.Diagnostics.TraceableAttribute));
            }

            // Returning null lets the runtime try other handlers or fail the load as usual.
            return null;
        }

        private ResolveEventHandler handler = null;
    }
}
