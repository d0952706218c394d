// Stand-in for the outside library CryptoPro.Cmc (not available here): a CMC BodyPartID (RFC 5272), 0..2^32-1.
using System;

namespace CryptoPro.Cmc
{
    public class BodyPartId : IEquatable<BodyPartId>
    {
        public BodyPartId(int value)
        {
            this.Value = value;
        }

        public int Value { get; private set; }

        public bool Equals(BodyPartId other)
        {
            return other != null && other.Value == this.Value;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as BodyPartId);
        }

        public override int GetHashCode()
        {
            return this.Value;
        }

        public override string ToString()
        {
            return this.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
