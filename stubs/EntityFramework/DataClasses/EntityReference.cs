// Stand-in for EF4's object layer (System.Data.Entity) over an in-memory store: the "one" end of a
// relation, backed by a foreign key column of the owner.
namespace System.Data.Objects.DataClasses
{
    using System.Collections.Generic;

    public abstract class EntityReference : RelatedEnd
    {
        internal EntityReference(EntityObject owner, string name, string foreignKey, string inverseCollection, bool cascadeDelete)
            : base(owner, name)
        {
            this.ForeignKey = foreignKey;
            this.InverseCollection = inverseCollection;
            this.CascadeDelete = cascadeDelete;
        }

        /// <summary>
        /// The key of the related entity; setting it changes the foreign key column and unloads the
        /// reference, so the next read of Value finds the entity with that key.
        /// </summary>
        public EntityKey EntityKey
        {
            get
            {
                object key = this.Owner.GetColumn(this.ForeignKey);
                return EntityMetadata.IsEmptyKey(key) ? null : EntityMetadata.Get(this.TargetType).CreateKey(key);
            }

            set
            {
                object key = value == null || value.EntityKeyValues == null || value.EntityKeyValues.Length == 0
                    ? null
                    : value.EntityKeyValues[0].Value;
                this.Owner.SetColumn(this.ForeignKey, key);
            }
        }

        internal string ForeignKey { get; private set; }

        internal string InverseCollection { get; private set; }

        internal bool CascadeDelete { get; private set; }

        /// <summary>
        /// The related entity as held now, without loading.
        /// </summary>
        internal abstract EntityObject CurrentValue { get; }

        /// <summary>
        /// Sets the related entity with all fix-ups: foreign key, both collections, attaching.
        /// </summary>
        internal abstract void SetRelated(EntityObject value);

        /// <summary>
        /// Sets the related entity found by a load of the other end; the foreign key already matches.
        /// </summary>
        internal abstract void SetLoaded(EntityObject value);

        /// <summary>
        /// Called when code writes the foreign key column itself.
        /// </summary>
        internal abstract void OnForeignKeyChanged();

        internal override IEnumerable<EntityObject> LoadedEntities()
        {
            if (this.CurrentValue != null)
                yield return this.CurrentValue;
        }
    }
}
