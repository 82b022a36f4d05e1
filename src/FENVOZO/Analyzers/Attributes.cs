/*
 * Declares six internal marker attributes with no members, so their presence alone is the signal:
 * two apply to classes, one to fields, one to properties and two to methods.
 */
namespace FENVOZO.Analyzers;

[AttributeUsage(AttributeTargets.Class)]
internal sealed class DiGenerateAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Field)]
internal sealed class DiIgnoreAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Class)]
internal sealed class ListParamsGenerateAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Property)]
internal sealed class ListParamsIgnoreAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Method)]
internal sealed class ListParamsUpdateAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Method)]
internal sealed class ListParamsSpecAttribute : Attribute
{
}
