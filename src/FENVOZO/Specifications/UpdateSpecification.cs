/*
 * Builds a batch update as a list of typed setters and replays them through a builder. Each Set
 * call records a PropertySetter<T, TProp> that holds the property expression and either a constant
 * or an expression over the row. PropertySetterBuilder.Apply walks the list. Each setter then
 * calls builder.Set with its own TProp, so a subclass sees the property type without reflection.
 */
using System.Linq.Expressions;
using FENVOZO.Interfaces;

namespace FENVOZO.Specifications;

/// <summary>
/// The properties to set on every row that a batch update reaches.
/// </summary>
public class UpdateSpecification<T> : IUpdateSpecification<T>
{
    private readonly List<PropertySetter<T>> _setters = [];

    public IReadOnlyList<PropertySetter<T>> Setters => _setters;

    public UpdateSpecification<T> Set<TProp>(Expression<Func<T, TProp>> prop, TProp value)
    {
        // A constant setter, such as Set(x => x.Price, 2m). ValueExpr stays null, which is what
        // tells the two kinds apart.
        _setters.Add(new PropertySetter<T, TProp>(prop) { Value = value });
        return this;
    }

    public UpdateSpecification<T> Set<TProp>(Expression<Func<T, TProp>> prop, Expression<Func<T, TProp>> valueExpr)
    {
        // A computed setter, such as Set(x => x.Order, x => x.Order + 1). Value stays at its
        // default.
        _setters.Add(new PropertySetter<T, TProp>(prop) { ValueExpr = valueExpr });
        return this;
    }
}

public abstract class PropertySetter<T>
{
    /// <summary>
    /// The base type lets setters of different TProp share one list.
    /// </summary>
    public abstract void Apply(PropertySetterBuilder<T> builder);
}

public class PropertySetter<T, TProp>(Expression<Func<T, TProp>> prop) : PropertySetter<T>
{
    public Expression<Func<T, TProp>> Prop { get; } = prop;

    public TProp Value { get; init; } = default!;

    public Expression<Func<T, TProp>>? ValueExpr { get; init; }

    /// <summary>
    /// Passes itself back with its concrete TProp, so the builder's generic Set is bound to the
    /// right property type.
    /// </summary>
    public override void Apply(PropertySetterBuilder<T> builder) => builder.Set(this);
}

public abstract class PropertySetterBuilder<T>
{
    public abstract void Set<TProp>(PropertySetter<T, TProp> setter);

    /// <summary>
    /// Replays the setters in the order the Set calls were made.
    /// </summary>
    public void Apply(IUpdateSpecification<T> updateSpec)
    {
        foreach (var setter in updateSpec.Setters)
            setter.Apply(this);
    }
}
