/*
 * Returns the member name in a lambda such as () => model.UserName, giving "UserName"; bodies that
 * are not member accesses fail the cast.
 */
using System;
using System.Linq.Expressions;

namespace RogerClient.Agent.Mac.Helpers
{
    public static class ExpressionHelper
    {
        public static string Name<T>(Expression<Func<T>> expression)
        {
            var memberExpr = (MemberExpression) expression.Body;
            return memberExpr.Member.Name;
        }
    }
}
