// Stand-in for EF4's object layer (System.Data.Entity) over an in-memory store: typed "one" end of a
// relation. Value loads lazily through the foreign key while the owner is attached; setting it keeps
// the foreign key and the inverse EntityCollection in step and attaches the other entity as EF does.
namespace System.Data.Objects.DataClasses
{
    public sealed class EntityReference<TEntity> : EntityReference
        where TEntity : class
    {
        private EntityObject value;

        internal EntityReference(EntityObject owner, string name, string foreignKey, string inverseCollection, bool cascadeDelete)
            : base(owner, name, foreignKey, inverseCollection, cascadeDelete)
        {
        }

        public TEntity Value
        {
            get
            {
                // This stub loads whenever the owner is attached and nothing is loaded yet,
                // because it has no lazy-loading switch. EF4's getter loads only when
                // ObjectContext.ContextOptions.LazyLoadingEnabled is true.
                if (!this.IsLoaded && this.Owner.Context != null)
                    this.Load();

                return (TEntity)(object)this.value;
            }

            set
            {
                this.SetRelated((EntityObject)(object)value);
            }
        }

        internal override Type TargetType
        {
            get { return typeof(TEntity); }
        }

        internal override EntityObject CurrentValue
        {
            get { return this.value; }
        }

        public override void Load()
        {
            ObjectContext context = this.Owner.Context;
            if (context == null)
                throw new InvalidOperationException("Load can only be called on an entity attached to an ObjectContext.");

            object key = this.Owner.GetColumn(this.ForeignKey);
            this.value = EntityMetadata.IsEmptyKey(key) ? null : context.Find(typeof(TEntity), key);
            this.IsLoaded = true;
            if (this.value != null && this.InverseCollection != null)
                ((IRelatedCollection)this.value.GetRelatedEnd(this.InverseCollection)).AddCore(this.Owner);
        }

        internal override void SetRelated(EntityObject newValue)
        {
            EntityObject old = this.IsLoaded || this.Owner.Context == null ? this.value : (EntityObject)(object)this.Value;
            this.value = newValue;
            this.IsLoaded = true;
            this.Owner.SetColumnCore(this.ForeignKey, newValue == null ? null : EntityMetadata.Get(newValue.GetType()).KeyOf(newValue));

            if (this.InverseCollection != null)
            {
                if (old != null && !ReferenceEquals(old, newValue))
                    ((IRelatedCollection)old.GetRelatedEnd(this.InverseCollection)).RemoveCore(this.Owner);
                if (newValue != null)
                    ((IRelatedCollection)newValue.GetRelatedEnd(this.InverseCollection)).AddCore(this.Owner);
            }

            ObjectContext.AttachRelated(this.Owner, newValue);
        }

        internal override void SetLoaded(EntityObject loaded)
        {
            this.value = loaded;
            this.IsLoaded = true;
        }

        internal override void OnForeignKeyChanged()
        {
            if (this.value != null && this.InverseCollection != null)
                ((IRelatedCollection)this.value.GetRelatedEnd(this.InverseCollection)).RemoveCore(this.Owner);

            this.value = null;
            this.IsLoaded = false;
            if (this.Owner.Context != null)
                this.Load();
        }
    }
}
