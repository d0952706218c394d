// Stand-in for the outside library CryptoPro.Data (not available here): the default factory. The
// repository is built through its constructor taking a connection string when one is given, else
// through its default constructor; the transaction is a TransactionContext.
namespace CryptoPro.Data
{
    using System;
    using System.Data.Objects;
    using System.Reflection;

    public class ScriptContextFactory<TRepository> : IScriptContextFactory<TRepository>
        where TRepository : ObjectContext
    {
        public ScriptContextFactory()
        {
        }

        public ScriptContextFactory(string connectionString)
        {
            this.ConnectionString = connectionString;
        }

        public string ConnectionString { get; private set; }

        public virtual TRepository CreateRepository()
        {
            try
            {
                return this.ConnectionString == null
                    ? (TRepository)Activator.CreateInstance(typeof(TRepository))
                    : (TRepository)Activator.CreateInstance(typeof(TRepository), this.ConnectionString);
            }
            catch (TargetInvocationException exception)
            {
                throw exception.InnerException ?? exception;
            }
        }

        public virtual ITransactionContext CreateTransaction(TRepository repository)
        {
            return new TransactionContext(repository);
        }
    }
}
