// Stand-in for EF4's object layer (System.Data.Entity) over an in-memory store: untyped access to an
// EntityCollection for relation fix-up from the other end.
namespace System.Data.Objects.DataClasses
{
    internal interface IRelatedCollection
    {
        /// <summary>
        /// Adds the entity to the items only (no foreign key change, no attaching).
        /// </summary>
        void AddCore(EntityObject entity);

        /// <summary>
        /// Removes the entity from the items only.
        /// </summary>
        void RemoveCore(EntityObject entity);
    }
}
