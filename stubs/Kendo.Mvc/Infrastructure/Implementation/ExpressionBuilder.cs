// A stand-in for Telerik's Kendo.Mvc (UI for ASP.NET Core), which no registry here serves: the
// expression parts that the query extensions build on.
using System.Linq.Expressions;

namespace Kendo.Mvc.Infrastructure.Implementation
{
    public static class ExpressionBuilder
    {
        /// <summary>
        /// The member of the instance named by a path such as "Customer.Name".
        /// </summary>
        public static Expression MemberAccess(Expression instance, string member)
        {
            return member.Split('.').Aggregate(instance, Expression.PropertyOrField);
        }

        /// <summary>
        /// x => x.Member, over the given element type.
        /// </summary>
        public static LambdaExpression MemberLambda(Type elementType, string member)
        {
            var parameter = Expression.Parameter(elementType, "x");
            return Expression.Lambda(MemberAccess(parameter, member), parameter);
        }
    }
}
