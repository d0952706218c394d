// Stand-in for EF4's object layer (System.Data.Entity) over an in-memory store: the store itself, one
// per connection string for the process (what SQL Server is to EF4). A table maps a key to a row (column
// -> value); a stored row is never changed in place, only replaced. It takes part in the ambient
// System.Transactions transaction: the state before the first change made inside a transaction is kept
// and put back if that transaction rolls back. (One snapshot per transaction: transactions running side
// by side on several threads are not isolated from each other.)
namespace System.Data.Objects
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Transactions;

    public sealed class InMemoryStore
    {
        private static readonly Dictionary<string, InMemoryStore> Stores = new Dictionary<string, InMemoryStore>(StringComparer.Ordinal);

        private readonly Dictionary<string, long> identities = new Dictionary<string, long>(StringComparer.Ordinal);

        private readonly HashSet<string> enlisted = new HashSet<string>(StringComparer.Ordinal);

        private Dictionary<Type, Dictionary<object, Dictionary<string, object>>> tables =
            new Dictionary<Type, Dictionary<object, Dictionary<string, object>>>();

        private InMemoryStore()
        {
            this.Sync = new object();
        }

        internal object Sync { get; private set; }

        /// <summary>
        /// Forgets the data of every store of the process (for tests).
        /// </summary>
        public static void ResetAll()
        {
            lock (Stores)
            {
                Stores.Clear();
            }
        }

        internal static InMemoryStore Get(string connectionString)
        {
            lock (Stores)
            {
                InMemoryStore store;
                if (!Stores.TryGetValue(connectionString, out store))
                {
                    store = new InMemoryStore();
                    Stores.Add(connectionString, store);
                }

                return store;
            }
        }

        internal Dictionary<object, Dictionary<string, object>> Table(Type type)
        {
            Dictionary<object, Dictionary<string, object>> table;
            if (!this.tables.TryGetValue(type, out table))
            {
                table = new Dictionary<object, Dictionary<string, object>>();
                this.tables.Add(type, table);
            }

            return table;
        }

        /// <summary>
        /// Identity values are not given back on rollback, as in SQL Server.
        /// </summary>
        internal long NextIdentity(Type type, string column)
        {
            string name = type.FullName + "." + column;
            long last;
            this.identities.TryGetValue(name, out last);
            this.identities[name] = ++last;
            return last;
        }

        internal Dictionary<Type, Dictionary<object, Dictionary<string, object>>> Snapshot()
        {
            return this.tables.ToDictionary(t => t.Key, t => new Dictionary<object, Dictionary<string, object>>(t.Value));
        }

        internal void Restore(Dictionary<Type, Dictionary<object, Dictionary<string, object>>> state)
        {
            this.tables = state;
        }

        /// <summary>
        /// Called (under Sync) before a change: inside an ambient transaction not yet seen, keeps the
        /// current state for a rollback of that transaction.
        /// </summary>
        internal void EnlistAmbientTransaction()
        {
            Transaction transaction = Transaction.Current;
            if (transaction == null)
                return;

            string id = transaction.TransactionInformation.LocalIdentifier;
            if (this.enlisted.Contains(id))
                return;

            transaction.EnlistVolatile(new Enlistment(this, id, this.Snapshot()), EnlistmentOptions.None);
            this.enlisted.Add(id);
        }

        private sealed class Enlistment : IEnlistmentNotification
        {
            private readonly InMemoryStore store;
            private readonly string transactionId;
            private readonly Dictionary<Type, Dictionary<object, Dictionary<string, object>>> before;

            public Enlistment(InMemoryStore store, string transactionId, Dictionary<Type, Dictionary<object, Dictionary<string, object>>> before)
            {
                this.store = store;
                this.transactionId = transactionId;
                this.before = before;
            }

            public void Prepare(PreparingEnlistment preparingEnlistment)
            {
                preparingEnlistment.Prepared();
            }

            public void Commit(System.Transactions.Enlistment enlistment)
            {
                this.End(false);
                enlistment.Done();
            }

            public void Rollback(System.Transactions.Enlistment enlistment)
            {
                this.End(true);
                enlistment.Done();
            }

            public void InDoubt(System.Transactions.Enlistment enlistment)
            {
                this.End(true);
                enlistment.Done();
            }

            private void End(bool restore)
            {
                lock (this.store.Sync)
                {
                    if (restore)
                        this.store.Restore(this.before);
                    this.store.enlisted.Remove(this.transactionId);
                }
            }
        }
    }
}
