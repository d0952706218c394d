/*
 * Builds key container names of the form "authority(account)(index)" from a sanitized simple name
 * of the authority, the account name with backslashes replaced by underscores, and an index.
 * CreateContainerName sets the index to one more than the number of signing certificates already
 * recorded for that authority and account.
 */
namespace CertificateService.BusinessLogic
{
    using System;
    using System.Globalization;
    using System.Linq;
    using CryptoPro.Native;
    using BusinessEntities;
    using CryptoPro.Configuration;

    public static class CryptoProContainerNameProvider
    {
        public static string GetContainerName(Authority authority, AuthPerson ap, int desiredIndex)
        {
            Guard.IsNotNull(authority, "authority");
            Guard.IsNotNull(ap, "authPerson");
            Guard.AreGreaterOrEqualThan(0, desiredIndex, "desiredIndex");

            // получим garbage-free имена для УЦ и аккаунт-принципала
            var aname = AuthoritySimpleName.GetSimpleName(authority);
            var safeAname = new SanitizedShortName(aname).ToString();
            var safeApname = ap.AccountName.Replace(@"\", "_");

            // строки формата: (УЦ)(Принципал)(индекс)
            return String.Format(
                CultureInfo.InvariantCulture,
                "{0}({1})({2})",
                safeAname,
                safeApname,
                desiredIndex);
        }

        public static string CreateContainerName(CertScriptContext current, AuthPerson ap)
        {
            var authorityId = current.Authority.AuthorityId;
            var certs = from sc in current.Repository.SigningCerts
                        where sc.AuthPerson.Authority.AuthorityId == authorityId
                        where sc.AuthPerson.AccountName == ap.AccountName
                        select sc.CertVersionId;

            // The index counts records rather than checking which names exist. With two recorded
            // certificates the new name ends in "(3)", and with none it ends in "(1)".
            var desiredIndex = certs.Count() + 1;

            return GetContainerName(current.Authority, ap, desiredIndex);
        }
    }
}
