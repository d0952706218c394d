/*
 * Holds one process-wide Unity container built from the "unity" configuration section. The
 * Container getter builds it on first access under a lock and returns the same instance
 * afterwards. A failure is logged and rethrown, and the field stays null, so the next access tries
 * again.
 */
namespace CertificateService.BusinessLogic
{
    using System;
    using System.Configuration;
    using global::Unity;
    using global::Unity.Configuration;

    using CryptoPro.Native;

    public static class Unity
    {
		/// <summary>
		/// Контейнер Unity.
		/// </summary>
		private static IUnityContainer container;

        /// <summary>
        /// Guards both the null check and the assignment, so concurrent first calls cannot build
        /// two containers.
        /// </summary>
        private static readonly object containerLock = new object();

        /// <summary>
        /// Контейнер модулей.
        /// </summary>
        public static IUnityContainer Container 
        { 
            // Lazily built on first access, under a lock, so concurrent first calls build one
            // container.
            get
            {
                lock (containerLock)
                {
                    if (container == null)
                    {
                        try
                        {
                            // Assigned only when the build succeeds.
                            container = InitializeUnityContainer();
                        }
                        catch(Exception ex)
                        {
                            string messageInfo = "Не удалось инициализироватьподключаемые модули Unity";
                            string source = "Unity.InitializeUnityContainer";
                            Logger.Instance.PulseException(messageInfo, source, string.Empty, ex.Message);
                            throw;
                        }
                    }
                    return container; 
                }
            }
        }

        /// <summary>
        /// Creates a container and applies the section's default container configuration to it; if
        /// that fails, the partly built container is disposed before the exception is rethrown, so
        /// none is returned half configured.
        /// </summary>
        private static IUnityContainer InitializeUnityContainer()
        {
            IUnityContainer boostrapContainer = null;
            try
            {
                boostrapContainer = new UnityContainer();

                var unityConfigurationSection = (UnityConfigurationSection)ConfigurationManager.GetSection("unity");
                // GetSection gives null when the config file has no "unity" section.
                if(unityConfigurationSection == null)
                {
                    throw new InvalidOperationException("Секция настроек модулей политики и выхода (\"unity\") не найдена");
                }
                unityConfigurationSection.Containers.Default.Configure(boostrapContainer);
            }
            catch
            {
                if (boostrapContainer != null)
                {
                    boostrapContainer.Dispose();
                }
                throw;
            }

            return boostrapContainer;
        }
    }
}
