// Stands in for the native core wrapper's JSON helpers (TypinatorWrapper.Core.Utils).
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TypinatorWrapper.Core.Utils;

public static class JsonUtils
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>Returns null for null, empty or malformed JSON.</summary>
    public static T? Deserialize<T>(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return default;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(json, Options);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    public static string SerializeIndented<T>(T obj) => JsonSerializer.Serialize(obj, Indented);
}
