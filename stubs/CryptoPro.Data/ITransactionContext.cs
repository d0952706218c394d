// Stand-in for the outside library CryptoPro.Data (not available here): the transaction of a script
// context, over System.Transactions.
namespace CryptoPro.Data
{
    using System;

    public interface ITransactionContext : IDisposable
    {
        /// <summary>
        /// True between Begin and Dispose (or Rollback).
        /// </summary>
        bool IsActive { get; }

        /// <summary>
        /// Opens the ambient transaction (snapshot isolation).
        /// </summary>
        void Begin();

        /// <summary>
        /// Writes the repository's pending changes inside the transaction.
        /// </summary>
        void Save();

        /// <summary>
        /// Ends the transaction without committing: what was saved in it is undone.
        /// </summary>
        void Rollback();
    }
}
