/*
 * Builds filters for EF Core by starting from True and joining conditions with And, all as
 * expression trees.
 */
using System.Linq.Expressions;

namespace CollectDiagnostic.Common
{
    public static class PredicateBuilder
    {
        public static Expression<Func<T, bool>> True<T>() => item => true;

        // Joins two predicates over one parameter, so that EF Core translates both to SQL.
        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            // Rewrites the right body to use the left lambda's parameter, since the result
            // declares only that one and a parameter it does not declare could not be translated.
            var body = new ParameterReplacer(right.Parameters[0], left.Parameters[0]).Visit(right.Body);
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(left.Body, body), left.Parameters);
        }

        private class ParameterReplacer(ParameterExpression from, ParameterExpression to) : ExpressionVisitor
        {
            protected override Expression VisitParameter(ParameterExpression node) => node == from ? to : node;
        }
    }
}
