using System.Linq.Expressions;

namespace ixvoTra.Sync.EfCore;

public static class QueryableExtensions
{
    /// <summary>
    /// Applies the predicate only when the condition is true.
    /// </summary>
    public static IQueryable<T> WhereIf<T>(this IQueryable<T> query, bool condition,
        Expression<Func<T, bool>> predicate)
    {
        return condition ? query.Where(predicate) : query;
    }

    /// <summary>
    /// Keeps rows whose selected date lies in the range: range[0] is the inclusive lower bound and
    /// range[1], when given, the inclusive upper bound. A null or empty range filters nothing.
    /// </summary>
    public static IQueryable<T> WhereDateBetween<T>(this IQueryable<T> query, DateTime[]? range,
        Expression<Func<T, DateTime>> selector)
    {
        if (range == null || range.Length == 0)
        {
            return query;
        }

        // The bounds are read through closures so EF sends them as parameters.
        DateTime from = range[0];
        Expression<Func<DateTime>> fromValue = () => from;
        Expression body = Expression.GreaterThanOrEqual(selector.Body, fromValue.Body);

        if (range.Length > 1)
        {
            DateTime to = range[1];
            Expression<Func<DateTime>> toValue = () => to;
            body = Expression.AndAlso(body, Expression.LessThanOrEqual(selector.Body, toValue.Body));
        }

        return query.Where(Expression.Lambda<Func<T, bool>>(body, selector.Parameters));
    }
}
