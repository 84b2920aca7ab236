using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Talletix.Semantics.Execution;

/// <summary>
/// Bounded reading and canonical writing of the JSON documents that enterprise work exchanges:
/// canonical bytes sort object properties ordinally and carry no insignificant whitespace, so the
/// same document always hashes alike.
/// </summary>
public static class EnterpriseDocumentJson
{
    private static readonly JsonWriterOptions WriterOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, SkipValidation = false };

    public static byte[] CanonicalBytes(JsonElement element)
    {
        using MemoryStream stream = new();
        // The using statement disposes the writer, flushing its buffer, before ToArray reads the
        // stream. A using declaration here would flush only after the return.
        using (Utf8JsonWriter writer = new(stream, WriterOptions)) Write(writer, element);
        return stream.ToArray();
    }

    /// <summary>
    /// Reads one JSON object within the given bounds: total bytes, nesting depth, UTF-8 length of any
    /// string or property name, count of all values, properties per object and items per array.
    /// Duplicate property names fail the read.
    /// </summary>
    public static bool TryReadObject(ReadOnlyMemory<byte> bytes, int maximumBytes, int maximumDepth,
        int maximumStringBytes, int maximumNodes, int maximumProperties, int maximumArrayItems, out JsonElement element)
    {
        element = default;
        // Empty input and input over maximumBytes are refused before parsing, so the parser never
        // sees an oversized buffer.
        if (bytes.Length == 0 || bytes.Length > maximumBytes) return false;
        try
        {
            using JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = maximumDepth });
            if (document.RootElement.ValueKind != JsonValueKind.Object) return false;
            int nodes = 0;
            if (!Within(document.RootElement, maximumStringBytes, maximumNodes, maximumProperties, maximumArrayItems, ref nodes)) return false;
            // The root is cloned because the document and its buffers are released when the using
            // ends.
            element = document.RootElement.Clone();
            return true;
        }
        catch (JsonException) { return false; }
    }

    private static bool Within(JsonElement element, int maximumStringBytes, int maximumNodes, int maximumProperties, int maximumArrayItems, ref int nodes)
    {
        // The count is shared across the whole tree, and every value counts, containers included.
        // For example, {"a":[1,2]} is 4 nodes.
        if (++nodes > maximumNodes) return false;
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                HashSet<string> names = new(StringComparer.Ordinal);
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    // Names are compared ordinally, so "a" and "A" are distinct and only an exact
                    // repeat fails. The count is checked after the add, so an object with exactly
                    // maximumProperties properties passes.
                    if (!names.Add(property.Name) || names.Count > maximumProperties ||
                        System.Text.Encoding.UTF8.GetByteCount(property.Name) > maximumStringBytes ||
                        !Within(property.Value, maximumStringBytes, maximumNodes, maximumProperties, maximumArrayItems, ref nodes)) return false;
                }
                return true;
            case JsonValueKind.Array:
                // The length is checked before any item is visited, so an oversized array fails
                // without recursion.
                if (element.GetArrayLength() > maximumArrayItems) return false;
                foreach (JsonElement item in element.EnumerateArray())
                    if (!Within(item, maximumStringBytes, maximumNodes, maximumProperties, maximumArrayItems, ref nodes)) return false;
                return true;
            case JsonValueKind.String:
                return System.Text.Encoding.UTF8.GetByteCount(element.GetString()!) <= maximumStringBytes;
            default:
                return true;
        }
    }

    private static void Write(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // Properties are sorted ordinally by name. Duplicates are rejected only by
                // TryReadObject; here they are kept in their original relative order.
                foreach (JsonProperty property in element.EnumerateObject().OrderBy(static p => p.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    Write(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (JsonElement item in element.EnumerateArray()) Write(writer, item);
                writer.WriteEndArray();
                break;
            default:
                element.WriteTo(writer);
                break;
        }
    }
}
