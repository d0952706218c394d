using CryptoPro.Configuration;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// An SettingsNavigator which returns empty settings all the time.
    /// </summary>
    public class NullSettingsNavigator : SettingsNavigator
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public NullSettingsNavigator() : base(string.Empty, string.Empty)
        {
        }
    }
}
