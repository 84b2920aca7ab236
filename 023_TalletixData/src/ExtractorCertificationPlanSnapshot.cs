/*
 * Read parses the snapshot once and deserializes the root into the typed plan. It then walks the
 * raw items array beside the typed items, checking field uniqueness and extractor identity and
 * resolving input defaults for each item. It returns a copy of the plan whose Items holds the
 * rebuilt items.
 */
using Talletix.Semantics.Extractors;
using System.Text.Json;

namespace Talletix.Data;

/// <summary>Read-only boundary for certification-plan snapshots.</summary>
public static class ExtractorCertificationPlanSnapshot
{
    /// <summary>Parses a certification-plan snapshot after duplicate-field, item-identity and input-default checks.</summary>
    public static ExtractorCertificationPlanResult Read(
        string json,
        JsonSerializerOptions options)
    {
        using var document = JsonDocument.Parse(json);
        var result = JsonSerializer.Deserialize<ExtractorCertificationPlanResult>(document.RootElement, options)
            ?? throw new JsonException("Certification plan snapshot is invalid.");
        RequireUniqueFields(document.RootElement);
        // The raw array length must equal the typed count, because the loop below pairs raw and
        // typed items by position.
        if (result.Items is null ||
            !document.RootElement.TryGetProperty("items", out var itemsElement) ||
            itemsElement.ValueKind is not JsonValueKind.Array ||
            itemsElement.GetArrayLength() != result.Items.Count)
        {
            throw new JsonException("Certification plan items are invalid.");
        }

        var items = new List<ExtractorCertificationPlanItem>(result.Items.Count);
        var index = 0;
        foreach (var item in itemsElement.EnumerateArray())
        {
            RequireUniqueFields(item);
            var typedItem = result.Items[index++];
            if (!item.TryGetProperty("extractorId", out var idElement) ||
                idElement.ValueKind is not JsonValueKind.String ||
                idElement.GetString() != typedItem.ExtractorId)
            {
                throw new JsonException("Certification plan item identity is invalid.");
            }

            // A missing inputDefaults property means the defaults are read from the item itself.
            // An explicit null keeps the deserialized value, and any other value is read from that
            // property.
            if (!item.TryGetProperty("inputDefaults", out var defaults))
            {
                typedItem = typedItem with
                {
                    InputDefaults = ExtractorInputDefaults.Read(item),
                };
            }
            else if (defaults.ValueKind is not JsonValueKind.Null)
            {
                typedItem = typedItem with { InputDefaults = ExtractorInputDefaults.ReadValues(defaults) };
            }

            // Validation runs for every item, including when inputDefaults was null.
            ExtractorInputDefaults.Validate(typedItem.InputDefaults);
            items.Add(typedItem);
        }

        return result with { Items = items };
    }

    private static void RequireUniqueFields(JsonElement record)
    {
        // Non-objects fail too. Names are compared case-insensitively, so {"a":1,"A":2} gives 1
        // distinct name against 2 fields and throws.
        if (record.ValueKind is not JsonValueKind.Object ||
            record.EnumerateObject().Select(item => item.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
            record.EnumerateObject().Count())
        {
            throw new JsonException("Certification snapshot fields are ambiguous.");
        }
    }
}
