namespace CertificateService.BusinessEntities
{
    using System;
    using System.Data.Objects.DataClasses;
    using System.Security.Cryptography;
    using System.Text;
    using CryptoPro.Native;

    /// <summary>
    /// One of the names under which an authority is found (table AuthorityNames); looked up by
    /// NameHash, so the spelling of a name may differ in case and surrounding blanks.
    /// </summary>
    public class AuthorityName : EntityObject
    {
        [EdmScalarProperty(EntityKeyProperty = true)]
        public Guid AuthorityNameId
        {
            get { return this.GetValue<Guid>(); }
            set { this.SetValue(value); }
        }

        public string Name
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// HashName(Name).
        /// </summary>
        public byte[] NameHash
        {
            get { return this.GetValue<byte[]>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Foreign key of Authority; the names go with their authority.
        /// </summary>
        public Guid AuthorityId
        {
            get { return this.GetValue<Guid>(); }
            set { this.SetValue(value); }
        }

        public Authority Authority
        {
            get { return this.AuthorityReference.Value; }
            set { this.AuthorityReference.Value = value; }
        }

        public EntityReference<Authority> AuthorityReference
        {
            get { return this.GetReference<Authority>("AuthorityId", "AuthorityNames", true); }
        }

        /// <summary>
        /// SHA-1 of the trimmed, upper-cased (invariant) name in UTF-16LE.
        /// </summary>
        public static byte[] HashName(string authorityName)
        {
            Guard.IsNotNull(authorityName, "authorityName");

            byte[] text = Encoding.Unicode.GetBytes(authorityName.Trim().ToUpperInvariant());
            using (var sha1 = SHA1.Create())
            {
                return sha1.ComputeHash(text);
            }
        }

        public void SetName(string name)
        {
            Guard.IsNotNullOrEmpty(name, "name");

            this.Name = name;
            this.NameHash = HashName(name);
        }
    }
}
