namespace CertificateService.BusinessEntities
{
    using System;
    using System.Data.Objects.DataClasses;
    using System.Security.Cryptography;

    /// <summary>
    /// A public key (table PublicKeys); requests with the same key share one row, found by
    /// RawPublicKeyHash.
    /// </summary>
    public class PubKey : EntityObject
    {
        [EdmScalarProperty(EntityKeyProperty = true)]
        public Guid PublicKeyId
        {
            get { return this.GetValue<Guid>(); }
            set { this.SetValue(value); }
        }

        public string PublicKeyAlgorithm
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        public int PublicKeyLength
        {
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Setting it also sets RawPublicKeyHash to its SHA-1 hash.
        /// </summary>
        public byte[] RawPublicKey
        {
            get
            {
                return this.GetValue<byte[]>();
            }

            set
            {
                this.SetValue(value);
                this.RawPublicKeyHash = value == null ? null : HashKey(value);
            }
        }

        public byte[] RawPublicKeyAlgorithmParameters
        {
            get { return this.GetValue<byte[]>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// SHA-1 of RawPublicKey (ExtensionMethodGetPublicKey looks keys up by it).
        /// </summary>
        public byte[] RawPublicKeyHash
        {
            get { return this.GetValue<byte[]>(); }
            private set { this.SetValue(value); }
        }

        private static byte[] HashKey(byte[] rawPublicKey)
        {
            using (var sha1 = SHA1.Create())
            {
                return sha1.ComputeHash(rawPublicKey);
            }
        }
    }
}
