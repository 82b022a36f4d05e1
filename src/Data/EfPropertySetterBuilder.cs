/*
 * Adapts the shared property-setter logic to EF Core's UpdateSettersBuilder. Build wraps the EF
 * builder and hands the update specification to the inherited Apply.
 */
using FENVOZO.Interfaces;
using FENVOZO.Specifications;
using Microsoft.EntityFrameworkCore.Query;

namespace FENVOZO.Infrastructure.Data;

internal class EfPropertySetterBuilder<T> : PropertySetterBuilder<T>
{
    public static void Build(UpdateSettersBuilder<T> builder, IUpdateSpecification<T> updateSpec)
    {
        new EfPropertySetterBuilder<T>(builder).Apply(updateSpec);
    }
    private readonly UpdateSettersBuilder<T> _builder;

    public EfPropertySetterBuilder(UpdateSettersBuilder<T> builder)
    {
        _builder = builder;
    }

    /// <summary>
    /// A non-null ValueExpr takes precedence, so a setter carrying both an expression and a
    /// constant Value writes the expression.
    /// </summary>
    public override void Set<TProp>(PropertySetter<T, TProp> setter)
    {
        if (setter.ValueExpr is not null)
        {
            _builder.SetProperty(setter.Prop, setter.ValueExpr);
        }
        else
        {
            _builder.SetProperty(setter.Prop, setter.Value);
        }
    }
}
