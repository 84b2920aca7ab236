/*
 * Produces shortened, masked copies of JSON payloads. RedactJson parses the text, rebuilds it
 * through RedactValue as plain dictionaries, arrays and primitives with values under sensitive
 * property names replaced, then serializes it back with web defaults and cuts it to maxChars with
 * Truncate. IsSensitiveProperty decides which names are masked by comparing a normalized form of
 * each name.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace Talletix.RemoteOps;

public static class RemoteOpsAuditRedactor
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static string RedactJson(string? json, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return string.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var redacted = RedactValue(document.RootElement);
            return Truncate(JsonSerializer.Serialize(redacted, JsonOptions), maxChars);
        }
        catch
        {
            return Truncate(json, maxChars);
        }
    }

    /// <summary>
    /// Duplicate property names are grouped and the last value wins; a sensitive name hides its
    /// whole value, objects and arrays included. Numbers become long when they fit, else double,
    /// else raw text, so 3 stays integral and 2.5 becomes a double.
    /// </summary>
    public static object? RedactValue(JsonElement value) =>
        value.ValueKind switch
        {
            JsonValueKind.Object => value.EnumerateObject().GroupBy(property => property.Name, StringComparer.Ordinal).ToDictionary(
                group => group.Key,
                group => IsSensitiveProperty(group.Key) ? (object?)"[redacted]" : RedactValue(group.Last().Value),
                StringComparer.Ordinal),
            JsonValueKind.Array => value.EnumerateArray().Select(RedactValue).ToArray(),
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.TryGetInt64(out var longValue) ? (object)longValue : value.TryGetDouble(out var doubleValue) ? (object)doubleValue : value.GetRawText(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            _ => value.GetRawText(),
        };

    public static bool IsSensitiveProperty(string name)
    {
        // Keeping only letters and digits in lower case makes API_Key, api-key and ApiKey all
        // normalize to apikey. The first five terms match anywhere in the name, so accessToken is
        // masked, while the content and cookie terms must match whole, so contentType stays
        // visible.
        var normalized = new string(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return normalized.Contains("secret", StringComparison.Ordinal)
            || normalized.Contains("password", StringComparison.Ordinal)
            || normalized.Contains("token", StringComparison.Ordinal)
            || normalized.Contains("apikey", StringComparison.Ordinal)
            || normalized.Contains("authorization", StringComparison.Ordinal)
            || normalized == "content"
            || normalized == "filecontent"
            || normalized == "newcontent"
            || normalized == "replacementcontent"
            || normalized == "cookie"
            || normalized == "setcookie";
    }

    /// <summary>
    /// The marker is appended after the cut, so the result can exceed maxChars: ten characters with
    /// maxChars 4 give the first four plus ...[truncated 6 chars].
    /// </summary>
    public static string Truncate(string value, int maxChars)
    {
        if (maxChars <= 0)
        {
            return string.Empty;
        }

        return value.Length <= maxChars
            ? value
            : value[..maxChars] + $"...[truncated {value.Length - maxChars} chars]";
    }
}
