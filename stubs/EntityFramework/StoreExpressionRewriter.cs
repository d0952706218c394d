// Stand-in for EF4's object layer (System.Data.Entity) over an in-memory store: makes a LINQ to
// Objects run of a query give what the SQL Server query would: tables become the lists of their rows,
// binary and string columns compare by value (string case-insensitively, as the default collation),
// and a member read through a navigation property that is null gives the default value instead of
// throwing.
namespace System.Data.Objects
{
    using System.Data.Objects.DataClasses;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;

    internal sealed class StoreExpressionRewriter : ExpressionVisitor
    {
        private static readonly MethodInfo BinaryEqualsMethod = typeof(StoreExpressionRewriter).GetMethod("BinaryEquals", BindingFlags.Static | BindingFlags.NonPublic);

        private static readonly MethodInfo StringEqualsMethod = typeof(StoreExpressionRewriter).GetMethod("StringEquals", BindingFlags.Static | BindingFlags.NonPublic);

        protected override Expression VisitConstant(ConstantExpression node)
        {
            var root = node.Value as IObjectQueryRoot;
            return root != null && root.IsRoot ? root.Snapshot() : node;
        }

        protected override Expression VisitBinary(BinaryExpression node)
        {
            if (node.NodeType == ExpressionType.Equal || node.NodeType == ExpressionType.NotEqual)
            {
                Expression left = this.Visit(node.Left);
                Expression right = this.Visit(node.Right);
                MethodInfo comparer = null;
                if (left.Type == typeof(byte[]) && right.Type == typeof(byte[]))
                    comparer = BinaryEqualsMethod;
                else if (left.Type == typeof(string) && right.Type == typeof(string))
                    comparer = StringEqualsMethod;

                if (comparer != null && !IsNullConstant(left) && !IsNullConstant(right))
                {
                    Expression equal = Expression.Call(comparer, left, right);
                    return node.NodeType == ExpressionType.Equal ? equal : Expression.Not(equal);
                }

                return node.Update(left, node.Conversion, right);
            }

            return base.VisitBinary(node);
        }

        protected override Expression VisitMember(MemberExpression node)
        {
            Expression inner = this.Visit(node.Expression);
            Expression updated = node.Update(inner);
            if (inner != null
                && typeof(EntityObject).IsAssignableFrom(inner.Type)
                && !(inner is ParameterExpression)
                && !(inner is ConstantExpression))
            {
                return Expression.Condition(
                    Expression.Equal(inner, Expression.Constant(null, inner.Type)),
                    Expression.Default(node.Type),
                    updated);
            }

            return updated;
        }

        private static bool IsNullConstant(Expression expression)
        {
            var constant = expression as ConstantExpression;
            return constant != null && constant.Value == null;
        }

        private static bool BinaryEquals(byte[] left, byte[] right)
        {
            return left == null || right == null ? ReferenceEquals(left, right) : left.SequenceEqual(right);
        }

        private static bool StringEquals(string left, string right)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }
}
