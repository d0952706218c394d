namespace CertificateService.BusinessEntities
{
    using System;
    using System.Data.Objects.DataClasses;

    /// <summary>
    /// A CA instance (table Authorities): its subject name and its settings trees.
    /// </summary>
    public class Authority : EntityObject
    {
        [EdmScalarProperty(EntityKeyProperty = true)]
        public Guid AuthorityId
        {
            get { return this.GetValue<Guid>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// The settings tree as configured (applied to RunningSettings by ServerControl).
        /// </summary>
        public string ConfiguredSettings
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// The settings tree in force.
        /// </summary>
        public string RunningSettings
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Foreign key of BaseName.
        /// </summary>
        public Guid BaseNameId
        {
            get { return this.GetValue<Guid>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// The subject name of the CA.
        /// </summary>
        public Name BaseName
        {
            get { return this.BaseNameReference.Value; }
            set { this.BaseNameReference.Value = value; }
        }

        public EntityReference<Name> BaseNameReference
        {
            get { return this.GetReference<Name>("BaseNameId"); }
        }

        public EntityCollection<AuthorityName> AuthorityNames
        {
            get { return this.GetCollection<AuthorityName>("AuthorityReference"); }
        }

        public EntityCollection<AuthPerson> AuthPersons
        {
            get { return this.GetCollection<AuthPerson>("AuthorityReference"); }
        }

        public EntityCollection<RegAuthority> RegAuthorities
        {
            get { return this.GetCollection<RegAuthority>("AuthorityReference"); }
        }

        public EntityCollection<Request> Requests
        {
            get { return this.GetCollection<Request>("AuthorityReference"); }
        }

        public string GetSimpleName()
        {
            return AuthoritySimpleName.GetSimpleName(this);
        }
    }
}
