/*
 * Translates between loosely typed caller values and BSON. Inbound values are serialized to JSON
 * with System.Text.Json and parsed into a BsonDocument, a document list or pipeline stages, so
 * MongoDB extended JSON such as {"$oid": ...} in the input becomes the matching BSON type.
 * Outbound BSON values are mapped recursively into dictionaries, lists, strings, numbers and
 * booleans. Option readers accept dictionaries or objects exposing GetProperty(string), and treat
 * null or any value whose type is named Undefined as absent.
 */
using System.Text.Json;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace Talletix.Scripting.MongoDb;

internal static class MongodbScriptValueConverter
{
    /// <summary>
    /// A null or Undefined filter becomes an empty document, which matches every document.
    /// </summary>
    public static BsonDocument ParseFilter(object obj)
    {
        if (obj == null || obj.GetType().Name == "Undefined")
        {
            return new BsonDocument();
        }

        return ParseDocument(obj);
    }

    public static BsonDocument ParseDocument(object obj)
    {
        if (obj == null)
        {
            throw new ArgumentException("MongoDB document value is required", nameof(obj));
        }

        // Values pass through JSON text, so CLR types reach BSON in their JSON form; a DateTime,
        // for example, arrives as an ISO string, not a BSON date.
        return BsonDocument.Parse(JsonSerializer.Serialize(obj));
    }

    public static List<BsonDocument> ParseDocumentArray(object obj)
    {
        if (obj == null)
        {
            throw new ArgumentException("MongoDB document array is required", nameof(obj));
        }

        // The JSON must be an array of objects; any other shape fails during deserialization.
        return BsonSerializer.Deserialize<List<BsonDocument>>(JsonSerializer.Serialize(obj));
    }

    public static BsonDocument[] ParsePipeline(object obj)
    {
        if (obj == null)
        {
            throw new ArgumentException("MongoDB pipeline array is required", nameof(obj));
        }

        // Each element must be a document, or AsBsonDocument throws.
        return BsonSerializer.Deserialize<BsonArray>(JsonSerializer.Serialize(obj))
            .Select(v =>
            {
                var document = v.AsBsonDocument;
                NormalizeGroupStage(document);
                return document;
            })
            .ToArray();
    }

    /// <summary>
    /// Int32 stays int while Int64 and Decimal128 become double. Dates become UTC round-trip ISO
    /// 8601 strings, timestamps their raw 64-bit value, binary data base64 text, and unlisted types
    /// their BsonValue.ToString text.
    /// </summary>
    public static object? BsonToClr(BsonValue value) => value.BsonType switch
    {
        BsonType.Document => BsonDocToDict(value.AsBsonDocument),
        BsonType.Array => value.AsBsonArray.Select(BsonToClr).ToList(),
        BsonType.String => value.AsString,
        BsonType.Int32 => value.AsInt32,
        BsonType.Int64 => (double)value.AsInt64,
        BsonType.Double => value.AsDouble,
        BsonType.Boolean => value.AsBoolean,
        BsonType.DateTime => value.ToUniversalTime().ToString("o"),
        BsonType.ObjectId => value.AsObjectId.ToString(),
        BsonType.Null => null,
        BsonType.Decimal128 => (double)value.AsDecimal128,
        BsonType.Timestamp => value.AsBsonTimestamp.Value,
        BsonType.Binary => Convert.ToBase64String(value.AsBsonBinaryData.Bytes),
        _ => value.ToString()
    };

    /// <summary>
    /// Nested documents and arrays recurse through BsonToClr, so the listed BSON types never appear
    /// in the result.
    /// </summary>
    public static Dictionary<string, object?> BsonDocToDict(BsonDocument document)
    {
        var result = new Dictionary<string, object?>();
        foreach (var element in document)
        {
            result[element.Name] = BsonToClr(element.Value);
        }

        return result;
    }

    public static bool TryReadBoolOption(object options, string name, out bool value)
    {
        value = false;
        if (!TryReadOption(options, name, out var raw) || raw == null || raw.GetType().Name == "Undefined")
        {
            return false;
        }

        // Only a real bool counts, so the string "true" reports the option as absent.
        if (raw is bool boolValue)
        {
            value = boolValue;
            return true;
        }

        return false;
    }

    public static bool TryReadStringOption(object options, string name, out string? value)
    {
        value = null;
        if (!TryReadOption(options, name, out var raw) || raw == null || raw.GetType().Name == "Undefined")
        {
            return false;
        }

        if (raw is string str)
        {
            value = str;
            return true;
        }

        return false;
    }

    public static bool TryReadIntOption(object options, string name, out int value)
    {
        value = 0;
        if (!TryReadOption(options, name, out var raw) || raw == null || raw.GetType().Name == "Undefined")
        {
            return false;
        }

        // Any IConvertible is converted, so a double 10 becomes 10 and the string "5" becomes 5.
        // Non-numeric text or a value outside int range throws instead of returning false.
        if (raw is IConvertible convertible)
        {
            value = convertible.ToInt32(null);
            return true;
        }

        return false;
    }

    public static bool TryReadDocumentOption(object options, string name, out BsonDocument document)
    {
        document = null!;
        if (!TryReadOption(options, name, out var raw) || raw == null || raw.GetType().Name == "Undefined")
        {
            return false;
        }

        // A present value that cannot serialize to a JSON object throws from ParseDocument.
        document = ParseDocument(raw);
        return true;
    }

    /// <summary>
    /// Looks up name in a generic dictionary, in a non-generic IDictionary, or by calling a public
    /// GetProperty(string) through reflection; any other type yields false. The reflection path
    /// also reports false when the returned value is null or Undefined.
    /// </summary>
    private static bool TryReadOption(object options, string name, out object? value)
    {
        value = null;
        if (options == null || options.GetType().Name == "Undefined")
        {
            return false;
        }

        if (options is IDictionary<string, object> dictionary)
        {
            // A key mapped to null still returns true here, and the callers reject the null
            // themselves.
            return dictionary.TryGetValue(name, out value);
        }

        if (options is System.Collections.IDictionary idictionary)
        {
            if (idictionary.Contains(name))
            {
                value = idictionary[name];
                return true;
            }
            return false;
        }

        var method = options.GetType().GetMethod("GetProperty", new[] { typeof(string) });
        if (method == null)
        {
            return false;
        }

        value = method.Invoke(options, new object[] { name });
        return value != null && value.GetType().Name != "Undefined";
    }

    /// <summary>
    /// Inserts _id: null as the first field of a $group that has none, so {$group: {total: {$sum:
    /// "$n"}}} becomes {$group: {_id: null, total: ...}} and all input forms one group. Stages
    /// without a document-valued $group are left untouched.
    /// </summary>
    private static void NormalizeGroupStage(BsonDocument stage)
    {
        if (!stage.TryGetValue("$group", out var groupValue) || !groupValue.IsBsonDocument)
        {
            return;
        }

        var group = groupValue.AsBsonDocument;
        if (!group.Contains("_id"))
        {
            group.InsertAt(0, new BsonElement("_id", BsonNull.Value));
        }
    }
}
