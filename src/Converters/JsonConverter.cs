/*
 * Thin wrappers over Newtonsoft.Json's JsonConvert. The generic Deserialize takes an optional
 * nesting limit, and input nested deeper than maxDepth makes deserialization throw.
 */
using Newtonsoft.Json;

namespace Core.Converters;

public static class JsonConverter
{
    public static T Deserialize<T>(string value, int? maxDepth = null)
    {
        var serializerSettings = new JsonSerializerSettings {MaxDepth = maxDepth};
        return JsonConvert.DeserializeObject<T>(value, serializerSettings);
    }

    public static object Deserialize(string value, System.Type type)
    {
        return JsonConvert.DeserializeObject(value, type);
    }

    public static string Serialize<T>(T value)
    {
        return JsonConvert.SerializeObject(value);
    }
}
