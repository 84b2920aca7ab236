using System.Text;
using System.Text.Json;

namespace Talletix.Semantics.Execution;

/// <summary>
/// Rules for the caller input a campaign hands to an extractor: a bounded JSON object whose
/// property names carry no credentials, kept in canonical form so it hashes alike wherever it is
/// read.
/// </summary>
public static class EnterpriseWorkInput
{
    public const int MaximumBytes = 65_536, MaximumDepth = 16, MaximumStringBytes = 8_192, MaximumValues = 4_096, MaximumProperties = 128, MaximumArrayItems = 1_024;
    private static readonly string[] SecretWords =
        ["password", "passwd", "secret", "token", "apikey", "credential", "cookie", "authorization", "privatekey", "sessionid", "bearer"];

    /// <summary>
    /// Problems with the input; empty when it may be sent. A missing input is allowed; anything
    /// else must be an object within the bounds, with no credential-like property name at any depth.
    /// </summary>
    public static IReadOnlyList<string> Validate(JsonElement? input)
    {
        if (input is not { } value || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return [];
        if (value.ValueKind != JsonValueKind.Object) return ["Input must be a JSON object."];
        List<string> errors = [];
        if (!EnterpriseDocumentJson.TryReadObject(Encoding.UTF8.GetBytes(value.GetRawText()), MaximumBytes, MaximumDepth, MaximumStringBytes, MaximumValues, MaximumProperties, MaximumArrayItems, out _))
            errors.Add("Input exceeds the size, depth or count limits, or repeats a property.");
        else if (Names(value).Any(LooksSecretBearing))
            errors.Add("Input must not carry credentials.");
        return errors;
    }

    /// <summary>The canonical copy of the input (properties in ordinal order, no whitespace); null for a missing input.</summary>
    public static JsonElement? Normalize(JsonElement? input)
    {
        if (input is not { } value || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return null;
        using var document = JsonDocument.Parse(EnterpriseDocumentJson.CanonicalBytes(value));
        return document.RootElement.Clone();
    }

    /// <summary>
    /// True when a name reads as a credential once case, '-', '_' and '.' are ignored: "api_key",
    /// "X-Auth-Token" and "clientSecret" all do.
    /// </summary>
    public static bool LooksSecretBearing(string? name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        var folded = new string(name.Where(static c => c is not ('-' or '_' or '.' or ' ')).ToArray()).ToLowerInvariant();
        return SecretWords.Any(word => folded.Contains(word, StringComparison.Ordinal));
    }

    private static IEnumerable<string> Names(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => value.EnumerateObject().SelectMany(static property => Names(property.Value).Prepend(property.Name)),
        JsonValueKind.Array => value.EnumerateArray().SelectMany(Names),
        _ => []
    };
}
