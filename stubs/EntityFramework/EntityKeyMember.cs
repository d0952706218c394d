// Stand-in for EF4's object layer (System.Data.Entity) over an in-memory store: one key property and
// its value.
namespace System.Data
{
    public class EntityKeyMember
    {
        public EntityKeyMember()
        {
        }

        public EntityKeyMember(string keyName, object keyValue)
        {
            this.Key = keyName;
            this.Value = keyValue;
        }

        public string Key { get; set; }

        public object Value { get; set; }

        public override string ToString()
        {
            return string.Format("[{0}, {1}]", this.Key, this.Value);
        }
    }
}
