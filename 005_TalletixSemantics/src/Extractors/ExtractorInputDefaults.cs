using System.Collections.ObjectModel;
using System.Text.Json;

namespace Talletix.Semantics.Extractors;

/// <summary>Reads and bounds worker-declared operator defaults for extractor inputs.</summary>
public static class ExtractorInputDefaults
{
    /// <summary>Maximum number of declared defaults accepted by the native and managed workers.</summary>
    public const int MaximumFields = 128;

    /// <summary>Maximum UTF-8 bytes in raw JSON values and their manifest keys.</summary>
    public const int MaximumBytes = 64 * 1024;

    /// <summary>Maximum nested JSON depth of a single default value.</summary>
    public const int MaximumDepth = 16;

    /// <summary>Maximum length of a catalog-owned field name.</summary>
    public const int MaximumNameLength = 80;

    /// <summary>
    /// Reads JSON-native defaults and translates the deprecated <c>defaultField</c> setting-key form into catalog
    /// field names. Null and empty strings are ignored: a missing operator value still falls back to worker flags.
    /// </summary>
    public static IReadOnlyDictionary<string, JsonElement> Read(JsonElement? input)
    {
        Dictionary<string, JsonElement> values = new(StringComparer.Ordinal);
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        // A missing or non-object input yields an empty map and is not an error.
        if (input is not { ValueKind: JsonValueKind.Object } raw)
        {
            return Freeze(values);
        }

        bool configured = false;
        foreach (JsonProperty property in raw.EnumerateObject())
        {
            if (property.Name == "defaults")
            {
                // A second "defaults" property, or a non-object one, rejects the whole input
                // rather than merging.
                if (configured || property.Value is not { ValueKind: JsonValueKind.Object } defaults)
                {
                    throw Invalid();
                }

                configured = true;
                foreach (JsonProperty item in defaults.EnumerateObject())
                {
                    Add(item.Name, item.Value, false, names, values);
                }

                continue;
            }

            // Other keys that do not match defaultX are skipped silently; only the "defaults"
            // object is strict.
            if (TryLegacyField(property.Name, out string? legacy))
            {
                Add(legacy, property.Value, true, names, values);
            }
        }

        Validate(values);
        return Freeze(values);
    }

    /// <summary>Converts an inert <c>defaultField</c> setting key without inventing defaults for unrelated keys.</summary>
    public static bool TryLegacyField(string setting, out string field)
    {
        field = "";
        // Requires an uppercase letter right after the seven-character prefix, so "default" and
        // "defaults" are not treated as legacy keys.
        if (!setting.StartsWith("default", StringComparison.Ordinal)
            || setting.Length <= 7
            || !char.IsAsciiLetterUpper(setting[7]))
        {
            return false;
        }

        // "defaultUrl" becomes "url"; the remaining characters are kept as written.
        field = char.ToLowerInvariant(setting[7]) + setting[8..];
        return true;
    }

    /// <summary>Returns the retired setting key only for a catalog-shaped, non-dangerous field name.</summary>
    public static string LegacySetting(string field)
    {
        // Only lowercase-initial names have a legacy form, because TryLegacyField always lowers
        // the first letter and the round trip must hold.
        if (!IsFieldName(field) || !char.IsAsciiLetterLower(field[0]))
        {
            throw Invalid();
        }

        return "default" + char.ToUpperInvariant(field[0]) + field[1..];
    }

    /// <summary>True for at most eighty ASCII identifier characters and not a prototype-manipulation sentinel.</summary>
    public static bool IsFieldName(string field) => field is { Length: >0 } and { Length: <= MaximumNameLength }
        && (char.IsAsciiLetter(field[0]) || field[0] == '_')
        && field.All(static c => char.IsAsciiLetterOrDigit(c) || c == '_')
        && field is not ("__proto__" or "prototype" or "constructor");

    /// <summary>Enforces the cross-runtime count, name, duplicate, depth, and aggregate JSON-size contract.</summary>
    public static void Validate(IReadOnlyDictionary<string, JsonElement>? values)
    {
        if (values == null)
        {
            return;
        }

        // Distinct with the ignore-case comparer catches keys that differ only by case, which an
        // ordinal map would otherwise hold side by side.
        if (values.Count > MaximumFields || values.Keys.Any(static key => !IsFieldName(key))
            || values.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Count)
        {
            throw Invalid();
        }

        int bytes = 2;
        foreach ((string name, JsonElement value) in values)
        {
            // An Undefined element has no raw text, so it is rejected before measuring.
            if (value.ValueKind == JsonValueKind.Undefined)
            {
                throw Invalid();
            }

            string raw = value.GetRawText();
            // Counts the JSON object form: 2 for the braces, then per entry the value, the name
            // and 4 for its quotes, colon and comma. For "url":"a" that adds 3 + 3 + 4 = 10,
            // giving 12.
            bytes = checked(bytes + System.Text.Encoding.UTF8.GetByteCount(raw)
                + System.Text.Encoding.UTF8.GetByteCount(name) + 4);
            if (bytes > MaximumBytes)
            {
                throw Invalid();
            }

            // Reparsing the raw text enforces MaximumDepth and rejects duplicate property names,
            // which JsonElement itself accepts and keeps both of.
            try
            {
                using JsonDocument document = JsonDocument.Parse(raw, new JsonDocumentOptions
                {
                    MaxDepth = MaximumDepth
                });
                RequireUniqueProperties(document.RootElement);
            }
            catch (JsonException)
            {
                throw Invalid();
            }
        }
    }

