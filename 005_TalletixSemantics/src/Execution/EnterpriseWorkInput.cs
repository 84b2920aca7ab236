using System.Text.Json;

namespace Talletix.Semantics.Execution;

/// <summary>
/// Rules for the input a unit of work carries: a small JSON object of plain values whose names
/// do not suggest secrets, normalized to canonical JSON.
/// </summary>
public static class EnterpriseWorkInput
{
    public const int MaximumBytes = 16 * 1024;
    public const int MaximumDepth = 4;
    public const int MaximumProperties = 64;
    private static readonly string[] SecretWords = ["password", "passwd", "secret", "token", "apikey", "credential", "authorization", "cookie", "session", "privatekey", "signature"];

    /// <summary>Names such as "api_key", "X-Auth-Token" or "clientSecret" suggest a secret: separators and case are ignored.</summary>
    public static bool LooksSecretBearing(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        string folded = new(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return folded is "key" or "auth" or "sig" || SecretWords.Any(word => folded.Contains(word, StringComparison.Ordinal));
    }

    /// <summary>Returns the problems found; empty when the input may be carried.</summary>
    public static IReadOnlyList<string> Validate(JsonElement input)
    {
        List<string> problems = [];
        if (input.ValueKind != JsonValueKind.Object) { problems.Add("input must be an object"); return problems; }
        if (System.Text.Encoding.UTF8.GetByteCount(input.GetRawText()) > MaximumBytes) problems.Add("input is too large");
        int properties = 0;
        Visit(input, 0, "input");
        return problems;

        void Visit(JsonElement value, int depth, string path)
        {
            if (depth > MaximumDepth) { problems.Add(path + " is nested too deeply"); return; }
            if (value.ValueKind == JsonValueKind.Object)
                foreach (JsonProperty property in value.EnumerateObject())
                {
                    if (++properties > MaximumProperties) { problems.Add("input has too many properties"); return; }
                    if (LooksSecretBearing(property.Name)) problems.Add(path + "." + property.Name + " looks secret-bearing");
                    Visit(property.Value, depth + 1, path + "." + property.Name);
                }
            else if (value.ValueKind == JsonValueKind.Array)
                foreach (JsonElement item in value.EnumerateArray()) Visit(item, depth + 1, path + "[]");
        }
    }

    /// <summary>The input in canonical JSON (sorted properties), or null when it is not valid.</summary>
    public static JsonElement? Normalize(JsonElement input)
    {
        if (Validate(input).Count != 0) return null;
        using JsonDocument document = JsonDocument.Parse(EnterpriseDocumentJson.CanonicalBytes(input));
        return document.RootElement.Clone();
    }
}
