namespace CertificateService.BusinessEntities
{
    using System;
    using System.Data.Objects.DataClasses;
    using System.Security.Cryptography.X509Certificates;

    /// <summary>
    /// An extension of a request or of the certificate to issue (table Extensions).
    /// </summary>
    public class Extension : EntityObject
    {
        [EdmScalarProperty(EntityKeyProperty = true)]
        public Guid ExtensionId
        {
            get { return this.GetValue<Guid>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// The OID of the extension.
        /// </summary>
        public string ExtensionName
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        public byte[] ExtensionRawValue
        {
            get { return this.GetValue<byte[]>(); }
            set { this.SetValue(value); }
        }

        public bool Critical
        {
            get { return this.GetValue<bool>(); }
            set { this.SetValue(value); }
        }

        public bool Enabled
        {
            get { return this.GetValue<bool>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Flags; bits 16 to 19 hold the origin of the extension.
        /// </summary>
        public int ExtensionSettings
        {
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Foreign key of Request; the extension goes with its request.
        /// </summary>
        public Guid RequestId
        {
            get { return this.GetValue<Guid>(); }
            set { this.SetValue(value); }
        }

        public Request Request
        {
            get { return this.RequestReference.Value; }
            set { this.RequestReference.Value = value; }
        }

        public EntityReference<Request> RequestReference
        {
            get { return this.GetReference<Request>("RequestId", "Extensions", true); }
        }

        public X509Extension ToX509Extension()
        {
            return new X509Extension(this.ExtensionName, this.ExtensionRawValue, this.Critical);
        }
    }
}
