namespace CertificateService.BusinessEntities
{
    using System;
    using System.Data.Objects.DataClasses;

    /// <summary>
    /// A person authorised to administer an authority (table AuthPersons); owns signing
    /// certificates.
    /// </summary>
    public class AuthPerson : EntityObject
    {
        [EdmScalarProperty(EntityKeyProperty = true)]
        public Guid AuthPersonId
        {
            get { return this.GetValue<Guid>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// The Windows account in canonical form.
        /// </summary>
        public string AccountName
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        public int ContainerId
        {
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// 0 active, 1 on hold.
        /// </summary>
        public byte PersonStatus
        {
            get { return this.GetValue<byte>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Foreign key of Authority; the persons go with their authority.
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
            get { return this.GetReference<Authority>("AuthorityId", "AuthPersons", true); }
        }

        /// <summary>
        /// Foreign key of Name.
        /// </summary>
        public Guid NameId
        {
            get { return this.GetValue<Guid>(); }
            set { this.SetValue(value); }
        }

        public Name Name
        {
            get { return this.NameReference.Value; }
            set { this.NameReference.Value = value; }
        }

        public EntityReference<Name> NameReference
        {
            get { return this.GetReference<Name>("NameId"); }
        }

        public EntityCollection<SigningCert> SigningCerts
        {
            get { return this.GetCollection<SigningCert>("AuthPersonReference"); }
        }
    }
}
