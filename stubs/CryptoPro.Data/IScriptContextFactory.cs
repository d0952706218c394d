// Stand-in for the outside library CryptoPro.Data (not available here): makes the repository and the
// transaction of a script context.
namespace CryptoPro.Data
{
    using System.Data.Objects;

    public interface IScriptContextFactory<TRepository>
        where TRepository : ObjectContext
    {
        TRepository CreateRepository();

        ITransactionContext CreateTransaction(TRepository repository);
    }
}
