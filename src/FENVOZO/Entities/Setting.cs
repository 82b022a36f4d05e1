/*
 * Stores a named setting as a JSON string. FromString and ToString both use the shared
 * JsonSerializer settings, so a value written by one reads back through the other.
 */
using FENVOZO.Interfaces;
using Newtonsoft.Json;
using JsonSerializer = FENVOZO.Infrastructure.Services.JsonSerializer;

namespace FENVOZO.Entities;

public class Setting : IEntity
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>The value as JSON.</summary>
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// The "!" only silences the nullable warning. The JSON text "null" still yields null, whatever
    /// T is.
    /// </summary>
    public static T FromString<T>(string value) => JsonConvert.DeserializeObject<T>(value, JsonSerializer.SerializerSettings)!;

    public static string ToString(object? value) => JsonConvert.SerializeObject(value, JsonSerializer.SerializerSettings);
}
