/*
 * Stores a key selector and a direction and turns them into one ordering of a query: descending
 * only for Descending, ascending for any other value.
 */
using System.ComponentModel;
using System.Linq.Expressions;

namespace CollectDiagnostic.Common
{
    public class SortExpression<T>
    {
        private readonly Expression<Func<T, object>> _keySelector;
        private readonly ListSortDirection _direction;

        public SortExpression(Expression<Func<T, object>> keySelector, ListSortDirection direction)
        {
            _keySelector = keySelector;
            _direction = direction;
        }

        public IQueryable<T> Apply(IQueryable<T> query) =>
            _direction == ListSortDirection.Descending ? query.OrderByDescending(_keySelector) : query.OrderBy(_keySelector);
    }
}
