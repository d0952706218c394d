/*
 * Renames the current authority by replacing all of its AuthorityName rows and the first line of
 * its base name's common name. Run deletes the old rows, adds one to three new ones through
 * AddAuthorityNames, then edits the base name loaded from its reference.
 */
using System;
using System.Linq;

using CryptoPro.Configuration;
using CertificateService.BusinessEntities;

namespace CertificateService.BusinessLogic
{
    using C = CryptoPro.Native.Guard;

    public class RenameAuthorityTransaction : CertScript
    {
        public void Run(string newName)
        {
            C.IsNotNullOrEmpty(newName, "newName");

            Authority authority = this.Current.Authority;
            if (!authority.AuthorityNames.IsLoaded)
            {
                authority.AuthorityNames.Load();
            }

            CertificateServiceRepository repository = this.Current.Repository;
            // ToArray takes a snapshot, because deleting while enumerating the live collection
            // would change it during iteration.
            foreach (AuthorityName name in authority.AuthorityNames.ToArray())
            {
                repository.DeleteObject(name);
            }
            
            AddAuthorityNames(newName);

            if (!authority.BaseNameReference.IsLoaded)
            {
                authority.BaseNameReference.Load();
            }

            // Only the first line of a multi-line common name is replaced; the remaining lines are
            // kept. The lines are split and rejoined on "\n", the separator of the name's values.
            string[] lines = authority.BaseName.CommonName.Split(
                new string[] { "\n" },
                StringSplitOptions.RemoveEmptyEntries);
            // Empty lines are dropped by the split and not restored on rejoin; for example "Old
            // CA\nBranch" renamed to "New CA" becomes "New CA\nBranch".
            lines[0] = newName;

            // Writes back through the common name attribute, 2.5.4.3.
            authority.BaseName["2.5.4.3"] = 
                string.Join(
                    "\n",
                    lines);
        }

        /// <summary>
        /// Adds the name as given, then its sanitized form and its sanitized short form, each only
        /// when it differs from the names already added, so no two rows carry the same text.
        /// </summary>
        private void AddAuthorityNames(string name)
        {
            var authorityNames = this.Current.Authority.AuthorityNames;
            var authorityName = new AuthorityName();
            authorityName.SetName(name);
            authorityNames.Add(authorityName);

            var sanitizedName = new SanitizedName(name);
            string sanitizedNameString = sanitizedName.ToString();
            if (!sanitizedNameString.Equals(name)) 
            {
                authorityName = new AuthorityName();
                authorityName.SetName(sanitizedNameString);
                authorityNames.Add(authorityName);
            }

            var sanitizedShortName = new SanitizedShortName(name);
            string sanitizedShortNameString = sanitizedShortName.ToString();
            if (!sanitizedShortNameString.Equals(name) && 
                !sanitizedShortNameString.Equals(sanitizedNameString)) 
            {
                authorityName = new AuthorityName();
                authorityName.SetName(sanitizedShortNameString);
                authorityNames.Add(authorityName);
            }
        }
    }
}
