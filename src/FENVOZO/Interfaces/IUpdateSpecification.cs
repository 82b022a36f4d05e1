/*
 * The setters that a batch update applies, exposed read-only.
 */
using FENVOZO.Specifications;

namespace FENVOZO.Interfaces;

public interface IUpdateSpecification<T>
{
    IReadOnlyList<PropertySetter<T>> Setters { get; }
}
