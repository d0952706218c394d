// Stand-in for EF4's object layer (System.Data.Entity) over an in-memory store: a compiled query is
// the compiled delegate of its expression; the queries inside it run through ObjectQueryProvider.
namespace System.Data.Objects
{
    using System.Linq.Expressions;

    public static class CompiledQuery
    {
        public static Func<TArg0, TResult> Compile<TArg0, TResult>(Expression<Func<TArg0, TResult>> query)
            where TArg0 : ObjectContext
        {
            // Unlike EF4, which translates the query into a store command on first run and caches
            // it, this stub compiles it into a plain delegate.
            return Checked(query).Compile();
        }

        public static Func<TArg0, TArg1, TResult> Compile<TArg0, TArg1, TResult>(Expression<Func<TArg0, TArg1, TResult>> query)
            where TArg0 : ObjectContext
        {
            return Checked(query).Compile();
        }

        public static Func<TArg0, TArg1, TArg2, TResult> Compile<TArg0, TArg1, TArg2, TResult>(Expression<Func<TArg0, TArg1, TArg2, TResult>> query)
            where TArg0 : ObjectContext
        {
            return Checked(query).Compile();
        }

        public static Func<TArg0, TArg1, TArg2, TArg3, TResult> Compile<TArg0, TArg1, TArg2, TArg3, TResult>(Expression<Func<TArg0, TArg1, TArg2, TArg3, TResult>> query)
            where TArg0 : ObjectContext
        {
            return Checked(query).Compile();
        }

        private static TExpression Checked<TExpression>(TExpression query)
            where TExpression : Expression
        {
            if (query == null)
                throw new ArgumentNullException("query");
            return query;
        }
    }
}
