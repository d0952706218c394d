// Stand-in for the outside library CryptoPro.Data (not available here): owns the context of the
// script Inner for a using block. Disposing it saves the changes left in the repository and commits
// the transaction (the script's Run cannot say whether it succeeded, so the scope commits; a failed
// save rolls back and throws), then disposes the context.
namespace CryptoPro.Data
{
    using System;
    using System.Data.Objects;

    public class ScriptScope<T, TContext, TRepository> : IDisposable
        where T : Script<TContext, TRepository>, new()
        where TContext : ScriptContext<TRepository>
        where TRepository : ObjectContext
    {
        public T Inner { get; protected set; }

        public bool Disposed { get; private set; }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this.Disposed)
                return;

            this.Disposed = true;
            if (!disposing || this.Inner == null || this.Inner.Current == null)
                return;

            TContext context = this.Inner.Current;
            try
            {
                if (!context.IsDisposed)
                    context.Commit();
            }
            finally
            {
                context.Dispose();
            }
        }
    }
}
