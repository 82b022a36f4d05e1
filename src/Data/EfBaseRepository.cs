/*
 * Generic Entity Framework Core repository that reads and writes entities of type T through a
 * DbContext taken from the service provider. Every read starts from the protected Query overloads:
 * a no-tracking set, an optional filter, then the specification through ApplySpec and, for other
 * output types, an AutoMapper ProjectTo. Because reads are untracked, Add, Update and Delete
 * attach entities with an explicit state and save. Add and Update then detach everything the
 * context tracks. Tokens of localized entities go to ITokenRepository before the save. MoveOrder
 * and NextOrder keep the Order values of IOrderedEntity rows.
 */
using System.Linq.Expressions;
using System.Linq.Dynamic.Core;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using EFCore.BulkExtensions;
using FENVOZO.Entities;
using FENVOZO.Interfaces;
using FENVOZO.Specifications;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FENVOZO.Infrastructure.Data;

public class EfBaseRepository<T, TContext> : IBaseRepository<T> where T : class, IBaseEntity where TContext : DbContext
{
    #region DI

    /// <summary>
    /// Kept so ITokenRepository is resolved only when a write actually touches tokens.
    /// </summary>
    protected readonly IServiceProvider _services;
    protected readonly IMapper _mapper;
    protected readonly TContext _db;

    public EfBaseRepository(IServiceProvider services)
    {
        _services = services;
        _mapper = services.GetRequiredService<IMapper>();
        _db = services.GetRequiredService<TContext>();
    }

    #endregion

    #region Queries

    public virtual async Task<T?> FirstOrDefault(ISpecification<T> spec = null)
    {
        // Paging is turned off, so a page set on the spec cannot skip the first match.
        return await Query(spec, withPaging: false).FirstOrDefaultAsync();
    }

    public virtual async Task<TOutput?> FirstOrDefault<TOutput>(ISpecification<TOutput> spec = null) where TOutput : class
    {
        return await Query(spec).FirstOrDefaultAsync();
    }

    /// <summary>
    /// The spec is written against the entity, so filtering, ordering and paging run before
    /// AutoMapper maps rows to TOutput.
    /// </summary>
    public virtual async Task<TOutput?> FirstOrDefault<TOutput>(ISpecification<T> spec) where TOutput : class
    {
        return await Query<TOutput>(spec).FirstOrDefaultAsync();
    }

    public virtual async Task<List<T>> List(ISpecification<T> spec = null)
    {
        return await Query(spec).ToListAsync();
    }

    public virtual async Task<List<TOutput>> List<TOutput>(ISpecification<TOutput> spec = null) where TOutput : class
    {
        return await Query(spec).ToListAsync();
    }

    public virtual async Task<List<TOutput>> List<TOutput>(ISpecification<T> spec) where TOutput : class
    {
        return await Query<TOutput>(spec).ToListAsync();
    }

    public virtual IAsyncEnumerable<TOutput> ListAsync<TOutput>(ISpecification<TOutput> spec = null) where TOutput : class
    {
        return Query(spec).AsAsyncEnumerable();
    }

    public virtual IAsyncEnumerable<TOutput> ListAsync<TOutput>(ISpecification<T> spec) where TOutput : class
    {
        return Query<TOutput>(spec).AsAsyncEnumerable();
    }

    /// <summary>
    /// Paging is ignored, so this is the total match count: a spec asking for 10 rows per page over
    /// 35 matching rows still returns 35.
    /// </summary>
    public virtual async Task<int> Count(ISpecification<T> spec = null)
    {
        return await Query(spec, withPaging: false).CountAsync();
    }

    public virtual async Task<int> Count<TOutput>(ISpecification<TOutput> spec = null) where TOutput : class
    {
        return await Query(spec, withPaging: false).CountAsync();
    }

    /// <summary>
    /// The aggregate runs over Query(spec) with its default paging, so it covers only the rows the
    /// spec's paging keeps.
    /// </summary>
    public async Task<TKey?> Min<TKey>(ISpecification<T> spec, Expression<Func<T, TKey>> expression)
    {
        return await Query(spec).MinAsync(expression);
    }

    public async Task<TKey?> Min<TOutput, TKey>(ISpecification<TOutput> spec, Expression<Func<TOutput, TKey>> expression)
        where TOutput : class
    {
        return await Query(spec).MinAsync(expression);
    }

    public async Task<TKey?> Max<TKey>(ISpecification<T> spec, Expression<Func<T, TKey>> expression)
    {
        return await Query(spec).MaxAsync(expression);
    }

    public async Task<TKey?> Max<TOutput, TKey>(ISpecification<TOutput> spec, Expression<Func<TOutput, TKey>> expression)
        where TOutput : class
    {
        return await Query(spec).MaxAsync(expression);
    }

