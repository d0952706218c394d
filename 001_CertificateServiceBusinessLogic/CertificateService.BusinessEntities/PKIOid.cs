namespace CertificateService.BusinessEntities
{
    using System.Data.Objects.DataClasses;

    /// <summary>
    /// An RDN (OID) entry of the PKI policy, stored as XML (table PKIOid), keyed by its name.
    /// </summary>
    public class PKIOid : EntityObject
    {
        [EdmScalarProperty(EntityKeyProperty = true)]
        public string Name
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        public string Value
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }
    }
}
