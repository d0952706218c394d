// Stand-in for the outside library CryptoPro.Data (not available here): base of the scripts
// (transactions of the business logic); a script works in the context given to Create.
namespace CryptoPro.Data
{
    using System;
    using System.Data.Objects;

    public class Script<TContext, TRepository>
        where TContext : ScriptContext<TRepository>
        where TRepository : ObjectContext
    {
        public TContext Current { get; private set; }

        public static T Create<T>(TContext current)
            where T : Script<TContext, TRepository>, new()
        {
            if (current == null)
                throw new ArgumentNullException("current");

            var script = new T();
            script.Current = current;
            return script;
        }
    }
}
