// Stand-in for EF4's object layer (System.Data.Entity) over an in-memory store: the LINQ provider of
// ObjectQuery. Composing stays in ObjectQuery; running rewrites the expression (StoreExpressionRewriter)
// and hands it to LINQ to Objects (EnumerableQuery).
namespace System.Data.Objects
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;

    /// <summary>
    /// Unlike EF4's provider, which translates queries into store commands, this one runs them in
    /// memory: each execution rewrites the expression with StoreExpressionRewriter, then LINQ to
    /// Objects evaluates it.
    /// </summary>
    internal sealed class ObjectQueryProvider : IQueryProvider
    {
        private readonly ObjectContext context;

        public ObjectQueryProvider(ObjectContext context)
        {
            this.context = context;
        }

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            return new ObjectQuery<TElement>(this.context, expression);
        }

        public IQueryable CreateQuery(Expression expression)
        {
            Type elementType = expression.Type.GetInterfaces().Concat(new[] { expression.Type })
                .First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IQueryable<>))
                .GetGenericArguments()[0];
            return (IQueryable)Activator.CreateInstance(
                typeof(ObjectQuery<>).MakeGenericType(elementType),
                BindingFlags.Instance | BindingFlags.NonPublic,
                null,
                new object[] { this.context, expression },
                null);
        }

        public TResult Execute<TResult>(Expression expression)
        {
            return Run<TResult>(expression);
        }

        public object Execute(Expression expression)
        {
            return Run<object>(expression);
        }

        internal static TResult Run<TResult>(Expression expression)
        {
            Expression rewritten = new StoreExpressionRewriter().Visit(expression);
            return (TResult)((IQueryProvider)new EnumerableQuery<TResult>(rewritten)).Execute(rewritten);
        }

        internal static IEnumerable<TElement> Enumerate<TElement>(Expression expression)
        {
            return new EnumerableQuery<TElement>(new StoreExpressionRewriter().Visit(expression));
        }
    }
}
