// Stand-in for the outside library CryptoPro.Data (not available here): ITransactionContext as a
// System.Transactions TransactionScope (Required, IsolationLevel.Snapshot) around the repository's
// SaveChanges. Dispose completes the scope, so what Save wrote is committed; Rollback disposes it
// without completing, so the store undoes it. Changes never saved are not written by either.
namespace CryptoPro.Data
{
    using System;
    using System.Data.Objects;
    using System.Transactions;

    public class TransactionContext : ITransactionContext
    {
        private readonly ObjectContext repository;

        private TransactionScope scope;

        public TransactionContext(ObjectContext repository)
        {
            if (repository == null)
                throw new ArgumentNullException("repository");

            this.repository = repository;
        }

        public bool IsActive
        {
            get { return this.scope != null; }
        }

        public void Begin()
        {
            if (this.scope != null)
                throw new InvalidOperationException("The transaction has already begun.");

            var options = new TransactionOptions
            {
                IsolationLevel = IsolationLevel.Snapshot,
                Timeout = TransactionManager.MaximumTimeout
            };
            this.scope = new TransactionScope(TransactionScopeOption.Required, options);
        }

        public void Save()
        {
            this.repository.SaveChanges();
        }

        public void Rollback()
        {
            this.End(false);
        }

        public void Dispose()
        {
            this.End(true);
        }

        private void End(bool commit)
        {
            TransactionScope ending = this.scope;
            this.scope = null;
            if (ending == null)
                return;

            try
            {
                if (commit)
                    ending.Complete();
            }
            finally
            {
                ending.Dispose();
            }
        }
    }
}
