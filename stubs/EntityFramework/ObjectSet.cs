// Stand-in for EF4's object layer (System.Data.Entity) over an in-memory store: the query over one
// entity set, with AddObject/DeleteObject.
namespace System.Data.Objects
{
    public class ObjectSet<TEntity> : ObjectQuery<TEntity>
        where TEntity : class
    {
        internal ObjectSet(ObjectContext context, string entitySetName)
            : base(context, null)
        {
            this.EntitySetName = entitySetName;
        }

        public string EntitySetName { get; private set; }

        public void AddObject(TEntity entity)
        {
            this.Context.AddObject(this.EntitySetName, entity);
        }

        public void DeleteObject(TEntity entity)
        {
            this.Context.DeleteObject(entity);
        }
    }
}
