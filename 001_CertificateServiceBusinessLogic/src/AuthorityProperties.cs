/*
 * Resolves certification-authority property names to values for one script context. The
 * constructor fills two tables: fixed values worked out once from instance settings and the
 * environment, and handlers that are called on each lookup with a certificate index. Get first
 * tries an exact fixed name, then splits off an optional ".N" suffix, picks a default index when
 * none is given, and calls the matching handler. Unknown names raise InvalidOperationException.
 * Most handlers fetch the authority's signing certificate for the index through the context
 * repository, so Current must be set before any lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using CryptoPro.Configuration;
using CryptoPro.Native;
using CryptoPro.Native.CertSrv;
using CertificateService.BusinessEntities;

namespace CertificateService.BusinessLogic
{
    public class AuthorityProperties
    {
        // Типы делегатов
        private delegate object GetPropertyHandler(int certindex);

        /// <summary>
        /// Supplies the settings, repository and authority that every handler reads.
        /// </summary>
        private CertScriptContext Current { get; set; }
        /// <summary>
        /// Default certificate index for the version-specific names in GetDefaultIndex when the
        /// caller gives no ".N" suffix.
        /// </summary>
        private int issuingCertVersionId;
        /// <summary>
        /// Holds values fixed at construction. Get returns them only for an exact name, because an
        /// indexed form such as "ClockSkewMinutes.1" is split and sent to the handler table.
        /// </summary>
        private Dictionary<string, object> staticEnvironments = new Dictionary<string, object>();
        /// <summary>
        /// Holds handlers called with a certificate index on every Get. Each name is added once,
        /// since Dictionary.Add throws on a duplicate key.
        /// </summary>
        private Dictionary<string, GetPropertyHandler> dynamicEnvironments = new Dictionary<string, GetPropertyHandler>();

        public AuthorityProperties(CertScriptContext current, int issuingCertVersionId)
        {
            this.Current = current;
            this.issuingCertVersionId = issuingCertVersionId;

            Properties.InstanceSettings instanceSettings = this.Current.Settings;

            // Тип центра сертификации
            int CAType = instanceSettings.CAType;
            // An undefined CAType is left out. Exist("CAType") is then false, and Get("CAType")
            // falls through to the handler table and throws InvalidOperationException.
            if (Enum.IsDefined(typeof(CATypeEnum), CAType))
            {
                this.staticEnvironments.Add("CAType", CAType);
            }

            // Интеграция с Active Directory
            this.staticEnvironments.Add("fUseDS", 0);

            // DNS имя сервера
            this.staticEnvironments.Add("MachineDNSName", instanceSettings.CAServerName);

            // Короткое имя сервера
            this.staticEnvironments.Add("MachineShortName", Environment.MachineName);

            // Ключ в реестре, содержащий настройки модуля политики
            this.staticEnvironments.Add("ModuleRegistryLocation", String.Empty);

            this.dynamicEnvironments.Add("SanitizedCAName", GetSanitizedCAName);
            this.dynamicEnvironments.Add("SanitizedShortName", GetSanitizedShortName);

            this.staticEnvironments.Add("ClockSkewMinutes", instanceSettings.ClockSkewMinutes);

            // Текущий пользователь
            this.dynamicEnvironments.Add("AuthPersonName", GetAuthPersonName);

            // Количество сертификатов
            this.dynamicEnvironments.Add("CertCount", GetSignCertCount);

            // Состояние сертификата
            this.dynamicEnvironments.Add("CertState", GetSignCertState);

            // Инедентификатор сертификата
            this.dynamicEnvironments.Add("CertSuffix", GetSignCertSuffix);

            // Инедентификатор списка отзыва
            this.dynamicEnvironments.Add("CRLIndex", GetCRLIndex);

            // Версия списка отзыва
            this.dynamicEnvironments.Add("CRLState", GetCRLState);

            // Тип списка отзыва
            this.dynamicEnvironments.Add("CRLSuffix", GetCRLSuffix);

            // Корневой сертификат в виде двоичных данных
            this.dynamicEnvironments.Add("RawCACertificate", GetRawCACertificate);

            // Список отзыва в виде двоичных данных
            this.dynamicEnvironments.Add("RawCRL", GetRawCRL);

            this.dynamicEnvironments.Add("RequesterCAAccess", GetRequesterCAAccess);
        }

        /// <summary>
        /// Returns true for an exact name in either table, or for a handler name with a numeric
        /// suffix. "CertSuffix.2" is true, while "CertSuffix.x" is false because a non-numeric
        /// suffix gives no index.
        /// </summary>
        public bool Exist(string propertyName)
        {
            if (this.staticEnvironments.ContainsKey(propertyName) || this.dynamicEnvironments.ContainsKey(propertyName))
                return true;

            int? index;
            string name = SplitIndex(propertyName, out index);
            if (index == null) return false;

            // Fixed values take no index (Get does not resolve "CAType.1").
            return this.dynamicEnvironments.ContainsKey(name);
        }

        /// <summary>
        /// Example: "CertSuffix.3" calls the CertSuffix handler with 3, "CertSuffix" calls it with
        /// issuingCertVersionId, and "CertCount" gets index 0.
        /// </summary>
        public object Get(string propertyName)
        {
            string name;
            int index;
            if (this.staticEnvironments.ContainsKey(propertyName))
                return this.staticEnvironments[propertyName];
            else
            {
                int? parsedIndex;
                name = SplitIndex(propertyName, out parsedIndex);
                // A missing or non-numeric suffix falls back to the default index, so "CRLState.x"
                // reads the same as "CRLState".
                index = parsedIndex == null ? this.GetDefaultIndex(name) : parsedIndex.GetValueOrDefault();      
            }

            return this.Get(name, index);
        }

        /// <summary>
        /// Splits at the first dot into a name and a suffix. The suffix must parse as an unsigned
        /// integer, so "-1" or "1a" gives a null index but the name is still stripped.
        /// </summary>
        private static string SplitIndex(string propertyName, out int? index)
        {
            int dotIndex = propertyName.IndexOf('.', 0);
            // Position 0 means a leading dot, which counts as no suffix, so ".5" is returned whole
            // with no index.
            if (dotIndex <= 0)
            {
                index = null;
                return propertyName;
            }

            string name = propertyName.Substring(0, dotIndex);
            string idxString = propertyName.Remove(0, dotIndex + 1);

            uint idx;
            if (uint.TryParse(idxString, out idx))
                index = (int)idx;
            else
                index = null;

            return name;
        }

        /// <summary>
        /// Only the certificate-version and CRL-version properties default to the issuing version.
        /// The other handlers ignore the index, so 0 does no harm for them.
        /// </summary>
        private int GetDefaultIndex(string propertyName)
        {
            if (propertyName == "CRLSuffix" ||
                propertyName == "CRLIndex" ||
                propertyName == "CRLState" ||
                propertyName == "RawDeltaCRL" ||
                propertyName == "RawCRL" ||
                propertyName == "CertSuffix" ||
                propertyName == "RawCACertificate" ||
                propertyName == "CertState" ||
                propertyName == "AuthPersonName")
                return issuingCertVersionId;
            else
                return 0;
        }

        private object Get(string propertyName, int certindex)
        {
            if (this.dynamicEnvironments.ContainsKey(propertyName))
                return this.dynamicEnvironments[propertyName](certindex);
            else
                throw new InvalidOperationException(
                    "Запрашиваемое свойство центра сертификации не поддерживается.");
        }

        #region  Методы создания свойств

        // Текущий пользователь
        private object GetAuthPersonName(int certindex)
        {
            // Loads the person and name references on demand before reading them. Returns the
            // account name when there is no name or the common name is empty. Otherwise it returns
            // the first line of the common name, so "Ivanov\r\nDept" gives "Ivanov".
            CertificateServiceRepository repository = this.Current.Repository;
            Guid authorityId = this.Current.Authority.AuthorityId;

            // Without an index, certindex is the version given at construction.
            SigningCert signingCert = repository.GetSigningCert(authorityId, certindex);
            if (!signingCert.AuthPersonReference.IsLoaded)
                signingCert.AuthPersonReference.Load();

            if (!signingCert.AuthPerson.NameReference.IsLoaded)
                signingCert.AuthPerson.NameReference.Load();

            if (signingCert.AuthPerson.Name == null)
                return signingCert.AuthPerson.AccountName;

            // Вырезка подстроки до первого перевода строки
            string displayName = signingCert.AuthPerson.Name.CommonName;
            if (String.IsNullOrEmpty(displayName)) return signingCert.AuthPerson.AccountName;
            char[] separators = new char[] { '\n', '\r' };
            return displayName.Split(separators, StringSplitOptions.RemoveEmptyEntries)[0];
        }

        // Количество сертификатов
        private object GetSignCertCount(int certindex)
        {
            // The index is ignored. The count comes from a separate transaction script built on
            // the same context.
            GetSigningCertCountTransaction transaction =
                CertScript<GetSigningCertCountTransaction>.Create(Current);
            return transaction.Run();
        }

        // Состояние сертификата
        private object GetSignCertState(int certindex)
        {
            GetSigningCertStateTransaction transaction =
                CertScript<GetSigningCertStateTransaction>.Create(Current);
            // The state is returned as its integer value, so scripts receive a number.
            return (int)transaction.GetState(certindex);
        }

        // Инедентификатор сертификата
        private object GetSignCertSuffix(int certindex)
        {
            CertificateServiceRepository repository = this.Current.Repository;
            Guid authorityId = this.Current.Authority.AuthorityId;
            SigningCert sc = repository.GetSigningCert(authorityId, certindex);
            Guard.IsExpressionNotNull(sc, "sc");
            // Version 0 gives an empty suffix, and version 2 gives "(2)".
            if (sc.CertVersionId == 0) return String.Empty;

            StringBuilder suffix = new StringBuilder();
            suffix.Append('(');
            suffix.Append(sc.CertVersionId);
            suffix.Append(')');
            return suffix.ToString();
        }

        // Инедентификатор списка отзыва
        private object GetCRLIndex(int certindex)
        {
            CertificateServiceRepository repository = this.Current.Repository;
            Guid authorityId = this.Current.Authority.AuthorityId;
            SigningCert sc = repository.GetSigningCert(authorityId, certindex);
            Guard.IsNotNull(sc, "sc");

            // The CRL index is the signing certificate's private key version, not its certificate
            // version.
            return (int)sc.PrivateKeyVersionId;
        }

        // Версия списка отзыва
        private object GetCRLState(int certindex)
        {
            CertificateServiceRepository repository = this.Current.Repository;
            Guid authorityId = this.Current.Authority.AuthorityId;

            SigningCert sc = repository.GetSigningCert(authorityId, certindex);
            Guard.IsNotNull(sc, "sc");

            // Only base CRLs (MinBase 0) issued under this signing certificate are considered. The
            // first row of the descending order is taken and its PublishInfo is returned, or 0
            // when there is none.
            var crls = repository.Crls
                .Include("SigningCert")
                .Where(crl => crl.SigningCert.SigningCertId == sc.SigningCertId)
                .Where(crl => crl.MinBase == 0)
                .OrderByDescending(crl => crl.ThisPublish)
                .OrderByDescending(crl => crl.Number);
            Crl theLastCrl = crls.FirstOrDefault();
            return theLastCrl == null ? 0 : theLastCrl.PublishInfo;
        }

        // Тип списка отзыва
        private object GetCRLSuffix(int crlindex)
        {
            CertificateServiceRepository repository = this.Current.Repository;
            Guid authorityId = this.Current.Authority.AuthorityId;

            // The index is matched against the PrivateKeyVersionId of this authority's signing
            // certificates, not used as a certificate version. Negative values and key versions
            // with no certificate both throw ArgumentOutOfRangeException.
            if (crlindex < 0)
                throw new ArgumentOutOfRangeException("crlindex");

            var sigcerts = repository.SigningCerts
                .Where(sc => sc.AuthPerson.Authority.AuthorityId == authorityId)
                .Where(sc => sc.PrivateKeyVersionId == crlindex);
            SigningCert theLastCert = sigcerts.FirstOrDefault();
            if (theLastCert == null)
                throw new ArgumentOutOfRangeException("crlindex");

            // Key version 0 gives an empty suffix and 3 gives "(3)", the same format as the
            // certificate suffix.
            if (theLastCert.PrivateKeyVersionId == 0) return string.Empty;
            StringBuilder suffix = new StringBuilder(40);
            suffix.Append('(');
            suffix.Append(theLastCert.PrivateKeyVersionId);
            suffix.Append(')');
            return suffix.ToString();
        }

        // Корневой сертификат в виде двоичных данных
        private object GetRawCACertificate(int certindex)
        {
            CertificateServiceRepository repository = this.Current.Repository;
            Guid authorityId = this.Current.Authority.AuthorityId;

            SigningCert sc = repository.GetSigningCert(authorityId, certindex);
            Guard.IsNotNull(sc, "sc");

            // Returns a separate copy of the signing certificate's raw encoded bytes.
            return (byte[])sc.SstCertificate.X509Certificate.RawData.Clone();
        }

        // Список отзыва в виде двоичных данных
        private object GetRawCRL(int certindex)
        {
            CertificateServiceRepository repository = this.Current.Repository;
            Guid authorityId = this.Current.Authority.AuthorityId;

            SigningCert sc = repository.GetSigningCert(authorityId, certindex);
            Guard.IsNotNull(sc, "sc");

            var crls = repository.Crls
                .Include("SigningCert")
                .Where(crl => crl.SigningCert.SigningCertId == sc.SigningCertId)
                .Where(crl => crl.MinBase == 0)
                .OrderByDescending(crl => crl.ThisPublish)
                .OrderByDescending(crl => crl.Number);
            // Uses the same selection as GetCRLState, but returns null instead of 0 when no base
            // CRL exists.
            Crl theLastCrl = crls.FirstOrDefault();
            return theLastCrl != null ? theLastCrl.RawCrl : null;
        }

        // Является ли клиент администратором
        private object GetRequesterCAAccess(int certindex)
        {
            // Checks the principal on the current thread, so the result depends on the calling
            // thread's identity. It returns 1 for the "Admin" role and 0 otherwise, and the index
            // is ignored.
            return System.Threading.Thread.CurrentPrincipal.IsInRole("Admin") ? 1 : 0;
        }

        // Санитарное имя центра сертификации
        private object GetSanitizedCAName(int certindex)
        {
            // Derives the name from the authority's simple name on every call; the index is
            // ignored.
            Authority authority = this.Current.Authority;
            string caSimpleName = authority.GetSimpleName();
            SanitizedName sanitizedName = new SanitizedName(caSimpleName);
            return sanitizedName.ToString();
        }

        // Короткое имя центра сертификации
        private object GetSanitizedShortName(int certindex)
        {
            // Works like SanitizedCAName but produces the short-name form from the same simple
            // name.
            Authority caAuthority = this.Current.Authority;
            string caSimpleName = caAuthority.GetSimpleName();
            SanitizedShortName sanitizedShortName = new SanitizedShortName(caSimpleName);
            return sanitizedShortName.ToString();
        }

        #endregion
    }
  
}
