/*
 * Entity for one CRL row: its numbers, dates, entry count, raw bytes and publication state, plus
 * links to the authority and signing certificate it belongs to. No property keeps a field of its
 * own. Each scalar property reads and writes through GetValue and SetValue of the base object.
 * Each link is a Guid foreign key paired with a navigation property that goes through an
 * EntityReference.
 */
namespace CertificateService.BusinessEntities
{
    using System;
    using System.Data.Objects.DataClasses;

    /// <summary>
    /// A CRL issued by an authority with one of its signing certificates (table Crls), with its
    /// publication state.
    /// </summary>
    public class Crl : EntityObject
    {
        /// <summary>
        /// RowId is the entity key. CompatRowId is a separate, store-generated number, so a new row
        /// has no CompatRowId until the store assigns one.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty = true)]
        public Guid RowId
        {
            get { return this.GetValue<Guid>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Row number given by the store, shown to administrators.
        /// </summary>
        [StoreGenerated]
        public int CompatRowId
        {
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }

        public int Number
        {
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// For a delta CRL, the number of its base CRL.
        /// </summary>
        public int MinBase
        {
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// 1 for a delta CRL, 0 for a base CRL.
        /// </summary>
        public int IsDelta
        {
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }

        public int EntryCount
        {
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }

        public DateTimeOffset ThisUpdate
        {
            get { return this.GetValue<DateTimeOffset>(); }
            set { this.SetValue(value); }
        }

        public DateTimeOffset NextUpdate
        {
            get { return this.GetValue<DateTimeOffset>(); }
            set { this.SetValue(value); }
        }

        public DateTimeOffset ThisPublish
        {
            get { return this.GetValue<DateTimeOffset>(); }
            set { this.SetValue(value); }
        }

        public DateTimeOffset NextPublish
        {
            get { return this.GetValue<DateTimeOffset>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Effective and LastPublished are nullable, so a row can leave them unset. ThisUpdate,
        /// NextUpdate, ThisPublish, NextPublish and PropagationComplete always hold a value.
        /// </summary>
        public DateTimeOffset? Effective
        {
            get { return this.GetValue<DateTimeOffset?>(); }
            set { this.SetValue(value); }
        }

        public DateTimeOffset? LastPublished
        {
            get { return this.GetValue<DateTimeOffset?>(); }
            set { this.SetValue(value); }
        }

        public DateTimeOffset PropagationComplete
        {
            get { return this.GetValue<DateTimeOffset>(); }
            set { this.SetValue(value); }
        }

        public int PublishAttempts
        {
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// CrlPublishIndications flags.
        /// </summary>
        public int PublishInfo
        {
            // Holds CrlPublishIndications bits ORed together. For example, CR_PUB_FILECOPYERROR
            // plus CR_PUB_DSBELOWBASE is 0x200 | 0x2000 = 0x2200 (8704). A test for one bit masks
            // it, as in (PublishInfo & 0x200) != 0.
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }

        public int PublishStatusCode
        {
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }

        public string PublishError
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        public byte[] RawCrl
        {
            get { return this.GetValue<byte[]>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Foreign key of Authority; the CRLs go with their authority.
        /// </summary>
        public Guid AuthorityId
        {
            get { return this.GetValue<Guid>(); }
            set { this.SetValue(value); }
        }

        public Authority Authority
        {
            // Reads through AuthorityReference.Value. This is null when the reference yields no
            // entity; AuthoritySimpleName.GetSimpleName handles the same case for BaseName by
            // calling Load.
            get { return this.AuthorityReference.Value; }
            set { this.AuthorityReference.Value = value; }
        }

        public EntityReference<Authority> AuthorityReference
        {
            // Passes null where AuthPerson, AuthorityName and RegAuthority pass the name of their
            // collection on Authority. Authority exposes no collection of CRLs.
            get { return this.GetReference<Authority>("AuthorityId", null, true); }
        }

        /// <summary>
        /// Foreign key of SigningCert; the CRLs go with the certificate that signed them.
        /// </summary>
        public Guid SigningCertId
        {
            get { return this.GetValue<Guid>(); }
            set { this.SetValue(value); }
        }

        public SigningCert SigningCert
        {
            get { return this.SigningCertReference.Value; }
            set { this.SigningCertReference.Value = value; }
        }

        public EntityReference<SigningCert> SigningCertReference
        {
            // Same form as AuthorityReference: null for the back-collection name, with the same
            // trailing true argument.
            get { return this.GetReference<SigningCert>("SigningCertId", null, true); }
        }
    }
}
