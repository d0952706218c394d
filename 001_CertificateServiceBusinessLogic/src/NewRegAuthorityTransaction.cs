/*
 * Registers a registration authority under the current authority and can add CRL and CA
 * certificate publication paths for it. Run rejects a name the repository already finds, then adds
 * the name and the record. For each non-empty folder it appends a flags-prefixed URL to the
 * matching multi-string property. AppendToMultiStringProperty writes the extended list both to a
 * new configured-source navigator and to Current.Navigator, committing each.
 */
using System;
using System.Globalization;

using CertificateService.BusinessEntities;
using CryptoPro.Configuration;
using System.Linq;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Процесс регистрации нового регистрирующего центра.
    /// </summary>
    public class NewRegAuthorityTransaction: CertScript
    {
        /// <summary>
        /// Реализация бизнес-логики для регистрации нового регистрирующего центра.
        /// </summary>
        public void Run(string account, Name name, string cdpFolder, string aiaFolder)
        {
            // The first non-empty line of the common name, split on Environment.NewLine, is the
            // lookup key; an empty common name makes First throw.
            var regName = name.CommonName.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).First();
            if (IsRegAuthorityRegistered(regName))
                throw new InvalidOperationException("ЦР уже зарегистрирован");

            var regAuthority = new RegAuthority
                {
                    AccountName = SecurityUtilities.ConvertAccountNameToCanonicForm(account),
                    Name = name
                };
            CertificateServiceRepository repository = Current.Repository;
            Authority authority = Current.Authority;
            repository.AddToNames(name);
            repository.AddToRegAuthorities(regAuthority);
            // The record is linked to the authority and added to the repository, but nothing is
            // saved in this method.
            authority.RegAuthorities.Add(regAuthority);

            // Регистрируем расширения CDP и AIA
            if (!string.IsNullOrEmpty(cdpFolder))
            {
                // +CDP
                // Файл списка отозванных сертификатов
                const int CdpFlags = 6;
                const string FileNameFormat = @"%17%9.crl";

                // The flag number, a colon, the folder and the file pattern are joined as given,
                // with no separator inserted between the folder and the pattern, e.g. "6:" +
                // folder + "%17%9.crl".
                string uri = CdpFlags + ":" + cdpFolder + FileNameFormat;
                AppendToMultiStringProperty(Current.Settings.CRLPublicationURLs, "CRLPublicationURLs", uri);
            }

            if (!string.IsNullOrEmpty(aiaFolder))
            {
                const int AiaFlags = 2;
                const string FileNameFormat = "%17.crt";

                // The flag is formatted with the invariant culture before it is joined into the
                // URL.
                string flags = AiaFlags.ToString(CultureInfo.InvariantCulture);
                string uri = flags + ":" + aiaFolder + FileNameFormat;
                AppendToMultiStringProperty(Current.Settings.CACertPublicationURLs, "CACertPublicationURLs", uri);
            }
        }

        void AppendToMultiStringProperty(System.Collections.Specialized.StringCollection values, string propertyName, string value)
        {
            // Обновляем значение в базе данных
            var navigator = new ConfigEntryNavigator(Current.Authority, string.Empty, ConfigEntrySource.Configured);
            // The new array holds the existing values plus one slot. A null collection gives a
            // one-element array with only the new URL, and two existing URLs give length 3 with
            // the new URL at index 2. The existing list comes from Current.Settings as it stands
            // at the time of the call.
            int length = (values != null) ? values.Count + 1 : 1;
            var multiStringValue = new string[length];
            if (values != null)
                values.CopyTo(multiStringValue, 0);
            multiStringValue[length - 1] = value;
            navigator.SetPropertyValue(string.Empty, propertyName, multiStringValue);
            navigator.Commit();

            // Обновлем текущее значение 
            Current.Navigator.SetPropertyValue(string.Empty, propertyName, multiStringValue);
            // The same array is written to the current navigator and committed, so both the
            // configured entry and the current navigator hold the new list.
            Current.Navigator.Commit();
        }

        // Убедиться, что наименование регистрирующего центра отсутствует
        bool IsRegAuthorityRegistered(string name)
        {
            // Existence is decided by whether GetRegAuthority throws ArgumentOutOfRangeException:
            // a throw means the name is not registered. Any other exception reaches the caller.
            CertificateServiceRepository repository = Current.Repository;
            string authorityName = Current.AuthorityName;
            Guid authorityId = Current.Authority.AuthorityId;
            try
            {
                repository.GetRegAuthority(authorityId, authorityName, name);
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
            return true;
        }
    }
}
