namespace Talletix.Scripting.Namespaces;

/// <summary>
/// Builds the plain .NET values (dictionaries, lists, strings, doubles, bools) that the script
/// engines hand to scripts as objects, such as the current worker item.
/// </summary>
public static class JsInterop
{
    public static Dictionary<string, object?> Obj(params (string Key, object? Value)[] fields)
    {
        var obj = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (key, value) in fields) obj[key] = value;
        return obj;
    }

    /// <summary>
    /// A queue item's JSON data as plain values; text that is not JSON is passed on as the string
    /// itself, and empty data as null.
    /// </summary>
    public static object? DeserializeJsonData(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return ScriptApi.FromJson(json);
        }
        catch (System.Text.Json.JsonException)
        {
            return json;
        }
    }
}
