namespace CertificateService.BusinessEntities
{
    using System;
    using System.Data.Objects.DataClasses;

    /// <summary>
    /// A registration authority of an authority (table RegAuthorities), with the user count it
    /// reported for the licence.
    /// </summary>
    public class RegAuthority : EntityObject
    {
        [EdmScalarProperty(EntityKeyProperty = true)]
        public Guid RegAuthorityId
        {
            get { return this.GetValue<Guid>(); }
            set { this.SetValue(value); }
        }

        public string AccountName
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Null until the RA reports a count.
        /// </summary>
        public int? CurrentCount
        {
            get { return this.GetValue<int?>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Foreign key of Authority; the RAs go with their authority.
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
            get { return this.GetReference<Authority>("AuthorityId", "RegAuthorities", true); }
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
    }
}
