// Stand-in for the outside library CryptoPro.Data (not available here): the context a script runs in:
// a repository and its transaction, made by a factory when the context is opened (at construction), and
// the ambient Current of the thread while the context lives.
namespace CryptoPro.Data
{
    using System;
    using System.Data.Objects;

    public class ScriptContext<TRepository> : IDisposable
        where TRepository : ObjectContext
    {
        [ThreadStatic]
        private static ScriptContext<TRepository> current;

        private readonly IScriptContextFactory<TRepository> factory;

        private ScriptContext<TRepository> previous;

        private TRepository repository;

        private ITransactionContext transaction;

        public ScriptContext(IScriptContextFactory<TRepository> factory)
        {
            if (factory == null)
                throw new ArgumentNullException("factory");

            this.factory = factory;
            this.Open();
        }

        /// <summary>
        /// The context of this thread: the last one opened and not yet disposed.
        /// </summary>
        public static ScriptContext<TRepository> Current
        {
            get { return current; }
            set { current = value; }
        }

        public TRepository Repository
        {
            get
            {
                this.ThrowIfDisposed();
                return this.repository;
            }
        }

        public ITransactionContext Transaction
        {
            get
            {
                this.ThrowIfDisposed();
                return this.transaction;
            }
        }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Creates the repository and the transaction (not begun) and makes this context Current.
        /// </summary>
        public virtual void Open()
        {
            this.ThrowIfDisposed();
            if (this.repository != null)
                throw new InvalidOperationException("The script context is already open.");

            this.repository = this.factory.CreateRepository();
            try
            {
                this.transaction = this.factory.CreateTransaction(this.repository);
            }
            catch
            {
                this.repository.Dispose();
                this.repository = null;
                throw;
            }

            this.previous = current;
            current = this;
        }

        /// <summary>
        /// Rolls back the transaction (everything saved in it is undone), drops the unsaved changes
        /// with the repository, and goes on with a new repository and a new transaction, begun if the
        /// old one was. Entities read before are not to be used after it.
        /// </summary>
        public virtual void DiscardChanges()
        {
            this.ThrowIfDisposed();
            bool wasActive = this.transaction.IsActive;
            this.transaction.Rollback();
            this.repository.Dispose();

            this.repository = this.factory.CreateRepository();
            this.transaction = this.factory.CreateTransaction(this.repository);
            if (wasActive)
                this.transaction.Begin();
        }

        /// <summary>
        /// Saves the pending changes and commits the transaction; when the save fails, the
        /// transaction is rolled back and the failure is thrown.
        /// </summary>
        public void Commit()
        {
            this.ThrowIfDisposed();
            try
            {
                this.transaction.Save();
            }
            catch
            {
                this.transaction.Rollback();
                throw;
            }

            this.transaction.Dispose();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Commits what was saved (the transaction's Dispose), drops what was not, and gives Current
        /// back to the context that was current before this one.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this.IsDisposed || !disposing)
                return;

            this.IsDisposed = true;
            try
            {
                if (this.transaction != null)
                    this.transaction.Dispose();
            }
            finally
            {
                if (this.repository != null)
                    this.repository.Dispose();

                if (current == this)
                    current = this.previous;
            }
        }

        private void ThrowIfDisposed()
        {
            if (this.IsDisposed)
                throw new ObjectDisposedException(this.GetType().Name);
        }
    }
}
