namespace CertificateService.BusinessEntities
{
    using System.Data.Objects.DataClasses;

    /// <summary>
    /// Names of a request disposition value (table ReqDispositions), keyed by the value.
    /// </summary>
    public class ReqDisposition : EntityObject
    {
        [EdmScalarProperty(EntityKeyProperty = true)]
        public int Disposition
        {
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }

        public string Name
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        public string ReqName
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }
    }
}
