// Stand-in for the outside library CryptoPro.Data (not available here): failure of the script
// context's infrastructure (repository, transaction).
namespace CryptoPro.Data
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class ScriptContextException : Exception
    {
        public ScriptContextException()
        {
        }

        public ScriptContextException(string message)
            : base(message)
        {
        }

        public ScriptContextException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ScriptContextException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
