/*
 * Entity for one certificate request row and, once issued, its certificate. The row holds the raw
 * request, requester data, dates, revocation and hold fields. Disposition stores the raw int;
 * DBDisposition casts it to DBDispositionId, and ReqDispositionId folds that into the three
 * outcomes a requester sees. Navigation properties link the request to its authority, a shared
 * public key row, two Name rows (the requested name and the certificate name), the signing
 * certificate, and collections of attributes and extensions. The Get*Name helpers return null
 * instead of throwing when no name is linked.
 */
namespace CertificateService.BusinessEntities
{
    using System;
    using System.Data.Objects.DataClasses;
    using CryptoPro.Cmc;

    /// <summary>
    /// A certificate request and, once issued, its certificate (table Requests).
    /// </summary>
    public class Request : EntityObject
    {
        /// <summary>
        /// RequestId is the entity key. CompatRequestId is assigned by the store, so it is only
        /// known after the row is saved.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty = true)]
        public Guid RequestId
        {
            get { return this.GetValue<Guid>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Number given by the store, shown to administrators and used in serial numbers.
        /// </summary>
        [StoreGenerated]
        public int CompatRequestId
        {
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// DBDispositionId value of the request (DBDisposition is the typed view).
        /// </summary>
        public int Disposition
        {
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }

        public string DispositionMessage
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// HRESULT of the last failure, 0 if none.
        /// </summary>
        public int StatusCode
        {
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Type flags given by the requester (0x80000 include CRLs, 0x40000 full CMC response).
        /// </summary>
        public int RequestType
        {
            // Flags combine by OR. A request asking for both CRLs and a full CMC response has
            // 0x80000 | 0x40000 = 0xC0000 (786432).
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Form of the request as parsed (PKCS#10, PKCS#7, full CMC).
        /// </summary>
        public CmcRequestType CmcRequestType
        {
            get { return this.GetValue<CmcRequestType>(); }
            set { this.SetValue(value); }
        }

        public int RequestInfo
        {
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }

        public byte[] RawRequest
        {
            get { return this.GetValue<byte[]>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// The certificate being renewed, if any.
        /// </summary>
        public byte[] RawOldCertificate
        {
            get { return this.GetValue<byte[]>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// The requester's attributes as name:value lines.
        /// </summary>
        public string RequestAttributes
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        public string RequesterName
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        public string CallerName
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        public DateTimeOffset SubmittedWhen
        {
            get { return this.GetValue<DateTimeOffset>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Nullable, unlike SubmittedWhen, which always holds a value.
        /// </summary>
        public DateTimeOffset? ResolvedWhen
        {
            get { return this.GetValue<DateTimeOffset?>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// When set, the public key is not checked for uniqueness.
        /// </summary>
        public bool SkipPubKey
        {
            get { return this.GetValue<bool>(); }
            set { this.SetValue(value); }
        }

        public string CertificateTemplate
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// The issued certificate (DER); null until issued.
        /// </summary>
        public byte[] RawCertificate
        {
            get { return this.GetValue<byte[]>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// SHA-1 thumbprint of RawCertificate.
        /// </summary>
        public byte[] CertificateHash
        {
            // Not derived here: setting RawCertificate does not update CertificateHash, unlike
            // PubKey.RawPublicKey, which sets its own hash. Whoever writes the certificate must
            // set both.
            get { return this.GetValue<byte[]>(); }
            set { this.SetValue(value); }
        }

        public string SerialNumber
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        public byte[] SubjectKeyIdentifier
        {
            get { return this.GetValue<byte[]>(); }
            set { this.SetValue(value); }
        }

        public string Upn
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// True when an administrator issued the certificate.
        /// </summary>
        public bool Officer
        {
            get { return this.GetValue<bool>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// NotBefore and NotAfter are nullable, so a row without a certificate can leave them
        /// unset.
        /// </summary>
        public DateTimeOffset? NotBefore
        {
            get { return this.GetValue<DateTimeOffset?>(); }
            set { this.SetValue(value); }
        }

        public DateTimeOffset? NotAfter
        {
            get { return this.GetValue<DateTimeOffset?>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// The revocation, pending revocation, hold and unhold fields are all nullable and are set
        /// independently. Nothing in this class keeps them consistent with Disposition.
        /// </summary>
        public DateTimeOffset? RevokedWhen
        {
            get { return this.GetValue<DateTimeOffset?>(); }
            set { this.SetValue(value); }
        }

        public DateTimeOffset? RevokedEffectiveWhen
        {
            get { return this.GetValue<DateTimeOffset?>(); }
            set { this.SetValue(value); }
        }

        public int? RevokedReason
        {
            get { return this.GetValue<int?>(); }
            set { this.SetValue(value); }
        }

        public DateTimeOffset? PendingRevocationDate
        {
            get { return this.GetValue<DateTimeOffset?>(); }
            set { this.SetValue(value); }
        }

        public int? PendingRevocationReason
        {
            get { return this.GetValue<int?>(); }
            set { this.SetValue(value); }
        }

        public DateTimeOffset? PendingHoldDate
        {
            get { return this.GetValue<DateTimeOffset?>(); }
            set { this.SetValue(value); }
        }

        public DateTimeOffset? UnholdWhen
        {
            get { return this.GetValue<DateTimeOffset?>(); }
            set { this.SetValue(value); }
        }

        public int? UnholdReason
        {
            get { return this.GetValue<int?>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Disposition as DBDispositionId.
        /// </summary>
        public DBDispositionId DBDisposition
        {
            // The cast does no range check, so any stored int comes back as a DBDispositionId; 99,
            // for example, gives (DBDispositionId)99. Writing an alias writes its shared number:
            // setting PendingFirst stores 9, and reading it back compares equal to Pending.
            get { return (DBDispositionId)this.Disposition; }
            set { this.Disposition = (int)value; }
        }

        /// <summary>
        /// What DBDisposition means to the requester: issued, pending or failed.
        /// </summary>
        public ReqDispositionId ReqDispositionId
        {
            // Computed on every read from the current Disposition, with no setter and no column of
            // its own. Changing Disposition changes this value at once.
            get { return ToReqDispositionId(this.DBDisposition); }
        }

        /// <summary>
        /// Foreign key of Authority.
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
            // The back-collection name "Requests" matches Authority.Requests, the collection that
            // lists this row on its authority.
            get { return this.GetReference<Authority>("AuthorityId", "Requests", true); }
        }

        /// <summary>
        /// Foreign key of PubKey.
        /// </summary>
        public Guid PublicKeyId
        {
            get { return this.GetValue<Guid>(); }
            set { this.SetValue(value); }
        }

        public PubKey PubKey
        {
            get { return this.PubKeyReference.Value; }
            set { this.PubKeyReference.Value = value; }
        }

        public EntityReference<PubKey> PubKeyReference
        {
            // One-argument form, as for Name references. Several requests can point to the same
            // PubKey row, since that row is shared by key.
            get { return this.GetReference<PubKey>("PublicKeyId"); }
        }

        /// <summary>
        /// Foreign key of RequestName.
        /// </summary>
        public Guid? RequestNameId
        {
            // A nullable Guid, unlike AuthorityId and PublicKeyId, so a request can exist with no
            // request name. GetRequestDistinguishedName and GetRequestRawName then return null.
            get { return this.GetValue<Guid?>(); }
            set { this.SetValue(value); }
        }

        public Name RequestName
        {
            get { return this.RequestNameReference.Value; }
            set { this.RequestNameReference.Value = value; }
        }

        public EntityReference<Name> RequestNameReference
        {
            get { return this.GetReference<Name>("RequestNameId"); }
        }

        /// <summary>
        /// Foreign key of CertificateName.
        /// </summary>
        public Guid? CertificateNameId
        {
            get { return this.GetValue<Guid?>(); }
            set { this.SetValue(value); }
        }

        public Name CertificateName
        {
            get { return this.CertificateNameReference.Value; }
            set { this.CertificateNameReference.Value = value; }
        }

        public EntityReference<Name> CertificateNameReference
        {
            // A second, independent reference to Name. The requested name and the name in the
            // certificate are separate rows and can differ.
            get { return this.GetReference<Name>("CertificateNameId"); }
        }

        /// <summary>
        /// Foreign key of SigningCert.
        /// </summary>
        public Guid? SigningCertId
        {
            get { return this.GetValue<Guid?>(); }
            set { this.SetValue(value); }
        }

        public SigningCert SigningCert
        {
            get { return this.SigningCertReference.Value; }
            set { this.SigningCertReference.Value = value; }
        }

        public EntityReference<SigningCert> SigningCertReference
        {
            // Names the back-collection "Requests" but omits the trailing true argument that
            // AuthorityReference passes.
            get { return this.GetReference<SigningCert>("SigningCertId", "Requests"); }
        }

        public EntityCollection<Attrib> Attributes
        {
            get { return this.GetCollection<Attrib>("RequestReference"); }
        }

        public EntityCollection<Extension> Extensions
        {
            // Extension.RequestReference gives "Extensions" as its back-collection name, so this
            // collection and the RequestId foreign key on each Extension describe the same link.
            get { return this.GetCollection<Extension>("RequestReference"); }
        }

        public string GetRequestDistinguishedName()
        {
            Name name = this.RequestName;
            // Null also comes back when a Name is linked but its RawName is null or empty, because
            // Name.DistinguishedName returns null when it has nothing to decode.
            return name == null ? null : name.DistinguishedName;
        }

        public byte[] GetRequestRawName()
        {
            Name name = this.RequestName;
            // Returns the stored DER bytes as held by the entity, without decoding. A linked Name
            // with no RawName gives null.
            return name == null ? null : name.RawName;
        }

        public string GetCertificateDistinguishedName()
        {
            Name name = this.CertificateName;
            return name == null ? null : name.DistinguishedName;
        }

        public byte[] GetCertificateRawName()
        {
            Name name = this.CertificateName;
            return name == null ? null : name.RawName;
        }

        /// <summary>
        /// States holding a valid certificate (issued, foreign, the authority's own) give Issued;
        /// states waiting for a decision or for issuing give CertReqPending; the rest (incomplete,
        /// failed, denied, revoked, unknown) give Failed. (Compared one by one, not in a switch:
        /// several names of DBDispositionId share a value.)
        /// </summary>
        private static ReqDispositionId ToReqDispositionId(DBDispositionId disposition)
        {
            // For example, Disposition 20, 12 or 15 maps to Issued. So does 22 (KeyCompromise),
            // which this first test includes.
            if (disposition == DBDispositionId.Issued
                || disposition == DBDispositionId.RequestIssued
                || disposition == DBDispositionId.ExternallySupplied
                || disposition == DBDispositionId.RequestInQueue
                || disposition == DBDispositionId.KeyCompromise)
            {
                return ReqDispositionId.Issued;
            }

            // The aliases repeat the values 9 and 10, so this test is true exactly for Disposition
            // 9 or 10.
            if (disposition == DBDispositionId.Pending
                || disposition == DBDispositionId.PendingFirst
                || disposition == DBDispositionId.RenewPending
                || disposition == DBDispositionId.Granted
                || disposition == DBDispositionId.WaitingIssuingOverriden
                || disposition == DBDispositionId.WaitingIssuingExtendend)
            {
                return ReqDispositionId.CertReqPending;
            }

            // Everything else falls through to Failed: 0 (NotFound), 8, 21, 30, 31, 32, and any
            // number that has no name in DBDispositionId.
            return ReqDispositionId.Failed;
        }
    }
}
