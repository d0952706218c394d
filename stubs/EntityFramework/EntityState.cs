// Stand-in for EF4's object layer (System.Data.Entity) over an in-memory store: state of a tracked
// entity.
namespace System.Data
{
    [Flags]
    public enum EntityState
    {
        Detached = 1,
        Unchanged = 2,
        Added = 4,
        Deleted = 8,
        Modified = 16
    }
}