    /// <summary>
    /// Re-validates a computed effective map and returns a detached copy for results, checkpoints, and manifests
    /// that keeps the field names while replacing every value with JSON <c>null</c>.
    /// </summary>
    public static IReadOnlyDictionary<string, JsonElement> Redact(
        IReadOnlyDictionary<string, JsonElement>? values)
    {
        Validate(values);
        // A null map becomes an empty one after Validate has accepted null.
        return Freeze((values ?? new Dictionary<string, JsonElement>()).ToDictionary(
            static item => item.Key,
            static _ => JsonSerializer.SerializeToElement<object?>(null),
            StringComparer.Ordinal));
    }

    /// <summary>Reads the object-valued alias used by precheck's isolated policy marker without exposing atoms.</summary>
    /// <param name="values">Complete precheck values; every alias is revalidated through <see cref="Read" /> after intersection.</param>
    public static IReadOnlyDictionary<string, JsonElement> ReadValues(JsonElement values) =>
        Read(JsonSerializer.SerializeToElement(new { defaults = values }));

    /// <summary>Returns a JSON string value for optional worker constructor arguments; absent and wrong types remain null.</summary>
    public static string? StringValue(IReadOnlyDictionary<string, JsonElement>? values, string field) =>
        values is not null && values.TryGetValue(field, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Builds authoritative read-only generated parameters from validated inputs. These aliases preserve established
    /// interpolation and explicit-error sites while being ignored by key-filtered caller parameter merges.
    /// </summary>
    public static IReadOnlyDictionary<string, JsonElement> GeneratedParameters(ExtractorInputContract input)
    {
        Validate(input.Defaults);
        Dictionary<string, JsonElement> values = new(input.Defaults ?? new Dictionary<string, JsonElement>(), StringComparer.Ordinal);
        // An explicit "url" default wins over DefaultUrl; whitespace-only DefaultUrl adds nothing.
        if (!values.ContainsKey("url") && !string.IsNullOrWhiteSpace(input.DefaultUrl))
        {
            values.Add("url", JsonSerializer.SerializeToElement(input.DefaultUrl));
        }

        Dictionary<string, JsonElement> parameters = new(StringComparer.Ordinal);
        List<(string Alias, JsonElement Value)> caseInsensitive = [];
        foreach ((string field, JsonElement value) in values)
        {
            // Full-path aliases are added unconditionally, since Validate already rejected names
            // differing only by case and these keys are ordinal.
            parameters.Add("extractor.input.defaults." + field, value.Clone());
            // Uppercase or underscore-initial fields get no legacy alias, because LegacySetting
            // would throw for them.
            if (char.IsAsciiLetterLower(field[0]))
            {
                parameters.Add("extractor.input." + LegacySetting(field), value.Clone());
            }

            caseInsensitive.Add((field, value));
            // The three aliases per field are grouped case-insensitively, so "url" and "Url" would
            // both yield "extractor.url"; any alias produced more than once is dropped entirely,
            // so no caller sees an arbitrary winner.
            caseInsensitive.Add(("extractor." + field, value));
            caseInsensitive.Add(("extractor" + char.ToUpperInvariant(field[0]) + field[1..], value));
        }

        foreach (IGrouping<string, (string Alias, JsonElement Value)>? group in caseInsensitive.GroupBy(
            static item => item.Alias, StringComparer.OrdinalIgnoreCase))
        {
            if (group.Count() == 1)
            {
                parameters.Add(group.First().Alias, group.First().Value.Clone());
            }
        }

        return FreezeParameters(parameters);
    }

    private static IReadOnlyDictionary<string, JsonElement> FreezeParameters(
        Dictionary<string, JsonElement> values) => new ReadOnlyDictionary<string, JsonElement>(values);

    private static IReadOnlyDictionary<string, JsonElement> Freeze(Dictionary<string, JsonElement> values) =>
        new ReadOnlyDictionary<string, JsonElement>(
            values.ToDictionary(static item => item.Key, static item => item.Value.Clone(), StringComparer.Ordinal));

    private static void RequireUniqueProperties(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> seen = new(StringComparer.Ordinal);
            foreach (JsonProperty property in value.EnumerateObject())
            {
                if (!seen.Add(property.Name))
                {
                    throw Invalid();
                }

                RequireUniqueProperties(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in value.EnumerateArray())
            {
                RequireUniqueProperties(item);
            }
        }
    }

    private static JsonException Invalid() => new(
        "Extractor input defaults are invalid or exceed their bounded contract.");

    private static void Add(string name, JsonElement value, bool legacy, HashSet<string> names, Dictionary<string, JsonElement> values)
    {
        // The shared case-insensitive set makes "defaults.url" and a legacy "defaultUrl" collide
        // and throw, whichever appears first.
        if (!IsFieldName(name) || !names.Add(name) || names.Count > MaximumFields)
        {
            throw Invalid();
        }

        // Legacy null and blank strings still reserve their name above but add no entry, so worker
        // flags stay in effect for them.
        if (legacy && value.ValueKind == JsonValueKind.Null)
        {
            return;
        }

        if (legacy && value.ValueKind == JsonValueKind.String)
        {
            string? trimmed = value.GetString()?.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return;
            }

            // The trimmed text replaces the original, so " a " is stored as "a".
            value = JsonSerializer.SerializeToElement(trimmed);
        }

        values.Add(name, value.Clone());
    }
}