    public async Task<TKey> Sum<TKey>(ISpecification<T> spec, Expression<Func<T, TKey>> expression)
        where TKey : System.Numerics.INumber<TKey>
    {
        // SumAsync has a separate overload for each numeric type, so the generic TKey is matched
        // at run time and the expression is recast through object. For TKey long, the long
        // overload runs and its result is cast back. Other types, such as float, throw
        // NotSupportedException.
        var query = Query(spec);
        if (typeof(TKey) == typeof(int))
            return (TKey)(object)await query.SumAsync((Expression<Func<T, int>>)(object)expression);
        if (typeof(TKey) == typeof(long))
            return (TKey)(object)await query.SumAsync((Expression<Func<T, long>>)(object)expression);
        if (typeof(TKey) == typeof(double))
            return (TKey)(object)await query.SumAsync((Expression<Func<T, double>>)(object)expression);
        if (typeof(TKey) == typeof(decimal))
            return (TKey)(object)await query.SumAsync((Expression<Func<T, decimal>>)(object)expression);
        throw new NotSupportedException($"Sum is not supported for type {typeof(TKey).Name}.");
    }

    public virtual async Task<bool> Any(ISpecification<T> spec = null)
    {
        return await Query(spec, withPaging: false).AnyAsync();
    }

    public virtual async Task<bool> Any<TOutput>(ISpecification<TOutput> spec = null) where TOutput: class
    {
        return await Query(spec, withPaging: false).AnyAsync();
    }

    #endregion

    #region CUD

    public virtual async Task Add(params T[] entities)
    {
        try
        {
            // Only entities implementing ILocalizedEntity give tokens, and only Token instances
            // among their Tokens are passed on.
            var tokens = entities.OfType<ILocalizedEntity>().SelectMany(x => x.Tokens.OfType<Token>()).ToArray();
            if (tokens.Any())
                _services.GetRequiredService<ITokenRepository>().UpdateTokens(tokens);
            foreach (var entity in entities)
            {
                _db.Entry(entity).State = EntityState.Added;
            }

            await _db.SaveChangesAsync();
        }
        finally
        {
            // Runs even when the save throws and clears every tracked entry, not only these
            // entities. A later call can then attach another instance with the same key without EF
            // reporting a tracking conflict.
            foreach (var entry in _db.ChangeTracker.Entries().ToList())
            {
                entry.State = EntityState.Detached;
            }
        }
    }
    
    public virtual async Task Update(params T[] entities)
    {
        try
        {
            var tokens = entities.OfType<ILocalizedEntity>().SelectMany(x => x.Tokens.OfType<Token>()).ToArray();
            if (tokens.Any())
                _services.GetRequiredService<ITokenRepository>().UpdateTokens(tokens);

            foreach (var entity in entities)
            {
                // Modified marks every property as changed, so the save writes all columns of each
                // entity.
                _db.Entry(entity).State = EntityState.Modified;
            }

            await _db.SaveChangesAsync();
        }
        finally
        {
            foreach (var entry in _db.ChangeTracker.Entries().ToList())
            {
                entry.State = EntityState.Detached;
            }
        }
    }

    /// <summary>
    /// MoveOrder saves through this method, so an override here changes how reordered rows are
    /// stored.
    /// </summary>
    public virtual Task UpdateFixed(params T[] entities)
    {
        return Update(entities);
    }

    public virtual async Task BulkUpdate(List<T> entities,
        List<string> updateByProperties = null,
        List<string> propertiesToExclude = null,
        List<string> propertiesToInclude = null)
    {
        // EFCore.BulkExtensions inserts rows it cannot match and updates the rest. The null lists
        // leave the library's default matching and column choice.
        await _db.BulkInsertOrUpdateAsync(entities, new BulkConfig
        {
            UpdateByProperties = updateByProperties,
            PropertiesToExclude = propertiesToExclude,
            PropertiesToInclude = propertiesToInclude
        });
    }

    public virtual async Task BatchUpdate(ISpecification<T> spec, IUpdateSpecification<T> updateSpec)
    {
        // Becomes one SQL UPDATE over every matching row, with paging off, and the setters are
        // built from updateSpec. No entity is loaded or tracked, so the token handling in Update
        // does not run.
        await Query(spec: spec, withPaging: false)
            .ExecuteUpdateAsync(x => EfPropertySetterBuilder<T>.Build(x, updateSpec));
    }
    
