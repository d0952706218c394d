// Stand-in for EF4's object layer (System.Data.Entity) over an in-memory store: the unit of work.
// It keeps one object per stored row (identity map), entities added or deleted since the last
// SaveChanges, and the values read from the store; SaveChanges writes to the store of its connection
// string the inserts, deletes and changed columns, gives keys, and checks the key and reference rules.
namespace System.Data.Objects
{
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data.Objects.DataClasses;
    using System.Linq;

    public class ObjectContext : IDisposable
    {
        private readonly Dictionary<Type, Dictionary<object, EntityObject>> tracked = new Dictionary<Type, Dictionary<object, EntityObject>>();

        private readonly List<EntityObject> added = new List<EntityObject>();

        private readonly InMemoryStore store;

        private bool disposed;

        /// <summary>
        /// "name=X" is looked up in the connectionStrings section; when X is not there, X itself
        /// names the store. Contexts with the same connection string share one store.
        /// </summary>
        public ObjectContext(string connectionString)
            : this(connectionString, null)
        {
        }

        public ObjectContext(string connectionString, string defaultContainerName)
        {
            if (connectionString == null)
                throw new ArgumentNullException("connectionString");

            this.DefaultContainerName = defaultContainerName;
            // Any string is taken here as the name of a store. EF4 instead parses an entity
            // connection string and throws ArgumentException when its metadata keyword is missing.
            this.store = InMemoryStore.Get(ResolveConnectionString(connectionString));
        }

        public string DefaultContainerName { get; set; }

        public ObjectSet<TEntity> CreateObjectSet<TEntity>()
            where TEntity : class
        {
            // This stub uses the type's name as the set name. EF4 looks up the single entity set
            // of that type in the default container and throws if there is none or more than one.
            return this.CreateObjectSet<TEntity>(typeof(TEntity).Name);
        }

        public ObjectSet<TEntity> CreateObjectSet<TEntity>(string entitySetName)
            where TEntity : class
        {
            this.ThrowIfDisposed();
            EntityMetadata.Get(typeof(TEntity));
            return new ObjectSet<TEntity>(this, entitySetName);
        }

        /// <summary>
        /// Adds the entity, and the detached entities related to it, as Added.
        /// </summary>
        public void AddObject(string entitySetName, object entity)
        {
            this.ThrowIfDisposed();
            if (entity == null)
                throw new ArgumentNullException("entity");

            var item = entity as EntityObject;
            if (item == null)
                throw new ArgumentException("The object is not an entity.", "entity");

            if (item.Context == this)
            {
                if (item.State == EntityState.Deleted)
                    item.State = EntityState.Unchanged;
                return;
            }

            if (item.Context != null)
                throw new InvalidOperationException("An entity object cannot be referenced by multiple instances of IEntityChangeTracker.");

            // entitySetName is never read, so a null or unknown name is accepted. EF4 checks the
            // name against the container's entity sets and throws.
            item.Context = this;
            item.State = EntityState.Added;
            item.Original = null;
            this.added.Add(item);
            foreach (RelatedEnd end in item.RelatedEnds)
            {
                foreach (EntityObject related in end.LoadedEntities())
                {
                    if (related.Context != this)
                        this.AddObject(null, related);
                }
            }
        }

        public void DeleteObject(object entity)
        {
            this.ThrowIfDisposed();
            if (entity == null)
                throw new ArgumentNullException("entity");

            var item = entity as EntityObject;
            if (item == null || item.Context != this || item.State == EntityState.Detached)
                throw new InvalidOperationException("The object cannot be deleted because it was not found in the ObjectStateManager.");

            if (item.State == EntityState.Added)
                this.Detach(item);
            else
                item.State = EntityState.Deleted;

            this.RemoveFromCollections(item);
        }

