// Stand-in for EF4's object layer (System.Data.Entity) over an in-memory store. EF4 reads
// StoreGeneratedPattern="Identity" from the SSDL; here this attribute marks an int (or short/long)
// column to which SaveChanges gives the next number of the store on insert. (Guid keys left empty get
// Guid.NewGuid() without it.)
namespace System.Data.Objects.DataClasses
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class StoreGeneratedAttribute : Attribute
    {
    }
}
