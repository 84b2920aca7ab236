using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Talletix.Services;

/// <summary>
/// Evaluates a workspace binding: a JSON value whose strings name runtime values as "{{name}}"
/// (for example "{{item.url}}" or "{{navigation.finalUrl}}"). A string that is exactly one
/// reference takes the referenced value as it is; references inside longer text are replaced by the
/// value's text. Objects and arrays are evaluated member by member; other values are literals.
/// Names that are not among the values are returned in missing.
/// </summary>
public static partial class WorkspaceBindingExpressionEvaluator
{
    [GeneratedRegex(@"\{\{\s*([^{}]+?)\s*\}\}")]
    private static partial Regex ReferencePattern();

    public static JsonNode? Evaluate(JsonElement binding, IReadOnlyDictionary<string, JsonNode?> values, out IReadOnlyList<string> missing)
    {
        var unresolved = new List<string>();
        var result = Evaluate(binding, values, unresolved);
        missing = unresolved.Distinct(StringComparer.Ordinal).ToArray();
        return result;
    }

    private static JsonNode? Evaluate(JsonElement binding, IReadOnlyDictionary<string, JsonNode?> values, List<string> missing)
    {
        switch (binding.ValueKind)
        {
            case JsonValueKind.Object:
                var result = new JsonObject();
                foreach (var property in binding.EnumerateObject())
                {
                    result[property.Name] = Evaluate(property.Value, values, missing);
                }
                return result;
            case JsonValueKind.Array:
                return new JsonArray(binding.EnumerateArray().Select(item => Evaluate(item, values, missing)).ToArray());
            case JsonValueKind.String:
                var text = binding.GetString()!;
                var whole = ReferencePattern().Match(text);
                if (whole.Success && whole.Index == 0 && whole.Length == text.Length)
                    return Lookup(whole.Groups[1].Value, values, missing)?.DeepClone();
                return JsonValue.Create(ReferencePattern().Replace(text, match => Lookup(match.Groups[1].Value, values, missing) switch
                {
                    null => string.Empty,
                    JsonValue value when value.TryGetValue<string>(out var plain) => plain,
                    var node => node.ToJsonString()
                }));
            default:
                return JsonNode.Parse(binding.GetRawText());
        }
    }

    private static JsonNode? Lookup(string name, IReadOnlyDictionary<string, JsonNode?> values, List<string> missing)
    {
        if (values.TryGetValue(name, out var value)) return value;
        missing.Add(name);
        return null;
    }
}
