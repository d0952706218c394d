// Stand-in for the outside library CryptoPro.Configuration (not available here): only the members the sources call.
using System;
using System.Configuration;

namespace CryptoPro.Configuration
{
    public static class SettingsNavigatorExtensions
    {
        /// <summary>
        /// Key under which the settings' Context keeps the navigator (NavigatedSettingsProvider,
        /// CAPolicySettings and ExtRuleSettings read it back from there).
        /// </summary>
        public const string ContextKey = "Navigator";

        public static void SetNavigator(this SettingsBase settings, ISettingsNavigator navigator)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            settings.Context[ContextKey] = navigator;
        }
    }
}
