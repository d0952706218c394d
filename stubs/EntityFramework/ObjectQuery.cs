// Stand-in for EF4's object layer (System.Data.Entity) over an in-memory store: a query over the
// store, run with LINQ to Objects. A root query (an ObjectSet) yields the rows of its table as
// entities of the context; a composed query keeps its expression and runs it when enumerated.
namespace System.Data.Objects
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Data.Objects.DataClasses;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;

    public class ObjectQuery<T> : IOrderedQueryable<T>, IObjectQueryRoot
    {
        private readonly Expression expression;

        internal ObjectQuery(ObjectContext context, Expression expression)
        {
            this.Context = context;
            this.expression = expression;
        }

        public ObjectContext Context { get; private set; }

        Type IQueryable.ElementType
        {
            get { return typeof(T); }
        }

        Expression IQueryable.Expression
        {
            get { return this.expression ?? Expression.Constant(this); }
        }

        IQueryProvider IQueryable.Provider
        {
            get { return new ObjectQueryProvider(this.Context); }
        }

        bool IObjectQueryRoot.IsRoot
        {
            get { return this.expression == null; }
        }

        /// <summary>
        /// Related entities load lazily here, so Include only checks that the path names navigation
        /// properties.
        /// </summary>
        public ObjectQuery<T> Include(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("The Include path is empty.", "path");

            Type type = typeof(T);
            foreach (string step in path.Split('.'))
            {
                PropertyInfo property = type.GetProperty(step, BindingFlags.Instance | BindingFlags.Public);
                if (property == null)
                    throw new InvalidOperationException(string.Format("A specified Include path is not valid: {0} has no navigation property {1}.", type.Name, step));

                type = property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(EntityCollection<>)
                    ? property.PropertyType.GetGenericArguments()[0]
                    : property.PropertyType;
                if (!typeof(EntityObject).IsAssignableFrom(type))
                    throw new InvalidOperationException(string.Format("A specified Include path is not valid: {0} is not a navigation property.", step));
            }

            return this;
        }

        public IEnumerator<T> GetEnumerator()
        {
            if (this.expression == null)
                return this.Context.Materialize(typeof(T)).Cast<T>().GetEnumerator();

            return ObjectQueryProvider.Enumerate<T>(this.expression).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        Expression IObjectQueryRoot.Snapshot()
        {
            return Expression.Constant(this.Context.Materialize(typeof(T)).Cast<T>().ToList().AsQueryable(), typeof(IQueryable<T>));
        }
    }
}
