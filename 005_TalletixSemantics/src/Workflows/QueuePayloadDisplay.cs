/*
 * Picks a display label and URL out of a JSON queue payload by finding the first non-blank string
 * stored under one of a list of candidate property names. Caller options supply these lists when
 * they pass validation, otherwise built-in defaults apply. Project runs Find once for labels and
 * once for URLs. Find checks the current object's fields in list order, then searches child
 * objects depth-first, stopping at depth 64.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talletix.Semantics.Workflows;

public sealed record QueuePayloadDisplayOptions(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("labelFields")] IReadOnlyList<string> LabelFields,
    [property: JsonPropertyName("urlFields")] IReadOnlyList<string> UrlFields)
{
    public void Validate()
    {
        if (SchemaVersion != 1 || !ValidFields(LabelFields) || !ValidFields(UrlFields))
        {
            throw new ArgumentException("Queue display requires version 1 and bounded, unique field names.");
        }
    }

    /// <summary>
    /// A null list fails. Otherwise a list may hold at most 16 names, each non-blank, at most 128
    /// characters, without surrounding whitespace or control characters, and distinct under ordinal
    /// comparison.
    /// </summary>
    private static bool ValidFields(IReadOnlyList<string>? fields) => fields is { Count: <= 16 } && fields.All(field => !string.IsNullOrWhiteSpace(field) && field.Length <= 128 && field == field.Trim() && !field.Any(char.IsControl)) && fields.Distinct(StringComparer.Ordinal).Count() == fields.Count;
}

public sealed record QueuePayloadDisplay(string? Label, string? Url);

public static class QueuePayloadDisplayProjector
{
    private static readonly string[] DefaultLabelFields = ["title", "linkText", "label", "name"];
    private static readonly string[] DefaultUrlFields = ["url", "originalUrl", "finalUrl"];

    public static QueuePayloadDisplay Project(JsonElement payload, QueuePayloadDisplayOptions? options = null)
    {
        try
        {
            options?.Validate();
        }
        catch (ArgumentException)
        {
            // Invalid options give an all-null display instead of falling back to the defaults.
            return new QueuePayloadDisplay(null, null);
        }

        var labelFields = options?.LabelFields ?? DefaultLabelFields;
        var urlFields = options?.UrlFields ?? DefaultUrlFields;
        return new QueuePayloadDisplay(Find(payload, labelFields, 0), Find(payload, urlFields, 0));
    }

    private static string? Find(JsonElement element, IReadOnlyList<string> fields, int depth)
    {
        if (element.ValueKind != JsonValueKind.Object || depth >= 64 || fields.Count == 0) return null;
        foreach (var field in fields) if (element.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())) return value.GetString();
        // Arrays return null at the first check, so strings inside arrays are never found.
        foreach (var child in element.EnumerateObject())
        {
            var found = Find(child.Value, fields, depth + 1);
            if (found is not null) return found;
        }

        return null;
    }
}
