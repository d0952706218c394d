// Stand-in for EF4's object layer (System.Data.Entity) over an in-memory store: marks a scalar
// property; the one with EntityKeyProperty = true is the entity's key.
namespace System.Data.Objects.DataClasses
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EdmScalarPropertyAttribute : Attribute
    {
        public bool EntityKeyProperty { get; set; }

        public bool IsNullable { get; set; }
    }
}
