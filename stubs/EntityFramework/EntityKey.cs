// Stand-in for EF4's object layer (System.Data.Entity) over an in-memory store: the key of an entity,
// as set name plus key values.
namespace System.Data
{
    using System.Linq;

    public sealed class EntityKey : IEquatable<EntityKey>
    {
        public EntityKey()
        {
        }

        /// <summary>
        /// qualifiedEntitySetName is "Container.Set" or just "Set".
        /// </summary>
        public EntityKey(string qualifiedEntitySetName, string keyName, object keyValue)
        {
            if (qualifiedEntitySetName == null)
                throw new ArgumentNullException("qualifiedEntitySetName");

            int dot = qualifiedEntitySetName.LastIndexOf('.');
            this.EntityContainerName = dot < 0 ? null : qualifiedEntitySetName.Substring(0, dot);
            this.EntitySetName = qualifiedEntitySetName.Substring(dot + 1);
            this.EntityKeyValues = new[] { new EntityKeyMember(keyName, keyValue) };
        }

        public string EntityContainerName { get; set; }

        public string EntitySetName { get; set; }

        public EntityKeyMember[] EntityKeyValues { get; set; }

        /// <summary>
        /// Keys here compare by set name and key members only, and EntityContainerName plays no
        /// part. In EF4, keys with different container names are not equal.
        /// </summary>
        public bool Equals(EntityKey other)
        {
            if (ReferenceEquals(other, null))
                return false;

            var mine = this.EntityKeyValues ?? new EntityKeyMember[0];
            var theirs = other.EntityKeyValues ?? new EntityKeyMember[0];
            return this.EntitySetName == other.EntitySetName
                && mine.Length == theirs.Length
                && mine.Zip(theirs, (a, b) => a.Key == b.Key && Equals(a.Value, b.Value)).All(x => x);
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as EntityKey);
        }

        public override int GetHashCode()
        {
            int hash = this.EntitySetName == null ? 0 : this.EntitySetName.GetHashCode();
            foreach (var member in this.EntityKeyValues ?? new EntityKeyMember[0])
                hash = hash * 31 + (member.Value == null ? 0 : member.Value.GetHashCode());
            return hash;
        }

        public static bool operator ==(EntityKey left, EntityKey right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(EntityKey left, EntityKey right)
        {
            return !(left == right);
        }
    }
}
