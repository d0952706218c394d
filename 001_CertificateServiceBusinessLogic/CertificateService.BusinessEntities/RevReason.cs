namespace CertificateService.BusinessEntities
{
    using System.Data.Objects.DataClasses;

    /// <summary>
    /// Name of a revocation reason (table RevReasons), keyed by the reason code.
    /// </summary>
    public class RevReason : EntityObject
    {
        [EdmScalarProperty(EntityKeyProperty = true)]
        public int Reason
        {
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }

        public string Name
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }
    }
}
