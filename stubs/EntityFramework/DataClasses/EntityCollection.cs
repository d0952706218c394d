// Stand-in for EF4's object layer (System.Data.Entity) over an in-memory store: the "many" end of a
// relation. Its items are the entities whose reference named InverseReference points at the owner;
// Add/Remove set that reference (and so its foreign key), and reading an unloaded collection of an
// attached owner loads it lazily, as EF4 does with lazy loading on.
namespace System.Data.Objects.DataClasses
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    public sealed class EntityCollection<TEntity> : RelatedEnd, ICollection<TEntity>, IRelatedCollection
        where TEntity : class
    {
        private readonly List<EntityObject> items = new List<EntityObject>();

        internal EntityCollection(EntityObject owner, string name, string inverseReference)
            : base(owner, name)
        {
            this.InverseReference = inverseReference;
        }

        public int Count
        {
            get
            {
                this.EnsureLoaded();
                return this.items.Count;
            }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Name of the EntityReference property of TEntity that points back at the owner.
        /// </summary>
        internal string InverseReference { get; private set; }

        internal override Type TargetType
        {
            get { return typeof(TEntity); }
        }

        public void Add(TEntity entity)
        {
            if (entity == null)
                throw new ArgumentNullException("entity");

            var item = (EntityObject)(object)entity;
            this.AddCore(item);
            this.InverseOf(item).SetRelated(this.Owner);
        }

        public bool Remove(TEntity entity)
        {
            if (entity == null)
                throw new ArgumentNullException("entity");

            var item = (EntityObject)(object)entity;
            this.EnsureLoaded();
            bool removed = this.items.Remove(item);
            EntityReference inverse = this.InverseOf(item);
            if (ReferenceEquals(inverse.CurrentValue, this.Owner))
                inverse.SetRelated(null);

            return removed;
        }

        public void Clear()
        {
            foreach (TEntity entity in this.ToList())
                this.Remove(entity);
        }

        public bool Contains(TEntity entity)
        {
            this.EnsureLoaded();
            return this.items.Contains((EntityObject)(object)entity);
        }

        public void CopyTo(TEntity[] array, int arrayIndex)
        {
            this.EnsureLoaded();
            this.items.Cast<TEntity>().ToList().CopyTo(array, arrayIndex);
        }

        public IEnumerator<TEntity> GetEnumerator()
        {
            this.EnsureLoaded();
            return this.items.Cast<TEntity>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Reads from the store the entities whose foreign key holds the owner's key and merges them
        /// with the ones already related in memory.
        /// </summary>
        public override void Load()
        {
            ObjectContext context = this.Owner.Context;
            if (context == null)
                throw new InvalidOperationException("Load can only be called on an entity attached to an ObjectContext.");

            object ownerKey = EntityMetadata.Get(this.Owner.GetType()).KeyOf(this.Owner);
            if (!EntityMetadata.IsEmptyKey(ownerKey))
            {
                foreach (EntityObject candidate in context.Materialize(typeof(TEntity)))
                {
                    EntityReference inverse = this.InverseOf(candidate);
                    if (Equals(candidate.GetColumn(inverse.ForeignKey), ownerKey))
                    {
                        if (!inverse.IsLoaded)
                            inverse.SetLoaded(this.Owner);
                        if (ReferenceEquals(inverse.CurrentValue, this.Owner))
                            this.AddCore(candidate);
                    }
                }
            }

            this.IsLoaded = true;
        }

        void IRelatedCollection.AddCore(EntityObject entity)
        {
            this.AddCore(entity);
        }

        void IRelatedCollection.RemoveCore(EntityObject entity)
        {
            this.items.Remove(entity);
        }

        internal override IEnumerable<EntityObject> LoadedEntities()
        {
            return this.items.ToList();
        }

        private void AddCore(EntityObject entity)
        {
            if (!this.items.Contains(entity))
                this.items.Add(entity);
        }

        private void EnsureLoaded()
        {
            if (!this.IsLoaded && this.Owner.Context != null && this.Owner.State != EntityState.Added)
                this.Load();
        }

        private EntityReference InverseOf(EntityObject entity)
        {
            return (EntityReference)entity.GetRelatedEnd(this.InverseReference);
        }
    }
}
