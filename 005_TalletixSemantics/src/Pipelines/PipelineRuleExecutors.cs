using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Talletix.Semantics.Pipelines;

/// <summary>Bounds for one validation run: the batch's UTF-8 size and how many items are checked.</summary>
public sealed record PipelineValidationRuleExecutionOptions(int MaximumInputBytes, int MaximumItems);

/// <summary>Whether the batch met its rules; Truncated means not every item was checked.</summary>
public sealed record PipelineValidationRuleExecutionResult(bool Valid, bool Truncated, int ItemCount, IReadOnlyList<string> Failures);

/// <summary>
/// Runs a validator stage's declared rules over a batch: an array of items (or one object). It
/// checks required fields, URL fields, duplicate keys and the minimum item count, and runs no
/// user code.
/// </summary>
public static class PipelineValidationRuleExecutor
{
    public static PipelineValidationRuleExecutionResult Execute(PipelineValidationRuleSet rules, JsonElement batch, PipelineValidationRuleExecutionOptions options)
    {
        ArgumentNullException.ThrowIfNull(rules); ArgumentNullException.ThrowIfNull(options);
        if (Encoding.UTF8.GetByteCount(batch.GetRawText()) > options.MaximumInputBytes)
            return new(false, true, 0, ["input-too-large"]);
        JsonElement[] items = batch.ValueKind switch
        {
            JsonValueKind.Array => batch.EnumerateArray().ToArray(),
            JsonValueKind.Object => [batch],
            _ => []
        };
        bool truncated = items.Length > options.MaximumItems;
        List<string> failures = [];
        if (batch.ValueKind is not (JsonValueKind.Array or JsonValueKind.Object)) failures.Add("batch-shape");
        if (rules.MinItems is { } minimum && items.Length < minimum) failures.Add("min-items");
        string[] keyFields = rules.ItemRules.DedupeKey is { } key ? [key] : [.. rules.ItemRules.KeyFields];
        HashSet<string> keys = new(StringComparer.Ordinal);
        int checkedCount = Math.Min(items.Length, options.MaximumItems);
        for (int index = 0; index < checkedCount; index++)
        {
            JsonElement item = items[index];
            if (item.ValueKind != JsonValueKind.Object) { failures.Add($"items[{index}]"); continue; }
            foreach (string field in rules.RequiredFields.Concat(rules.ItemRules.RequiredFields))
                if (!PipelineFieldPath.TryGet(item, field, out JsonElement value) || IsEmpty(value)) failures.Add($"items[{index}].{field}");
            foreach (string field in rules.ItemRules.UrlFields)
                if (PipelineFieldPath.TryGet(item, field, out JsonElement value) && value.ValueKind != JsonValueKind.Null &&
                    !(value.ValueKind == JsonValueKind.String && Uri.TryCreate(value.GetString(), UriKind.Absolute, out Uri? uri) && uri.Scheme is "http" or "https"))
                    failures.Add($"items[{index}].{field}");
            // Items are duplicates when every key field has the same value, compared without case.
            if (keyFields.Length > 0)
            {
                string identity = string.Join("\u001f", keyFields.Select(field =>
                    PipelineFieldPath.TryGet(item, field, out JsonElement value) ? value.ToString().ToUpperInvariant() : ""));
                if (!keys.Add(identity)) failures.Add($"items[{index}].duplicate");
            }
        }
        return new(failures.Count == 0 && !truncated, truncated, checkedCount, failures);
    }

    private static bool IsEmpty(JsonElement value) =>
        value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined || value.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(value.GetString());
}

/// <summary>Bounds for one mapping run; PreserveMappingResults keeps the mapped output in the result.</summary>
public sealed record PipelineMapperExecutionOptions(int MaximumInputBytes, int MaximumOutputBytes, int MaximumItems, int MaximumDiagnostics, bool PreserveMappingResults);

