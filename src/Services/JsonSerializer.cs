/*
 * Serializes and deserializes with Newtonsoft.Json using one shared settings object, with
 * camelCase property names and no output for members that hold their default value. Empty input or
 * invalid JSON yields default or null instead of an exception, and parse errors are logged at
 * information level.
 */
using FENVOZO.Analyzers;
using FENVOZO.Interfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace FENVOZO.Infrastructure.Services;

[DiGenerate]
public class JsonSerializer : ISerializer
{
    /// <summary>
    /// Built once when the type loads and shared by every call; AddDefaultSettings is public so
    /// other code can apply the same conventions to its own settings.
    /// </summary>
    public static readonly JsonSerializerSettings SerializerSettings = AddDefaultSettings(new JsonSerializerSettings());

    private readonly ILogger<JsonSerializer> _logger;

    public static JsonSerializerSettings AddDefaultSettings(JsonSerializerSettings settings)
    {
        settings.ContractResolver = new DefaultContractResolver
        {
            NamingStrategy = new CamelCaseNamingStrategy()
        };

        // Members equal to their type default, such as 0, false or null, are left out of the
        // output.
        settings.DefaultValueHandling = DefaultValueHandling.Ignore;

        return settings;
    }

    public JsonSerializer(ILogger<JsonSerializer> logger)
    {
        _logger = logger;
    }

    public string ToString(object obj)
    {
        return JsonConvert.SerializeObject(obj, SerializerSettings);
    }

    /// <summary>
    /// An empty or null string gives default(T) without parsing, and malformed JSON is caught and
    /// also gives default, so the result alone does not tell the two cases apart.
    /// </summary>
    public T? FromString<T>(string data)
    {
        if (string.IsNullOrEmpty(data))
        {
            return default;
        }

        try
        {
            return JsonConvert.DeserializeObject<T>(data, SerializerSettings);
        }
        catch (Exception ex)
        {
            _logger.LogInformation(ex, "{service} exception", nameof(JsonSerializer));
            return default;
        }
    }

    public object? FromString(string data, Type type)
    {
        if (string.IsNullOrEmpty(data))
        {
            return null;
        }

        try
        {
            return JsonConvert.DeserializeObject(data, type, SerializerSettings);
        }
        catch (Exception ex)
        {
            _logger.LogInformation(ex, "{service} exception", nameof(JsonSerializer));
            return null;
        }
    }
}
