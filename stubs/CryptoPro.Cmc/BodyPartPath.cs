// Stand-in for the outside library CryptoPro.Cmc (not available here): a CMC BodyPartPath (RFC 5272), the body part ids from the outer PKIData inwards.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CryptoPro.Cmc
{
    public class BodyPartPath : IEquatable<BodyPartPath>
    {
        private readonly BodyPartId[] ids;

        /// <summary>Пустой путь: само внешнее сообщение.</summary>
        public BodyPartPath()
        {
            this.ids = new BodyPartId[0];
        }

        public BodyPartPath(BodyPartId bodyPartId)
        {
            this.ids = new[] { bodyPartId };
        }

        public BodyPartPath(BodyPartPath parent, BodyPartId bodyPartId)
        {
            this.ids = parent.ids.Concat(new[] { bodyPartId }).ToArray();
        }

        public IList<BodyPartId> Ids
        {
            get { return this.ids; }
        }

        public bool Equals(BodyPartPath other)
        {
            return other != null && other.ids.SequenceEqual(this.ids);
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as BodyPartPath);
        }

        public override int GetHashCode()
        {
            return this.ids.Aggregate(17, (hash, id) => (hash * 31) + id.Value);
        }

        public override string ToString()
        {
            return string.Join("/", this.ids.Select(id => id.ToString()).ToArray());
        }
    }
}
