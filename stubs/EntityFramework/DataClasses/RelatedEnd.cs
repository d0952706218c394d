// Stand-in for EF4's object layer (System.Data.Entity) over an in-memory store: common part of
// EntityReference and EntityCollection, one end of a relation seen from its owner.
namespace System.Data.Objects.DataClasses
{
    using System.Collections.Generic;

    public abstract class RelatedEnd
    {
        internal RelatedEnd(EntityObject owner, string name)
        {
            this.Owner = owner;
            this.Name = name;
        }

        /// <summary>
        /// True once the related entities were read from the store (Load, lazy loading) or set by code.
        /// </summary>
        public bool IsLoaded { get; internal set; }

        internal EntityObject Owner { get; private set; }

        /// <summary>
        /// Name of the owner's property that returns this end.
        /// </summary>
        internal string Name { get; private set; }

        internal abstract Type TargetType { get; }

        public abstract void Load();

        /// <summary>
        /// The related entities already in memory, without loading.
        /// </summary>
        internal abstract IEnumerable<EntityObject> LoadedEntities();
    }
}