        /// <summary>
        /// Applies all changes to the store at once, or none of them (UpdateException).
        /// </summary>
        public int SaveChanges()
        {
            this.ThrowIfDisposed();
            List<EntityObject> inStore = this.tracked.Values.SelectMany(m => m.Values).ToList();
            List<EntityObject> inserts = this.added.ToList();
            var removed = new List<KeyValuePair<Type, object>>();
            int count = 0;

            lock (this.store.Sync)
            {
                this.store.EnlistAmbientTransaction();
                var before = this.store.Snapshot();
                try
                {
                    foreach (EntityObject entity in inserts)
                        EntityMetadata.Get(entity.GetType()).GenerateKeys(entity, this.store);

                    // Foreign keys follow the references set in memory (keys given just above included).
                    foreach (EntityObject entity in inserts.Concat(inStore))
                    {
                        foreach (EntityReference reference in entity.RelatedEnds.OfType<EntityReference>())
                        {
                            if (reference.IsLoaded)
                                entity.SetColumnCore(reference.ForeignKey, reference.CurrentValue == null ? null : KeyOf(reference.CurrentValue));
                        }
                    }

                    foreach (EntityObject entity in inStore.Where(e => e.State == EntityState.Deleted))
                    {
                        // A row already missing from the store is skipped but still counted. EF4
                        // throws OptimisticConcurrencyException when a delete affects no row.
                        if (this.store.Table(entity.GetType()).Remove(KeyOf(entity)))
                            removed.Add(new KeyValuePair<Type, object>(entity.GetType(), KeyOf(entity)));
                        count++;
                    }

                    this.CascadeDeletes(removed);
                    var removedKeys = new HashSet<KeyValuePair<Type, object>>(removed);

                    foreach (EntityObject entity in inserts)
                    {
                        var table = this.store.Table(entity.GetType());
                        if (table.ContainsKey(KeyOf(entity)))
                            throw new UpdateException(string.Format("Violation of PRIMARY KEY constraint: {0} {1} already exists.", entity.GetType().Name, KeyOf(entity)));

                        table.Add(KeyOf(entity), new Dictionary<string, object>(entity.Values));
                        count++;
                    }

                    var updates = inStore.Where(e => e.State == EntityState.Unchanged && !removedKeys.Contains(new KeyValuePair<Type, object>(e.GetType(), KeyOf(e)))).ToList();
                    foreach (EntityObject entity in updates)
                    {
                        var changed = entity.ChangedColumns().ToList();
                        if (changed.Count == 0)
                            continue;

                        var table = this.store.Table(entity.GetType());
                        Dictionary<string, object> row;
                        if (!table.TryGetValue(KeyOf(entity), out row))
                            throw new UpdateException(string.Format("{0} {1} no longer exists in the store.", entity.GetType().Name, KeyOf(entity)));

                        row = new Dictionary<string, object>(row);
                        foreach (string column in changed)
                            row[column] = entity.Values[column];
                        table[KeyOf(entity)] = row;
                        count++;
                    }

                    this.CheckReferences(removed, inserts.Concat(updates));
                }
                catch (Exception exception)
                {
                    this.store.Restore(before);
                    if (exception is UpdateException)
                        throw;
                    throw new UpdateException("An error occurred while updating the entries.", exception);
                }

                foreach (EntityObject entity in inStore)
                {
                    if (entity.State == EntityState.Deleted || removed.Contains(new KeyValuePair<Type, object>(entity.GetType(), KeyOf(entity))))
                    {
                        this.RemoveFromCollections(entity);
                        this.Detach(entity);
                    }
                    else
                    {
                        entity.Original = new Dictionary<string, object>(entity.Values);
                    }
                }

                foreach (EntityObject entity in inserts)
                {
                    entity.State = EntityState.Unchanged;
                    entity.Original = new Dictionary<string, object>(entity.Values);
                    this.IdentityMap(entity.GetType())[KeyOf(entity)] = entity;
                }

                this.added.Clear();
            }

            return count;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        internal static object KeyOf(EntityObject entity)
        {
            return EntityMetadata.Get(entity.GetType()).KeyOf(entity);
        }

        /// <summary>
        /// Relation fix-up: when one side of a new relation is attached and the other is not, the
        /// other joins the context as Added.
        /// </summary>
        internal static void AttachRelated(EntityObject a, EntityObject b)
        {
            if (a == null || b == null)
                return;

            if (a.Context != null && b.Context != a.Context)
                a.Context.AddObject(null, b);
            else if (b.Context != null && a.Context == null)
                b.Context.AddObject(null, a);
        }

        /// <summary>
        /// The entities of a table as objects of this context (rows already read give the same
        /// object; deleted ones are left out, added ones are not yet in the store).
        /// </summary>
        internal List<EntityObject> Materialize(Type type)
        {
            this.ThrowIfDisposed();
            List<KeyValuePair<object, Dictionary<string, object>>> rows;
            lock (this.store.Sync)
            {
                rows = this.store.Table(type).ToList();
            }

            return rows.Select(row => this.Track(type, row.Key, row.Value))
                .Where(e => e.State != EntityState.Deleted)
                .ToList();
        }

        internal EntityObject Find(Type type, object key)
        {
            this.ThrowIfDisposed();
            EntityObject entity;
            if (this.IdentityMap(type).TryGetValue(key, out entity))
                return entity.State == EntityState.Deleted ? null : entity;

            entity = this.added.FirstOrDefault(e => e.GetType() == type && Equals(KeyOf(e), key));
            if (entity != null)
                return entity;

            Dictionary<string, object> row;
            lock (this.store.Sync)
            {
                if (!this.store.Table(type).TryGetValue(key, out row))
                    return null;
            }

            return this.Track(type, key, row);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Dispose only sets the flag that ThrowIfDisposed checks, since there is no connection
            // to release. EF4 also disposes the EntityConnection the context created.
            this.disposed = true;
        }

        private static string ResolveConnectionString(string connectionString)
        {
            if (!connectionString.StartsWith("name=", StringComparison.OrdinalIgnoreCase))
                return connectionString;

            string name = connectionString.Substring("name=".Length).Trim();
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[name];
            // EF4 throws ArgumentException when the named connection is not in the configuration,
            // rather than falling back to the name.
            return settings != null ? settings.ConnectionString : name;
        }

        private EntityObject Track(Type type, object key, Dictionary<string, object> row)
        {
            var map = this.IdentityMap(type);
            EntityObject entity;
            if (map.TryGetValue(key, out entity))
                return entity;

            entity = (EntityObject)Activator.CreateInstance(type, true);
            entity.Values = new Dictionary<string, object>(row);
            entity.Original = new Dictionary<string, object>(row);
            entity.Context = this;
            entity.State = EntityState.Unchanged;
            map.Add(key, entity);

            // A loaded collection of a principal already in memory gets the new dependent.
            foreach (var relation in EntityMetadata.Get(type).References.Where(r => r.Inverse != null))
            {
                object principalKey = entity.GetColumn(relation.ForeignKey);
                EntityObject principal;
                if (!EntityMetadata.IsEmptyKey(principalKey) && this.IdentityMap(relation.Target).TryGetValue(principalKey, out principal))
                {
                    var collection = principal.GetRelatedEnd(relation.Inverse);
                    if (collection.IsLoaded)
                        ((IRelatedCollection)collection).AddCore(entity);
                }
            }

            return entity;
        }

        private Dictionary<object, EntityObject> IdentityMap(Type type)
        {
            Dictionary<object, EntityObject> map;
            if (!this.tracked.TryGetValue(type, out map))
            {
                map = new Dictionary<object, EntityObject>();
                this.tracked.Add(type, map);
            }

            return map;
        }

        private void Detach(EntityObject entity)
        {
            this.added.Remove(entity);
            object key = KeyOf(entity);
            EntityObject mapped;
            if (key != null && this.IdentityMap(entity.GetType()).TryGetValue(key, out mapped) && ReferenceEquals(mapped, entity))
                this.IdentityMap(entity.GetType()).Remove(key);

            entity.State = EntityState.Detached;
            entity.Context = null;
        }

        private void RemoveFromCollections(EntityObject entity)
        {
            foreach (EntityReference reference in entity.RelatedEnds.OfType<EntityReference>())
            {
                if (reference.InverseCollection != null && reference.CurrentValue != null)
                    ((IRelatedCollection)reference.CurrentValue.GetRelatedEnd(reference.InverseCollection)).RemoveCore(entity);
            }
        }

        /// <summary>
        /// Rows whose cascading foreign key points at a removed row are removed too (ON DELETE CASCADE).
        /// </summary>
        private void CascadeDeletes(List<KeyValuePair<Type, object>> removed)
        {
            for (int i = 0; i < removed.Count; i++)
            {
                foreach (var relation in EntityMetadata.RelationsTo(removed[i].Key).Where(r => r.CascadeDelete))
                {
                    var table = this.store.Table(relation.Owner);
                    foreach (var row in table.Where(r => Equals(Column(r.Value, relation.ForeignKey), removed[i].Value)).ToList())
                    {
                        table.Remove(row.Key);
                        removed.Add(new KeyValuePair<Type, object>(relation.Owner, row.Key));
                    }
                }
            }
        }

        /// <summary>
        /// No row may point at a removed row, and a written row's foreign keys must exist.
        /// </summary>
        private void CheckReferences(IEnumerable<KeyValuePair<Type, object>> removed, IEnumerable<EntityObject> written)
        {
            foreach (var gone in removed)
            {
                foreach (var relation in EntityMetadata.RelationsTo(gone.Key))
                {
                    if (this.store.Table(relation.Owner).Values.Any(row => Equals(Column(row, relation.ForeignKey), gone.Value)))
                    {
                        throw new UpdateException(string.Format(
                            "The DELETE statement conflicted with the REFERENCE constraint: a {0} still refers to {1} {2}.",
                            relation.Owner.Name, gone.Key.Name, gone.Value));
                    }
                }
            }

            foreach (EntityObject entity in written)
            {
                foreach (var relation in EntityMetadata.Get(entity.GetType()).References)
                {
                    object key = entity.GetColumn(relation.ForeignKey);
                    if (!EntityMetadata.IsEmptyKey(key) && !this.store.Table(relation.Target).ContainsKey(key))
                    {
                        throw new UpdateException(string.Format(
                            "The statement conflicted with the FOREIGN KEY constraint: {0}.{1} refers to a missing {2} {3}.",
                            entity.GetType().Name, relation.ForeignKey, relation.Target.Name, key));
                    }
                }
            }
        }

        private static object Column(Dictionary<string, object> row, string column)
        {
            object value;
            return row.TryGetValue(column, out value) ? value : null;
        }

        private void ThrowIfDisposed()
        {
            if (this.disposed)
                throw new ObjectDisposedException(this.GetType().Name);
        }
    }
}
