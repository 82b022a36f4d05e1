/*
 * Entity contracts. AddEfRepositories chooses repositories by whether a type has IEntity<TId>,
 * with int ids getting the most, or only IBaseEntity.
 */
using FENVOZO.Entities;

namespace FENVOZO.Interfaces;

public interface IBaseEntity;

public interface IEntity<TId> : IBaseEntity
{
    TId Id { get; set; }
}

public interface IEntity : IEntity<int>;

public interface IOrderedEntity
{
    int Order { get; set; }
}

public interface ILocalizedEntity
{
    IEnumerable<Token?> Tokens { get; }
}
