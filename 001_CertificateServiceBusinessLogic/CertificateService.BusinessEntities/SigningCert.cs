namespace CertificateService.BusinessEntities
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Objects.DataClasses;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Pkcs;
    using System.Security.Cryptography.X509Certificates;
    using CryptoPro.CertEncode;
    using CryptoPro.ComTypes;

    /// <summary>
    /// A signing certificate of an authority with its key (table SigningCerts), owned by an
    /// AuthPerson. A row with RenewingRequest set and an empty RawSst stands for a pending key
    /// renewal.
    /// </summary>
    public class SigningCert : EntityObject
    {
        /// <summary>
        /// Signature algorithm OID by public key algorithm OID and hash algorithm OID.
        /// </summary>
        private static readonly Dictionary<string, string> SignatureOids = new Dictionary<string, string>
        {
            { "1.2.840.113549.1.1.1|1.2.840.113549.2.5", "1.2.840.113549.1.1.4" },
            { "1.2.840.113549.1.1.1|1.3.14.3.2.26", "1.2.840.113549.1.1.5" },
            { "1.2.840.113549.1.1.1|2.16.840.1.101.3.4.2.1", "1.2.840.113549.1.1.11" },
            { "1.2.840.113549.1.1.1|2.16.840.1.101.3.4.2.2", "1.2.840.113549.1.1.12" },
            { "1.2.840.113549.1.1.1|2.16.840.1.101.3.4.2.3", "1.2.840.113549.1.1.13" },
            { "1.2.840.10045.2.1|1.3.14.3.2.26", "1.2.840.10045.4.1" },
            { "1.2.840.10045.2.1|2.16.840.1.101.3.4.2.1", "1.2.840.10045.4.3.2" },
            { "1.2.840.10045.2.1|2.16.840.1.101.3.4.2.2", "1.2.840.10045.4.3.3" },
            { "1.2.840.10045.2.1|2.16.840.1.101.3.4.2.3", "1.2.840.10045.4.3.4" },
            { "1.2.840.10040.4.1|1.3.14.3.2.26", "1.2.840.10040.4.3" },
            { "1.2.840.10040.4.1|2.16.840.1.101.3.4.2.1", "2.16.840.1.101.3.4.3.2" },
            { "1.2.643.2.2.19|1.2.643.2.2.9", "1.2.643.2.2.3" },
            { "1.2.643.7.1.1.1.1|1.2.643.7.1.1.2.2", "1.2.643.7.1.1.3.2" },
            { "1.2.643.7.1.1.1.2|1.2.643.7.1.1.2.3", "1.2.643.7.1.1.3.3" },
        };

        private SstCertificate sstCertificate;

        private byte[] sstCertificateSource;

        [EdmScalarProperty(EntityKeyProperty = true)]
        public Guid SigningCertId
        {
            get { return this.GetValue<Guid>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Index of the certificate among the authority's signing certificates.
        /// </summary>
        public short CertVersionId
        {
            get { return this.GetValue<short>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Index of the key the certificate belongs to.
        /// </summary>
        public short PrivateKeyVersionId
        {
            get { return this.GetValue<short>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// CSP hash algorithm (ALG_ID) the key signs with.
        /// </summary>
        public int HashAlgorithm
        {
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// The AuthorityKeyUsage flags the key is used for (stored as int).
        /// </summary>
        public int UsingStatus
        {
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// UsingStatus as AuthorityKeyUsage.
        /// </summary>
        public AuthorityKeyUsage KeyUsage
        {
            get { return (AuthorityKeyUsage)this.UsingStatus; }
            set { this.UsingStatus = (int)value; }
        }

        /// <summary>
        /// The certificate with its key container link (SST), empty for a pending renewal.
        /// </summary>
        public byte[] RawSst
        {
            get { return this.GetValue<byte[]>(); }
            set { this.SetValue(value); }
        }

        public bool RenewingRequest
        {
            get { return this.GetValue<bool>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// RawSst decoded; null while RawSst is empty.
        /// </summary>
        public SstCertificate SstCertificate
        {
            get
            {
                byte[] rawSst = this.RawSst;
                if (rawSst == null || rawSst.Length == 0)
                {
                    return null;
                }

                if (!ReferenceEquals(rawSst, this.sstCertificateSource))
                {
                    this.sstCertificate = new SstCertificate(rawSst);
                    this.sstCertificateSource = rawSst;
                }

                return this.sstCertificate;
            }
        }

        public CertRevision CertRevision
        {
            get { return new CertRevision(this.CertVersionId, this.PrivateKeyVersionId); }
        }

        /// <summary>
        /// The algorithm this key signs with: its public key algorithm with HashAlgorithm; when that
        /// pair is unknown, the signature algorithm of the certificate itself.
        /// </summary>
        public AlgorithmIdentifier SignatureAlgorithm
        {
            get
            {
                SstCertificate sst = this.SstCertificate;
                if (sst == null)
                {
                    return null;
                }

                X509Certificate2 certificate = sst.X509Certificate;
                string signatureOid = null;
                if (this.HashAlgorithm != 0)
                {
                    string hashOid = OidInfoFinder.GetHashOid(this.HashAlgorithm).Value;
                    SignatureOids.TryGetValue(certificate.PublicKey.Oid.Value + "|" + hashOid, out signatureOid);
                }

                var algorithm = new AlgorithmIdentifier(new Oid(signatureOid ?? certificate.SignatureAlgorithm.Value));
                if (algorithm.Oid.Value.StartsWith("1.2.840.113549.1.1.", StringComparison.Ordinal))
                {
                    // RSA signature algorithms carry NULL parameters.
                    algorithm.Parameters = new byte[] { 0x05, 0x00 };
                }

                return algorithm;
            }
        }

        /// <summary>
        /// Foreign key of AuthPerson; the certificates go with their person.
        /// </summary>
        public Guid AuthPersonId
        {
            get { return this.GetValue<Guid>(); }
            set { this.SetValue(value); }
        }

        public AuthPerson AuthPerson
        {
            get { return this.AuthPersonReference.Value; }
            set { this.AuthPersonReference.Value = value; }
        }

        public EntityReference<AuthPerson> AuthPersonReference
        {
            get { return this.GetReference<AuthPerson>("AuthPersonId", "SigningCerts", true); }
        }

        /// <summary>
        /// The requests issued with this certificate.
        /// </summary>
        public EntityCollection<Request> Requests
        {
            get { return this.GetCollection<Request>("SigningCertReference"); }
        }

        /// <summary>
        /// True when every flag of keyUsage is set in KeyUsage.
        /// </summary>
        public bool IsAcceptableFor(AuthorityKeyUsage keyUsage)
        {
            int flags = (int)keyUsage;
            return flags != 0 && (this.UsingStatus & flags) == flags;
        }

        /// <summary>
        /// True for a key that may sign only its own (self-signed) certificate: its usage has
        /// CRT_DIGITAL_SIGNATURE but not CRT_CERT_SIGN.
        /// </summary>
        public bool IsForSelfSigningOnly
        {
            get
            {
                return this.KeyUsage.HasFlag(AuthorityKeyUsage.CRT_DIGITAL_SIGNATURE)
                    && !this.KeyUsage.HasFlag(AuthorityKeyUsage.CRT_CERT_SIGN);
            }
        }

        /// <summary>
        /// Loads AuthPerson and its Authority if they are not loaded yet.
        /// </summary>
        public void EnsureAuthPersonAuthorityLoaded()
        {
            if (this.EntityState == EntityState.Detached)
            {
                return;
            }

            if (!this.AuthPersonReference.IsLoaded)
            {
                this.AuthPersonReference.Load();
            }

            AuthPerson person = this.AuthPerson;
            if (person != null && person.EntityState != EntityState.Detached && !person.AuthorityReference.IsLoaded)
            {
                person.AuthorityReference.Load();
            }
        }
    }
}
