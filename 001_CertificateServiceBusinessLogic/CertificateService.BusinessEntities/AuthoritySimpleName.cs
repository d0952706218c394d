namespace CertificateService.BusinessEntities
{
    using System;
    using System.Linq;
    using CryptoPro.Native;

    /// <summary>
    /// The simple name of a CA: the first non-empty line of the common name of its base name, the
    /// name it was created and is listed (EnumInstanceTransaction) under.
    /// </summary>
    public static class AuthoritySimpleName
    {
        public static string GetSimpleName(Authority authority)
        {
            Guard.IsNotNull(authority, "authority");

            if (authority.BaseName == null && !authority.BaseNameReference.IsLoaded)
            {
                authority.BaseNameReference.Load();
            }

            Name baseName = authority.BaseName;
            if (baseName == null)
            {
                throw new InvalidOperationException("У центра сертификации не задано имя");
            }

            string commonName = baseName.CommonName ?? string.Empty;
            return commonName
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault() ?? string.Empty;
        }
    }
}
