// Stand-in for Serialize.Linq (no package registry serves it): ExpressionNode keeps the expression
// so that it can be turned back; it does not serialize the expression tree itself.
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace Serialize.Linq.Nodes
{
    [DataContract]
    public class ExpressionNode
    {
        internal LambdaExpression Expression;

        public Expression<TDelegate> ToExpression<TDelegate>()
        {
            return System.Linq.Expressions.Expression.Lambda<TDelegate>(Expression.Body, Expression.Parameters);
        }
    }
}

namespace Serialize.Linq.Extensions
{
    public static class ExpressionExtensions
    {
        public static Nodes.ExpressionNode ToExpressionNode(this Expression expression)
        {
            return new Nodes.ExpressionNode { Expression = (LambdaExpression)expression };
        }
    }
}
