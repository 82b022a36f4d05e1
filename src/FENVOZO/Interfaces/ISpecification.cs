/*
 * Describes a query for a repository: filters, eager loads by expression or by path string, sort
 * keys with directions, paging, and projection parameters.
 */
using System.Linq.Expressions;

namespace FENVOZO.Interfaces;

public interface ISpecification<T>
{
    List<Expression<Func<T, bool>>> Criterias { get; }
    List<Expression<Func<T, object>>> Includes { get; }
    List<string> IncludeStrings { get; }
    /// <summary>Order expressions, each with true for ascending.</summary>
    List<KeyValuePair<Expression<Func<T, object>>, bool>> OrderBys { get; }
    string? OrderByString { get; }
    int Skip { get; }
    int? Take { get; }
    /// <summary>Parameters for ProjectTo.</summary>
    object? Params { get; }
}
