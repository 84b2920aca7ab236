using LiteDB;

namespace Talletix.Data;

/// <summary>
/// One script store document; Id is "collection:key". SearchText holds the document's string
/// values for plain-text search.
/// </summary>
public sealed class StoreDocument
{
    public string Id { get; set; } = string.Empty;
    public string Collection { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public BsonDocument? BsonData { get; set; }
    public string SearchText { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// Conversions between the JSON scripts write and the BSON the store keeps.
/// </summary>
public static class StoreDocumentData
{
    /// <summary>
    /// The JSON must be an object; anything else (array, scalar) is rejected.
    /// </summary>
    public static BsonDocument ParseObjectRoot(string json)
    {
        var value = JsonSerializer.Deserialize(json);
        return value.IsDocument
            ? value.AsDocument
            : throw new ArgumentException("Store documents must be JSON objects.", nameof(json));
    }

    /// <summary>
    /// Every string value in the document, nested ones included, joined by spaces.
    /// </summary>
    public static string ExtractSearchText(BsonDocument document)
    {
        var parts = new List<string>();
        Collect(document, parts);
        return string.Join(' ', parts);
    }

    public static string ToJson(BsonDocument? document) =>
        document is null ? "null" : JsonSerializer.Serialize(document);

    public static string ToPrettyJson(BsonDocument? document)
    {
        using var parsed = System.Text.Json.JsonDocument.Parse(ToJson(document));
        return System.Text.Json.JsonSerializer.Serialize(parsed.RootElement,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    private static void Collect(BsonValue value, List<string> parts)
    {
        if (value.IsString)
            parts.Add(value.AsString);
        else if (value.IsDocument)
            foreach (var child in value.AsDocument.Values)
                Collect(child, parts);
        else if (value.IsArray)
            foreach (var child in value.AsArray)
                Collect(child, parts);
    }
}
