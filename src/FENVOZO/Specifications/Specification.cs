/*
 * Fluent builder for ISpecification. Each method changes this same instance and returns it, so
 * calls chain, as in Program. A spec changed after it was handed out changes for every holder.
 */
using System.Linq.Expressions;
using FENVOZO.Interfaces;

namespace FENVOZO.Specifications;

public class Specification<T> : ISpecification<T>
{
    public List<Expression<Func<T, bool>>> Criterias { get; } = [];
    public List<Expression<Func<T, object>>> Includes { get; } = [];
    public List<string> IncludeStrings { get; } = [];
    public List<KeyValuePair<Expression<Func<T, object>>, bool>> OrderBys { get; } = [];
    public string? OrderByString { get; set; }
    public int Skip { get; private set; }
    public int? Take { get; private set; }
    public object? Params { get; set; }

    public Specification<T> Where(Expression<Func<T, bool>> criteria)
    {
        // Each call adds one expression and never replaces an earlier one.
        Criterias.Add(criteria);
        return this;
    }

    public Specification<T> Include(Expression<Func<T, object>> include)
    {
        Includes.Add(include);
        return this;
    }

    public Specification<T> Include(string include)
    {
        IncludeStrings.Add(include);
        return this;
    }

    public Specification<T> OrderBy(Expression<Func<T, object>> order)
    {
        // true marks ascending. Entries keep the order of the calls.
        OrderBys.Add(new(order, true));
        return this;
    }

    public Specification<T> OrderByDescending(Expression<Func<T, object>> order)
    {
        OrderBys.Add(new(order, false));
        return this;
    }

    /// <summary>
    /// Only this method sets Skip and Take; until it is called, Skip is 0 and Take is null.
    /// Program's ApplyPaging(0, 3) gives Skip 0 and Take 3.
    /// </summary>
    public Specification<T> ApplyPaging(int skip, int take)
    {
        Skip = skip;
        Take = take;
        return this;
    }
}
