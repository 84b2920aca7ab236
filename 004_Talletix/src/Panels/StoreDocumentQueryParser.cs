using System.Collections.Generic;
using System.Linq;
using LiteDB;
using Talletix.Data;

namespace Talletix.Panels;

/// <summary>
/// Reads the Store pane's JSON query: <c>{ "status": "open", "price": { "$ne": 0 },
/// "sku": { "$exists": true }, "tags": { "$type": "array" }, "$skip": 0, "$take": 100,
/// "$sort": "key", "$asc": true }</c>. A plain field value (or <c>$eq</c>) must equal the
/// document's value at that dotted path; fields combine with AND.
/// </summary>
public static class StoreDocumentQueryParser
{
    public static StoreDocumentQuery Parse(string json)
    {
        var root = JsonSerializer.Deserialize(json);
        if (!root.IsDocument)
            throw new System.FormatException("A store query must be a JSON object.");

        var equalsTo = new Dictionary<string, BsonValue>();
        var notEqualsTo = new Dictionary<string, BsonValue>();
        var exists = new List<string>();
        var missing = new List<string>();
        var types = new Dictionary<string, string>();
        var query = StoreDocumentQuery.Empty;

        foreach (var (field, value) in root.AsDocument)
        {
            switch (field)
            {
                case "$skip": query = query with { Skip = value.AsInt32 }; continue;
                case "$take": query = query with { Take = value.AsInt32 }; continue;
                case "$sort": query = query with { SortBy = value.AsString }; continue;
                case "$asc": query = query with { Ascending = value.AsBoolean }; continue;
            }

            // An object whose keys all start with "$" holds operators; any other value is matched
            // as a whole.
            if (!value.IsDocument || value.AsDocument.Count == 0 || !value.AsDocument.Keys.All(key => key.StartsWith('$')))
            {
                equalsTo[field] = value;
                continue;
            }

            foreach (var (op, operand) in value.AsDocument)
            {
                switch (op)
                {
                    case "$eq": equalsTo[field] = operand; break;
                    case "$ne": notEqualsTo[field] = operand; break;
                    case "$exists": (operand.AsBoolean ? exists : missing).Add(field); break;
                    case "$type": types[field] = operand.AsString; break;
                    default: throw new System.FormatException($"Unknown store query operator '{op}' on '{field}'.");
                }
            }
        }

        return query with { EqualsTo = equalsTo, NotEqualsTo = notEqualsTo, Exists = exists, Missing = missing, Types = types };
    }
}
