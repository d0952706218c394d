// Stand-in for EF4's object layer (System.Data.Entity) over an in-memory store: base of the entity
// classes. The scalar columns live in a name -> value map (GetValue/SetValue from the property
// accessors), so the context can copy rows to and from the store without per-class code; relations are
// declared with GetReference/GetCollection from the navigation properties.
namespace System.Data.Objects.DataClasses
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;

    public abstract class EntityObject
    {
        private readonly Dictionary<string, RelatedEnd> relatedEnds = new Dictionary<string, RelatedEnd>(StringComparer.Ordinal);

        protected EntityObject()
        {
            this.Values = new Dictionary<string, object>(StringComparer.Ordinal);
            this.State = EntityState.Detached;
        }

        public EntityState EntityState
        {
            get
            {
                return this.State == EntityState.Unchanged && this.ChangedColumns().Any() ? EntityState.Modified : this.State;
            }
        }

        /// <summary>
        /// Null while the entity is detached or added and its key is not yet given.
        /// </summary>
        public EntityKey EntityKey
        {
            get
            {
                var metadata = EntityMetadata.Get(this.GetType());
                object key = metadata.KeyOf(this);
                return EntityMetadata.IsEmptyKey(key) ? null : metadata.CreateKey(key);
            }
        }

        /// <summary>
        /// The column values (current).
        /// </summary>
        internal Dictionary<string, object> Values { get; set; }

        /// <summary>
        /// The column values as read from or last saved to the store; null when not in the store.
        /// </summary>
        internal Dictionary<string, object> Original { get; set; }

        internal ObjectContext Context { get; set; }

        internal EntityState State { get; set; }

        internal IEnumerable<RelatedEnd> RelatedEnds
        {
            get { return this.relatedEnds.Values.ToList(); }
        }

        protected T GetValue<T>([CallerMemberName] string column = null)
        {
            object value = this.GetColumn(column);
            return value == null ? default(T) : (T)value;
        }

        protected void SetValue<T>(T value, [CallerMemberName] string column = null)
        {
            this.SetColumn(column, value);
        }

        /// <summary>
        /// Declares (on first call) and returns the reference of the property calling it.
        /// foreignKey: the owner's column holding the key of the related entity; inverseCollection:
        /// the related type's EntityCollection property listing the owners (or null); cascadeDelete:
        /// deleting the related entity deletes the owner too (otherwise the delete is refused while an
        /// owner points at it).
        /// </summary>
        protected EntityReference<T> GetReference<T>(string foreignKey, string inverseCollection = null, bool cascadeDelete = false, [CallerMemberName] string name = null)
            where T : class
        {
            RelatedEnd end;
            if (!this.relatedEnds.TryGetValue(name, out end))
            {
                end = new EntityReference<T>(this, name, foreignKey, inverseCollection, cascadeDelete);
                this.relatedEnds.Add(name, end);
            }

            return (EntityReference<T>)end;
        }

        /// <summary>
        /// Declares (on first call) and returns the collection of the property calling it;
        /// inverseReference is the EntityReference property of T that points back at this entity.
        /// </summary>
        protected EntityCollection<T> GetCollection<T>(string inverseReference, [CallerMemberName] string name = null)
            where T : class
        {
            RelatedEnd end;
            if (!this.relatedEnds.TryGetValue(name, out end))
            {
                end = new EntityCollection<T>(this, name, inverseReference);
                this.relatedEnds.Add(name, end);
            }

            return (EntityCollection<T>)end;
        }

        internal object GetColumn(string column)
        {
            object value;
            return this.Values.TryGetValue(column, out value) ? value : null;
        }

        /// <summary>
        /// Writes a column as code does: a reference over that foreign key column is reloaded.
        /// </summary>
        internal void SetColumn(string column, object value)
        {
            this.SetColumnCore(column, value);
            foreach (var reference in this.relatedEnds.Values.OfType<EntityReference>().Where(r => r.ForeignKey == column).ToList())
                reference.OnForeignKeyChanged();
        }

        internal void SetColumnCore(string column, object value)
        {
            this.Values[column] = value;
        }

        /// <summary>
        /// The related end returned by the named property, declaring it if needed.
        /// </summary>
        internal RelatedEnd GetRelatedEnd(string name)
        {
            RelatedEnd end;
            if (!this.relatedEnds.TryGetValue(name, out end))
            {
                PropertyInfo property = this.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property == null || !typeof(RelatedEnd).IsAssignableFrom(property.PropertyType))
                    throw new InvalidOperationException(string.Format("{0} has no relation property {1}.", this.GetType().Name, name));

                end = (RelatedEnd)property.GetValue(this, null);
            }

            return end;
        }

        internal IEnumerable<string> ChangedColumns()
        {
            if (this.Original == null)
                return this.Values.Keys.ToList();

            return this.Values.Where(v =>
            {
                object original;
                return !this.Original.TryGetValue(v.Key, out original) || !Equals(original, v.Value);
            }).Select(v => v.Key).ToList();
        }
    }
}
