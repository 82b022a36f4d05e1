/*
 * Entity Framework repository for entities keyed by an id, built on a base repository that
 * supplies `_db`, `_services` and the `Query` helpers. Lookups by id filter the base query, and
 * the projection overloads pass the id predicate into `Query<TOutput>` instead. Each write saves
 * through the shared context and then detaches every tracked entry in a finally block, so the next
 * call starts with an empty change tracker even when saving throws. `MoveOrder` reorders
 * `IOrderedEntity` items by swapping `Order` values with neighbours and saves them through
 * `UpdateFixed`.
 */
#region

using System.Linq.Dynamic.Core;
using FENVOZO.Entities;
using FENVOZO.Interfaces;
using FENVOZO.Specifications;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

#endregion

namespace FENVOZO.Infrastructure.Data;

public class EfRepository<T, TId, TContext>(IServiceProvider services)
    : EfBaseRepository<T, TContext>(services), IRepository<T, TId>
    where T : class, IEntity<TId>
    where TContext : DbContext
{
    #region Actions

    public virtual async Task<T> FirstOrDefault(TId id, ISpecification<T>? spec = null)
    {
        return await Query(spec).FirstOrDefaultAsync(x => x.Id.Equals(id));
    }

    public virtual async Task<TOutput> FirstOrDefault<TOutput>(TId id, ISpecification<TOutput>? spec = null)
        where TOutput : class
    {
        return await Query<TOutput>(spec, x => x.Id.Equals(id), true).FirstOrDefaultAsync();
    }

    public virtual async Task<TOutput> FirstOrDefault<TOutput>(TId id, ISpecification<T> spec)
        where TOutput : class
    {
        return await Query<TOutput>(spec, x => x.Id.Equals(id), true).FirstOrDefaultAsync();
    }

    public virtual async Task<bool> Any(TId id, ISpecification<T>? spec = null)
    {
        return await Query(spec).AnyAsync(x => x.Id.Equals(id));
    }

    public virtual async Task<bool> Any<TOutput>(TId id, ISpecification<TOutput>? spec = null)
        where TOutput : class
    {
        return await Query<TOutput>(spec, x => x.Id.Equals(id), true).AnyAsync();
    }

    public virtual async Task<bool> Any<TOutput>(TId id, ISpecification<T> spec)
        where TOutput : class
    {
        return await Query(spec).AnyAsync(x => x.Id.Equals(id));
    }

    public override async Task Add(params T[] entities)
    {
        try
        {
            _db.AddRange(entities);
            await _db.SaveChangesAsync();
        }
        finally
        {
            // The entries are copied to a list first, so detaching them does not change the
            // sequence being iterated.
            foreach (var x in _db.ChangeTracker.Entries().ToList())
            {
                x.State = EntityState.Detached;
            }
        }
    }

    public override async Task Update(params T[] entities)
    {
        try
        {
            // Tokens of localized entities are handed to the token repository before the entities
            // themselves are saved.
            var tokens = entities
                .OfType<ILocalizedEntity>()
                .SelectMany(x => x.Tokens.OfType<Token>())
                .ToArray();

            if (tokens.Any())
            {
                _services.GetRequiredService<ITokenRepository>().UpdateTokens(tokens);
            }

            foreach (var entity in entities)
            {
                // An id equal to the type's default marks a new entity to insert; any other id is
                // attached as Modified, so all its columns are written.
                if (entity.Id.Equals(default(TId)))
                    _db.Set<T>().Add(entity);
                else
                    _db.Entry(entity).State = EntityState.Modified;
            }

            await _db.SaveChangesAsync();
        }
        finally
        {
            foreach (var x in _db.ChangeTracker.Entries().ToList())
            {
                x.State = EntityState.Detached;
            }
        }
    }

    public override async Task UpdateFixed(params T[] entities)
    {
        try
        {
            var tokens = entities
                .OfType<ILocalizedEntity>()
                .SelectMany(x => x.Tokens.OfType<Token>())
                .ToArray();

            if (tokens.Any())
            {
                _services.GetRequiredService<ITokenRepository>().UpdateTokens(tokens);
            }

            foreach (var entity in entities)
            {
                // Setting the state on each entity's own entry affects only that entity, unlike
                // `Add`, which also walks reachable related entities.
                _db.Entry(entity).State = entity.Id.Equals(default(TId)) ? EntityState.Added : EntityState.Modified;
            }

            await _db.SaveChangesAsync();
        }
        finally
        {
            foreach (var x in _db.ChangeTracker.Entries().ToList())
            {
                x.State = EntityState.Detached;
            }
        }
    }

    public virtual async Task<bool> MoveOrder(TId id, int offset, ISpecification<T>? spec = null)
    {
        // A zero offset moves nothing and counts as success.
        if (offset == 0)
            return true;

        var curr = await FirstOrDefault(id);

        // Returns false when no entity has the id or it has no `Order`.
        if (curr is not IOrderedEntity currItem)
            return false;

        var fetchSpec = new Specification<IOrderedEntity>();

        // With `Order` 5 and offset 2, the next two items by `Order`, say 6 and 7, are fetched in
        // ascending order; a negative offset fetches the lower neighbours in descending order
        // instead.
        if (offset > 0)
        {
            fetchSpec
                .Where(x => x.Order > currItem.Order)
                .OrderBy(x => x.Order)
                .ApplyPaging(0, offset);
        }
        else
        {
            fetchSpec
                .Where(x => x.Order < currItem.Order)
                .OrderByDescending(x => x.Order)
                .ApplyPaging(0, -offset);
        }

        // Only the specification's criteria are applied, limiting which items count as neighbours.
        var db = spec != null
            ? spec.Criterias.Aggregate(Query(), (current, criteria) => current.Where(criteria))
            : Query();

        var items = await db.OfType<IOrderedEntity>().ApplySpec(fetchSpec, true).ToListAsync();
        var keep = currItem.Order;

        // Each neighbour takes the previous value: 6 gets 5 and 7 gets 6, leaving 7 in `keep`.
        // With fewer neighbours than the offset, the item moves only as far as they reach.
        foreach (var item in items)
            (item.Order, keep) = (keep, item.Order);

        // The moved item takes the last neighbour's value, 7 in the example, and is saved together
        // with the neighbours.
        currItem.Order = keep;
        items.Add(currItem);

        await UpdateFixed(items.OfType<T>().ToArray());
        return true;
    }

    #endregion
}
