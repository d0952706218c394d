// Stand-in for EF4's object layer (System.Data.Entity) over an in-memory store: lets the query
// rewriter replace a table by the list of its rows.
namespace System.Data.Objects
{
    using System.Linq.Expressions;

    internal interface IObjectQueryRoot
    {
        bool IsRoot { get; }

        Expression Snapshot();
    }
}
