/*
 * Builds an EF Core query from a specification by stacking filters, eager loads, ordering and
 * optional paging onto the incoming IQueryable, in that order. The query is only composed here and
 * runs when the caller enumerates it.
 */
using FENVOZO.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Linq.Dynamic.Core;

namespace FENVOZO.Infrastructure.Data;

public static partial class EfExtensions
{
    public static IQueryable<T> ApplySpec<T>(this IQueryable<T> query, ISpecification<T> spec, bool withPaging = true)
        where T : class
    {
        // A null spec leaves the query untouched.
        if (spec is null) return query;

        query = spec.Criterias.Aggregate(query, (current, criteria) => current.Where(criteria));

        query = spec.Includes.Aggregate(query, (current, include) => current.Include(include));

        query = spec.IncludeStrings.Aggregate(query, (current, include) => current.Include(include));

        var orderBys = spec.OrderBys;
        // Each entry pairs a key selector with a flag where true means ascending. The first entry
        // starts the ordering and the rest become ThenBy tie-breakers, so the order of the list is
        // the sort priority.
        if (orderBys.Any())
        {
            var orderedQuery = orderBys[0].Value ? query.OrderBy(orderBys[0].Key) : query.OrderByDescending(orderBys[0].Key);
            for (var i = 1; i < orderBys.Count; i++)
            {
                orderedQuery = orderBys[i].Value ? orderedQuery.ThenBy(orderBys[i].Key) : orderedQuery.ThenByDescending(orderBys[i].Key);
            }
            query = orderedQuery;
        }
        else if (!string.IsNullOrEmpty(spec.OrderByString))
        {
            try
            {
                query = query.OrderBy(spec.OrderByString);
            }
            catch
            {
                query = query.OrderBy("Id desc");
            }
        }

        if (withPaging)
        {
            // The offset is applied before Take, so Skip 20 with Take 10 yields the third page of
            // ten.
            if (spec.Skip > 0)
            {
                query = query.Skip(spec.Skip);
            }

            // A null Take leaves the result unbounded, while Take 0 is applied and returns no
            // rows.
            if (spec.Take is >= 0)
            {
                query = query.Take(spec.Take.Value);
            }
        }

        return query;
    }
}
