/*
 * Declares the data-access surface resolved from the service container. IBaseRepository works on
 * entities through specifications, IRepository<T, TId> adds lookups by id, and IRepository<T>
 * fixes the id to int. AddEfRepositories maps each to its EF implementation. Methods with a
 * TOutput type argument return another type, filtered either by a specification of that output
 * type or by one of the entity.
 */
using System.Linq.Expressions;
using FENVOZO.Entities;

namespace FENVOZO.Interfaces;

public interface IBaseRepository<T> where T : class
{
    /// <summary>
    /// The null! defaults let callers omit the specification; the value then passed is null.
    /// </summary>
    Task<T?> FirstOrDefault(ISpecification<T> spec = null!);
    Task<TOutput?> FirstOrDefault<TOutput>(ISpecification<TOutput> spec = null!) where TOutput : class;
    /// <summary>
    /// Differs from the overload above only in the specification's type. Here the filter is written
    /// against the entity T, while the overload above takes a filter on TOutput; the compiler picks
    /// by the argument's type, as in Program.
    /// </summary>
    Task<TOutput?> FirstOrDefault<TOutput>(ISpecification<T> spec) where TOutput : class;
    Task<List<T>> List(ISpecification<T> spec = null!);
    Task<List<TOutput>> List<TOutput>(ISpecification<TOutput> spec = null!) where TOutput : class;
    Task<List<TOutput>> List<TOutput>(ISpecification<T> spec) where TOutput : class;
    IAsyncEnumerable<TOutput> ListAsync<TOutput>(ISpecification<TOutput> spec = null!) where TOutput : class;
    IAsyncEnumerable<TOutput> ListAsync<TOutput>(ISpecification<T> spec) where TOutput : class;
    Task<int> Count(ISpecification<T> spec = null!);
    Task<int> Count<TOutput>(ISpecification<TOutput> spec = null!) where TOutput : class;
    /// <summary>
    /// Min and Max return a nullable TKey.
    /// </summary>
    Task<TKey?> Min<TKey>(ISpecification<T> spec, Expression<Func<T, TKey>> expression);
    Task<TKey?> Min<TOutput, TKey>(ISpecification<TOutput> spec, Expression<Func<TOutput, TKey>> expression) where TOutput : class;
    Task<TKey?> Max<TKey>(ISpecification<T> spec, Expression<Func<T, TKey>> expression);
    Task<TKey?> Max<TOutput, TKey>(ISpecification<TOutput> spec, Expression<Func<TOutput, TKey>> expression) where TOutput : class;
    /// <summary>
    /// Sum is limited to numeric key types through INumber.
    /// </summary>
    Task<TKey> Sum<TKey>(ISpecification<T> spec, Expression<Func<T, TKey>> expression) where TKey : System.Numerics.INumber<TKey>;
    Task<bool> Any(ISpecification<T> spec = null!);
    Task<bool> Any<TOutput>(ISpecification<TOutput> spec = null!) where TOutput : class;
    Task Add(params T[] entities);
    Task Update(params T[] entities);
    Task UpdateFixed(params T[] entities);
    Task BulkUpdate(List<T> entities, List<string> updateByProperties = null!, List<string> propertiesToExclude = null!, List<string> propertiesToInclude = null!);
    /// <summary>
    /// Takes a filter for the rows plus an IUpdateSpecification that lists the properties to set on
    /// them.
    /// </summary>
    Task BatchUpdate(ISpecification<T> spec, IUpdateSpecification<T> updateSpec);
    Task Delete(params T[] entities);
    Task BatchDelete(ISpecification<T> spec);
    Task<bool> MoveOrder(ISpecification<T> idSpec, int offset, ISpecification<T> spec = null!);
    Task<int> NextOrder(ISpecification<T> spec = null!);
}

public interface IRepository<T, TId> : IBaseRepository<T> where T : class
{
    Task<T> FirstOrDefault(TId id, ISpecification<T>? spec = null);
    Task<TOutput> FirstOrDefault<TOutput>(TId id, ISpecification<TOutput>? spec = null) where TOutput : class;
    Task<TOutput> FirstOrDefault<TOutput>(TId id, ISpecification<T> spec) where TOutput : class;
    Task<bool> Any(TId id, ISpecification<T>? spec = null);
    Task<bool> Any<TOutput>(TId id, ISpecification<TOutput>? spec = null) where TOutput : class;
    Task<bool> Any<TOutput>(TId id, ISpecification<T> spec) where TOutput : class;
    Task<bool> MoveOrder(TId id, int offset, ISpecification<T>? spec = null);
}

/// <summary>
/// Registered only for entity types whose id is int.
/// </summary>
public interface IRepository<T> : IRepository<T, int> where T : class;

/// <summary>
/// AddExample maps this interface to TokenRepository&lt;ExampleDbContext&gt;. UpdateTokens and
/// DeleteTokens return void, unlike the Task-returning members it inherits.
/// </summary>
public interface ITokenRepository : IRepository<Token>
{
    void UpdateTokens(params Token[] tokens);
    void DeleteTokens(params Token[] tokens);
}

/// <summary>
/// Stands alone rather than deriving from IBaseRepository, so it offers only listing and updating
/// logs.
/// </summary>
public interface IApiLogRepository
{
    Task<List<ApiLog>> List(ISpecification<ApiLog>? spec = null);
    Task Update(params ApiLog[] entities);
}
