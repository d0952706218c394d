namespace CertificateService.BusinessEntities
{
    using System.Data.Objects.DataClasses;

    /// <summary>
    /// A string entry of the PKI policy, stored as XML (table PKIString), keyed by its name.
    /// </summary>
    public class PKIString : EntityObject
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
