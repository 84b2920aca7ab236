using System.Collections;
using System.Text.Json;

namespace Talletix.RemoteOps;

/// <summary>
/// Turns values that come back from the browser into plain JSON values: strings, numbers, bools,
/// nested dictionaries and lists; anything else becomes its ToString() text.
/// </summary>
internal static class RemoteOpsResultValueSerializer
{
    public static object ToJsonSafeValue<T>(Dictionary<string, T> value) => ToJsonSafe(value)!;

    private static object? ToJsonSafe(object? value) => value switch
    {
        null => null,
        string or bool or char => value,
        JsonElement element => element.Clone(),
        _ when value.GetType().IsPrimitive || value is decimal => value,
        DateTime or DateTimeOffset or Guid => value.ToString(),
        IDictionary dictionary => dictionary.Keys.Cast<object>().ToDictionary(key => key.ToString() ?? string.Empty, key => ToJsonSafe(dictionary[key])),
        IEnumerable sequence => sequence.Cast<object?>().Select(ToJsonSafe).ToList(),
        _ => value.ToString()
    };
}
