/*
 * Builds a PersonInfo for one account of the current authority. The account name and status come
 * from the repository record, and the full name, when present, comes from the first non-empty line
 * of the common name.
 */
using CertificateService.BusinessEntities;
using CryptoPro.ComTypes;

namespace CertificateService.BusinessLogic
{
    public class GetPersonInfoTransaction : CertScript
    {
        public IPersonInfo Run(string accountName)
        {
            var repository = this.Current.Repository;
            var authorityName = this.Current.AuthorityName;
            var authority = this.Current.Authority;
            var person = repository.GetAuthPerson(authority.AuthorityId, authorityName, accountName);
            var result = new PersonInfo(person.AccountName, (PersonStatus)person.PersonStatus);
            // The name relation is loaded on demand so that person.Name is filled before it is
            // read.
            if (!person.NameReference.IsLoaded)
            {
                person.NameReference.Load();
            }

            if (person.Name != null && !string.IsNullOrEmpty(person.Name.CommonName))
            {
                // For example, "CA Operator" + NewLine + "Unit" gives "CA Operator", and
                // RemoveEmptyEntries skips any leading blank lines.
                result.FullName = person.Name.CommonName.Split(new[] { System.Environment.NewLine }, System.StringSplitOptions.RemoveEmptyEntries)[0];
            }

            return result;
        }
    }
}