/// <summary>What a mapping run produced; Output is null when it failed or was not preserved.</summary>
public sealed record PipelineMapperExecutionResult(bool Valid, bool Truncated, int InputItemCount, int OutputItemCount, JsonElement? Output, IReadOnlyList<string> Failures);

/// <summary>
/// Applies a mapper stage's rules: "copy" takes a field path, "constant" a fixed value, "default"
/// a value used when nothing else gives one. Mode "items" maps each element of an array, mode
/// "object" maps one object.
/// </summary>
public static class PipelineMapperExecutor
{
    public static PipelineMapperExecutionResult Execute(PipelineMapperDefinition mapper, JsonElement input, PipelineMapperExecutionOptions options)
    {
        ArgumentNullException.ThrowIfNull(mapper); ArgumentNullException.ThrowIfNull(options);
        if (Encoding.UTF8.GetByteCount(input.GetRawText()) > options.MaximumInputBytes)
            return new(false, true, 0, 0, null, ["input-too-large"]);
        bool items = mapper.Mode == "items";
        JsonElement[] sources = items
            ? input.ValueKind == JsonValueKind.Array ? input.EnumerateArray().ToArray() : []
            : input.ValueKind == JsonValueKind.Object ? [input] : [];
        List<string> failures = [];
        if (items ? input.ValueKind != JsonValueKind.Array : input.ValueKind != JsonValueKind.Object) failures.Add("input-shape");
        if (mapper.Issues.Count > 0 || mapper.Rules.Any(static rule => rule.Issues.Count > 0)) failures.Add("mapper-invalid");
        bool truncated = sources.Length > options.MaximumItems;
        var output = new JsonArray();
        foreach (JsonElement source in sources.Take(options.MaximumItems))
        {
            var mapped = new JsonObject();
            foreach (PipelineMapperRule rule in mapper.Rules)
            {
                JsonElement? value = rule.Type switch
                {
                    "constant" => rule.Constant,
                    _ when rule.From is not null && source.ValueKind == JsonValueKind.Object &&
                        PipelineFieldPath.TryGet(source, rule.From, out JsonElement found) && found.ValueKind != JsonValueKind.Null => found,
                    _ => rule.Default
                };
                if (value is null)
                {
                    if (rule.Required && failures.Count < options.MaximumDiagnostics) failures.Add($"{output.Count}.{rule.To}");
                    continue;
                }
                Set(mapped, rule.To, JsonNode.Parse(value.Value.GetRawText()));
            }
            output.Add(mapped);
        }
        JsonNode result = items ? output : output.Count == 1 ? output[0]!.DeepClone() : new JsonObject();
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(result);
        if (bytes.Length > options.MaximumOutputBytes) { failures.Add("output-too-large"); truncated = true; }
        bool valid = failures.Count == 0 && !truncated;
        JsonElement? preserved = valid && options.PreserveMappingResults ? JsonDocument.Parse(bytes).RootElement.Clone() : null;
        return new(valid, truncated, Math.Min(sources.Length, options.MaximumItems), output.Count, preserved, failures);
    }

    /// <summary>Writes value at a dot-separated path, creating the objects on the way.</summary>
    private static void Set(JsonObject target, string path, JsonNode? value)
    {
        string[] segments = path.Split('.');
        for (int index = 0; index < segments.Length - 1; index++)
        {
            if (target[segments[index]] is not JsonObject next) target[segments[index]] = next = new JsonObject();
            target = next;
        }
        target[segments[^1]] = value;
    }
}

/// <summary>Reads dot-separated field paths; a "$input." path names the run input, which a record does not carry.</summary>
internal static class PipelineFieldPath
{
    public static bool TryGet(JsonElement item, string path, out JsonElement value)
    {
        value = default;
        if (path.StartsWith("$input.", StringComparison.OrdinalIgnoreCase)) return false;
        JsonElement current = item;
        foreach (string segment in path.Split('.'))
        {
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(segment, out current)) return false;
        }
        value = current;
        return true;
    }
}