    public virtual async Task Delete(params T[] entities)
    {
        // Tokens are removed before the entities are marked Deleted and saved.
        var tokens = entities.OfType<ILocalizedEntity>().SelectMany(x => x.Tokens.OfType<Token>()).ToArray();
        if (tokens.Any())
            _services.GetRequiredService<ITokenRepository>().DeleteTokens(tokens);

        foreach (var entity in entities)
        {
            _db.Entry(entity).State = EntityState.Deleted;
        }

        await _db.SaveChangesAsync();
    }
    
    public virtual async Task BatchDelete(ISpecification<T> spec)
    {
        // One SQL DELETE over all matches; nothing is loaded and tokens are not touched.
        await Query(spec: spec, withPaging: false).ExecuteDeleteAsync();
    }
    
    /// <summary>
    /// Moves one item by offset places by swapping Order values with its neighbours. With orders
    /// 1–5, the item at 2 and offset 2 takes items 3 and 4. They get 2 and 3, and the item gets 4.
    /// If fewer than offset neighbours exist, it moves only as far as they reach. Returns true for
    /// offset 0 without querying, and false when idSpec finds nothing.
    /// </summary>
    public async Task<bool> MoveOrder(ISpecification<T> idSpec, int offset, ISpecification<T> spec = null)
    {
        if (offset == 0)
            return true;

        // If T does not implement IOrderedEntity the cast gives null and the method returns false.
        var currItem = await FirstOrDefault(idSpec) as IOrderedEntity;

        if (currItem is null)
            return false;

        var shiftSpec = new Specification<IOrderedEntity>();

        if (offset > 0)
        {
            shiftSpec
                .Where(x => x.Order > currItem.Order)
                .OrderBy(x => x.Order)
                .ApplyPaging(0, offset);
        }
        else
        {
            shiftSpec
                .Where(x => x.Order < currItem.Order)
                .OrderByDescending(x => x.Order)
                .ApplyPaging(0, -offset);
        }

        // Only the criteria of spec are used, not its ordering or paging, to limit which rows
        // count as neighbours.
        var db = spec != null
            ? spec.Criterias.Aggregate(Query(), (current, criteria) => current.Where(criteria))
            : Query();

        // OfType lets the interface-typed shiftSpec apply to the entity query.
        var itemsToShift = await db
            .OfType<IOrderedEntity>()
            .ApplySpec(shiftSpec)
            .ToListAsync();

        var order = currItem.Order;
        foreach (var item in itemsToShift)
            (item.Order, order) = (order, item.Order); // swap

        currItem.Order = order;
        // The moved item joins the list so one Update saves all changed orders together; the rows
        // came from untracked queries, so Update attaches them as Modified.
        itemsToShift.Add(currItem);

        await UpdateFixed(itemsToShift.OfType<T>().ToArray());
        return true;
    }

    public virtual async Task<int> NextOrder(ISpecification<T> spec = null)
    {
        if (!typeof(IOrderedEntity).IsAssignableFrom(typeof(T)))
            return 0;
        
        var db = spec != null 
            ? spec.Criterias.Aggregate(Query(), (current, criteria) => current.Where(criteria)) 
            : Query();
        // The nullable cast makes MaxAsync return null on an empty set instead of throwing, so the
        // first item gets 1. Types without IOrderedEntity got 0 above.
        return (await db.OfType<IOrderedEntity>().MaxAsync(x => (int?) x.Order) ?? 0) + 1;
    }

    #endregion

    #region Protected Methods

    protected IQueryable<T> Query(Expression<Func<T, bool>> criteria = null)
    {
        // AsNoTracking keeps read results out of the change tracker, which is why writes set
        // entity states themselves.
        var query = _db.Set<T>().AsNoTracking();
        if (criteria != null)
            query = query.Where(criteria);
        return query;
    }

    protected IQueryable<TOutput> Query<TOutput>(ISpecification<TOutput> spec, Expression<Func<T, bool>> criteria = null, bool withPaging = true)
        where TOutput: class
    {
        // When no mapping is needed the spec is applied to the entity directly. Otherwise rows are
        // projected first, the spec runs on the projected type, and spec.Params go to AutoMapper
        // as projection parameters.
        if (typeof(T) == typeof(TOutput))
            return (IQueryable<TOutput>)Query(criteria).ApplySpec(spec as ISpecification<T>, withPaging);
        return Query(criteria).ProjectTo<TOutput>(_mapper.ConfigurationProvider, spec?.Params)
            .ApplySpec(spec, withPaging);
    }
    
    protected IQueryable<TOutput> Query<TOutput>(ISpecification<T> spec, Expression<Func<T, bool>> criteria = null, bool withPaging = true) where TOutput: class
    {
        // Unlike the overload above, the spec is applied before projection.
        return Query(criteria).ApplySpec(spec, withPaging).ProjectTo<TOutput>(_mapper.ConfigurationProvider, spec?.Params);
    }

    #endregion
}
