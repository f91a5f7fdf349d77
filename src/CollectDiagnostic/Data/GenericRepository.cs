/*
 * Wraps one entity set over a context that each repository makes for itself. Queries run only when
 * enumerated, so they need that context to still be alive. Each insert or delete saves at once.
 */
using CollectDiagnostic.Common;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace CollectDiagnostic.Data
{
    public class GenericRepository<T> where T : class
    {
        private readonly CollectDiagnosticContext _context = new CollectDiagnosticContext();

        public IQueryable<T> GetAll() => _context.Set<T>();

        public IQueryable<T> GetWithFilter(Expression<Func<T, bool>> predicate) => _context.Set<T>().Where(predicate);

        // One page (1-based) of the matching rows in the given order; count is the number of all matching rows.
        public IEnumerable<T> Get(SortExpression<T> sortEx, out int count, Expression<Func<T, bool>> predicate, int page, int pageSize)
        {
            IQueryable<T> query = GetWithFilter(predicate);
            // The count is taken before paging, so it covers all matches: with 12 rows, page 2 and
            // size 10 skips 10 and returns the last 2.
            count = query.Count();
            return sortEx.Apply(query).Skip((page - 1) * pageSize).Take(pageSize).ToList();
        }

        public void Insert(T entity)
        {
            _context.Set<T>().Add(entity);
            _context.SaveChanges();
        }

        public void InsertRange(IEnumerable<T> entities)
        {
            _context.Set<T>().AddRange(entities);
            _context.SaveChanges();
        }

        public void DeleteRange(IEnumerable<T> entities)
        {
            _context.Set<T>().RemoveRange(entities);
            _context.SaveChanges();
        }
    }
}
