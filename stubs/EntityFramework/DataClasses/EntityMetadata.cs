// Stand-in for EF4's object layer (System.Data.Entity) over an in-memory store: what EF4 reads from
// its EDM model, found here by reflection on the entity classes (key column, store-generated columns,
// relations as declared by their GetReference calls).
namespace System.Data.Objects.DataClasses
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    internal sealed class EntityMetadata
    {
        private static readonly Dictionary<Type, EntityMetadata> Cache = new Dictionary<Type, EntityMetadata>();

        private static readonly List<RelationInfo> AllRelations = new List<RelationInfo>();

        private EntityMetadata(Type type)
        {
            this.Type = type;
            // Only the first property marked as a key counts, so the composite keys that EF4
            // allows have no counterpart here.
            PropertyInfo key = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(p => p.GetCustomAttributes(typeof(EdmScalarPropertyAttribute), true)
                    .Cast<EdmScalarPropertyAttribute>().Any(a => a.EntityKeyProperty));
            if (key == null)
                throw new InvalidOperationException(string.Format("Entity type {0} has no [EdmScalarProperty(EntityKeyProperty = true)] property.", type.Name));

            this.KeyName = key.Name;
            this.KeyType = key.PropertyType;
            this.Identities = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(p => p.IsDefined(typeof(StoreGeneratedAttribute), true))
                .Select(p => p.Name)
                .ToList();
            this.References = new List<RelationInfo>();
        }

        public Type Type { get; private set; }

        public string KeyName { get; private set; }

        public Type KeyType { get; private set; }

        public List<string> Identities { get; private set; }

        /// <summary>
        /// The relations in which this type holds the foreign key.
        /// </summary>
        public List<RelationInfo> References { get; private set; }

        public static EntityMetadata Get(Type type)
        {
            lock (Cache)
            {
                EntityMetadata metadata;
                if (!Cache.TryGetValue(type, out metadata))
                {
                    metadata = new EntityMetadata(type);
                    Cache.Add(type, metadata);
                    metadata.ReadRelations();
                }

                return metadata;
            }
        }

        /// <summary>
        /// The relations in which type is the principal (other types hold its key).
        /// </summary>
        public static List<RelationInfo> RelationsTo(Type type)
        {
            lock (Cache)
            {
                return AllRelations.Where(r => r.Target == type).ToList();
            }
        }

        public static bool IsEmptyKey(object key)
        {
            return key == null || (key is Guid && (Guid)key == Guid.Empty);
        }

        public object KeyOf(EntityObject entity)
        {
            return entity.GetColumn(this.KeyName);
        }

        public EntityKey CreateKey(object key)
        {
            return new EntityKey(this.Type.Name, this.KeyName, key);
        }

        /// <summary>
        /// Gives an empty Guid key a new Guid and the store-generated columns the next numbers.
        /// </summary>
        public void GenerateKeys(EntityObject entity, InMemoryStore store)
        {
            // EF4 inserts a Guid key as it stands unless the store generates it, while this stub
            // gives every empty Guid key a fresh Guid.
            if (this.KeyType == typeof(Guid) && IsEmptyKey(this.KeyOf(entity)))
                entity.SetColumnCore(this.KeyName, Guid.NewGuid());

            foreach (string column in this.Identities)
            {
                Type type = this.Type.GetProperty(column).PropertyType;
                long next = store.NextIdentity(this.Type, column);
                entity.SetColumnCore(column, Convert.ChangeType(next, Nullable.GetUnderlyingType(type) ?? type));
            }
        }

        /// <summary>
        /// Reads the relations from a prototype: each EntityReference property declares its relation
        /// on first get.
        /// </summary>
        private void ReadRelations()
        {
            var prototype = (EntityObject)Activator.CreateInstance(this.Type, true);
            foreach (PropertyInfo property in this.Type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (typeof(EntityReference).IsAssignableFrom(property.PropertyType) && property.GetIndexParameters().Length == 0)
                {
                    // Relations are found by reading each reference property of a prototype
                    // entity, where EF4 takes them from its EDM model.
                    var reference = (EntityReference)property.GetValue(prototype, null);
                    var relation = new RelationInfo(this.Type, reference.ForeignKey, reference.TargetType, reference.InverseCollection, reference.CascadeDelete);
                    this.References.Add(relation);
                    AllRelations.Add(relation);
                }
            }

            foreach (RelationInfo relation in this.References.ToList())
                Get(relation.Target);
        }

        internal sealed class RelationInfo
        {
            public RelationInfo(Type owner, string foreignKey, Type target, string inverse, bool cascadeDelete)
            {
                this.Owner = owner;
                this.ForeignKey = foreignKey;
                this.Target = target;
                this.Inverse = inverse;
                this.CascadeDelete = cascadeDelete;
            }

            public Type Owner { get; private set; }

            public string ForeignKey { get; private set; }

            public Type Target { get; private set; }

            public string Inverse { get; private set; }

            public bool CascadeDelete { get; private set; }
        }
    }
}
