/*
 * Maps one row of the Attributes table to an entity object whose scalar properties read and write
 * their values through GetValue and SetValue. Request reaches the owning request through
 * RequestReference.
 */
namespace CertificateService.BusinessEntities
{
    using System;
    using System.Data.Objects.DataClasses;

    /// <summary>
    /// A name:value attribute that came with a request (table Attributes).
    /// </summary>
    public class Attrib : EntityObject
    {
        [EdmScalarProperty(EntityKeyProperty = true)]
        public Guid AttributeId
        {
            get { return this.GetValue<Guid>(); }
            set { this.SetValue(value); }
        }

        public string AttributeName
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        public string AttributeValue
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Foreign key of Request; the attribute goes with its request.
        /// </summary>
        public Guid RequestId
        {
            get { return this.GetValue<Guid>(); }
            set { this.SetValue(value); }
        }

        public Request Request
        {
            // Setting Request assigns Value on RequestReference, so the relationship is recorded
            // on the same reference object that the getter reads.
            get { return this.RequestReference.Value; }
            set { this.RequestReference.Value = value; }
        }

        public EntityReference<Request> RequestReference
        {
            // The reference is built from the RequestId foreign key and the "Attributes" name
            // passed here.
            get { return this.GetReference<Request>("RequestId", "Attributes", true); }
        }
    }
}
