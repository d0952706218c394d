namespace CertificateService.BusinessEntities
{
    using System;
    using System.Data.Objects.DataClasses;
    using System.Security.Cryptography.X509Certificates;
    using CertificateService.BusinessLogic;
    using CryptoPro.CertEncode;
    using CryptoPro.Native;

    /// <summary>
    /// A distinguished name (table Names), stored as its DER encoding RawName. The other members
    /// are views of RawName: the indexer reads or replaces the values of one attribute type (OID),
    /// several values joined by '\n'.
    /// </summary>
    public class Name : EntityObject
    {
        /// <summary>
        /// Null: the encoding setting of the service (DistinguishedNameEncodingSettings).
        /// </summary>
        private readonly bool? forceUtf8;

        public Name()
        {
        }

        /// <summary>
        /// An empty name; values set through the indexer are encoded as UTF8String when forceUtf8.
        /// </summary>
        public Name(bool forceUtf8)
        {
            this.forceUtf8 = forceUtf8;
        }

        /// <summary>
        /// The given name, kept as encoded.
        /// </summary>
        public Name(X500DistinguishedName name, bool forceUtf8)
            : this(forceUtf8)
        {
            Guard.IsNotNull(name, "name");

            this.RawName = name.RawData;
        }

        [EdmScalarProperty(EntityKeyProperty = true)]
        public Guid NameId
        {
            get { return this.GetValue<Guid>(); }
            set { this.SetValue(value); }
        }

        public byte[] RawName
        {
            get { return this.GetValue<byte[]>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// The common names (2.5.4.3), joined by '\n'.
        /// </summary>
        public string CommonName
        {
            get { return this["2.5.4.3"]; }
        }

        /// <summary>
        /// The name as text, e.g. "CN=Test CA, O=Org, C=RU".
        /// </summary>
        public string DistinguishedName
        {
            get
            {
                CryptoPro.CertEncode.DistinguishedName name = this.Decode();
                return name == null ? null : name.ToString();
            }
        }

        public string this[string oid]
        {
            get
            {
                Guard.IsNotNullOrEmpty(oid, "oid");

                CryptoPro.CertEncode.DistinguishedName name = this.Decode();
                return name == null ? null : name[oid];
            }

            set
            {
                Guard.IsNotNullOrEmpty(oid, "oid");

                bool utf8 = this.ForceUtf8;
                CryptoPro.CertEncode.DistinguishedName name = this.Decode() ?? new CryptoPro.CertEncode.DistinguishedName(utf8);
                name[oid] = value;
                this.RawName = name.Encode(utf8);
            }
        }

        private bool ForceUtf8
        {
            get { return this.forceUtf8 ?? DistinguishedNameEncodingSettings.ForceUtf8Unicode; }
        }

        private CryptoPro.CertEncode.DistinguishedName Decode()
        {
            byte[] rawName = this.RawName;
            if (rawName == null || rawName.Length == 0)
            {
                return null;
            }

            var decoder = new DistinguishedNameDecoder(new X500DistinguishedName(rawName));
            return new CryptoPro.CertEncode.DistinguishedName(decoder, this.ForceUtf8);
        }
    }
}
