// Stand-in for EF4's object layer (System.Data.Entity) over an in-memory store: raised by SaveChanges
// when the store refuses the changes (key or reference constraint); nothing of that SaveChanges is kept.
namespace System.Data
{
    using System.Runtime.Serialization;

    [Serializable]
    public class UpdateException : DataException
    {
        public UpdateException()
        {
        }

        public UpdateException(string message)
            : base(message)
        {
        }

        public UpdateException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected UpdateException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
