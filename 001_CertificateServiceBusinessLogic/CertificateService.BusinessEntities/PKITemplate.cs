namespace CertificateService.BusinessEntities
{
    using System.Data.Objects.DataClasses;

    /// <summary>
    /// A certificate template of the PKI policy, stored as XML (table PKITemplate), keyed by its name.
    /// </summary>
    public class PKITemplate : EntityObject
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
