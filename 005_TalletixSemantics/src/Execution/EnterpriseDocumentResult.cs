/*
 * Defines the acceptance and stored-result records for enterprise document results, a repository
 * that accepts and stores nothing, and a policy that admits only a small, bounded subset of JSON
 * Schema. The records derive their validity from the receipt: a stored result is valid only if its
 * bytes still match the receipt's outcome and digest. The schema check first collects `$defs`,
 * then walks the schema recursively with shared limits on visits, depth and counts, rejecting any
 * keyword it does not recognise.
 */
using System.Text.Json;
using Talletix.Semantics.Audit;
using Talletix.Semantics.Catalog;

namespace Talletix.Semantics.Execution;

public sealed record EnterpriseDocumentResultAcceptance(
    string Status,
    EnterpriseDocumentResultReceipt? Receipt = null)
{
    /// <summary>
    /// Both conditions must hold: a replay counts as accepted only with a receipt that reports
    /// itself valid, and JsonIgnore keeps this derived flag out of serialized output.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Accepted => Status is "accepted" or "replayed" && Receipt?.IsValid == true;
}

public sealed record EnterpriseDocumentAcceptedResult(
    EnterpriseDocumentResultReceipt Receipt,
    byte[] RecordUtf8)
{
    /// <summary>
    /// Rechecks the stored bytes against the receipt's outcome and recomputes the digest from work,
    /// outcome and bytes, so bytes changed after the receipt was issued make the result invalid.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsValid => Receipt?.IsValid == true
        && RecordUtf8 is not null
        && EnterpriseDocumentResultContract.ValidRecord(Receipt.Outcome, RecordUtf8)
        && Receipt.ResultDigest == EnterpriseDocumentResultContract.Digest(Receipt.Work, Receipt.Outcome, RecordUtf8);
    /// <summary>
    /// Keeps the record bytes out of logs and string formatting.
    /// </summary>
    public override string ToString() => "Enterprise document accepted result (content omitted)";
}

/// <summary>
/// Reports itself unconfigured, answers every submission with status "unavailable" and no receipt
/// (so Accepted is false), and every read with null.
/// </summary>
public sealed class UnavailableEnterpriseDocumentResultRepository : IEnterpriseDocumentResultRepository
{
    public bool IsConfigured => false;
    public Task<EnterpriseDocumentResultAcceptance> AcceptDocumentResultAsync(
        EnterpriseDocumentResultSubmission request,
        byte[] verifiedSchemaUtf8,
        OperationalAuditMutationContext audit,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(new EnterpriseDocumentResultAcceptance("unavailable"));

    public Task<EnterpriseDocumentAcceptedResult?> ReadDocumentResultAsync(
        WorkspaceRevisionKey key,
        string campaignId,
        string workUnitId,
        CancellationToken cancellationToken = default) => Task.FromResult<EnterpriseDocumentAcceptedResult?>(null);
}

public static class EnterpriseDocumentSchemaPolicy
{
    public static bool IsSupported(JsonElement root)
    {
        if (root.ValueKind is not JsonValueKind.Object) return false;
        var definitions = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Definitions are gathered before the walk so a `$ref` can resolve to any entry wherever
        // it appears; more than 128 entries, a name failing IsIdentity, or a repeated name (TryAdd
        // fails) rejects the schema.
        if (root.TryGetProperty("$defs", out var inlineDefinitions))
        {
            if (inlineDefinitions.ValueKind is not JsonValueKind.Object || inlineDefinitions.EnumerateObject().Count() > 128) return false;
            foreach (var property in inlineDefinitions.EnumerateObject())
                if (!EnterpriseDocumentProcessingContract.IsIdentity(property.Name, 128) || !definitions.TryAdd(property.Name, property.Value)) return false;
        }
        // The counter is captured by the local function, so the 2048 limit covers the whole walk,
        // including every re-expansion of a shared definition through `$ref`.
        var visits = 0;
        return Supported(root, 0, new HashSet<string>(StringComparer.Ordinal), isRoot: true);

        bool Supported(JsonElement schema, int depth, HashSet<string> active, bool isRoot = false)
        {
            // The root is depth 0, so anything nested more than 16 levels below it fails.
            if (++visits > 2048 || depth > 16 || schema.ValueKind is not JsonValueKind.Object) return false;
            foreach (var property in schema.EnumerateObject())
            {
                var value = property.Value;
                // A keyword whose `when` guard fails falls through to default, so an unknown
                // keyword and a known keyword with the wrong value shape are both rejected.
                switch (property.Name)
                {
                    // Only the 2020-12 draft meta-schema identifier is accepted, and only at the
                    // root.
                    case "$schema" when isRoot && value.ValueKind is JsonValueKind.String && value.GetString() is "https://json-schema.org/draft/2020-12/schema": break;
                    case "$id" when isRoot && value.ValueKind is JsonValueKind.String: break;
                    // Each definition is checked with a fresh path set seeded with its own name,
                    // so a definition that refers back to itself is treated as a cycle.
                    case "$defs" when isRoot:
                        foreach (var definition in definitions)
                            if (!Supported(definition.Value, depth + 1, new(StringComparer.Ordinal)
                            {
                                definition.Key
                            }))
                                return false;
                        break;
                    case "$ref" when value.ValueKind is JsonValueKind.String:
                        var referenced = value.GetString()!;
                        if (!referenced.StartsWith("#/$defs/", StringComparison.Ordinal)) return false;
                        var name = referenced[8..];
                        // `active` holds the definitions on the current path; adding a name
                        // already present means a cycle. For "#/$defs/node", name is "node".
                        // Removing it afterwards lets sibling branches refer to the same
                        // definition.
                        if (!definitions.TryGetValue(name, out var target) || !active.Add(name)) return false;
                        if (!Supported(target, depth + 1, active)) return false;
                        active.Remove(name);
                        break;
                    case "title" or "description" or "$comment" when value.ValueKind is JsonValueKind.String: break;
                    // An array form needs 1 to 7 entries, each a recognised type name.
                    case "type" when value.ValueKind is JsonValueKind.Array && value.GetArrayLength() is >= 1 and <= 7 && value.EnumerateArray().All(static item => ValidType(item)): break;
                    case "type" when ValidType(value): break;
                    case "properties" when value.ValueKind is JsonValueKind.Object && value.EnumerateObject().Count() <= 128:
                        foreach (var item in value.EnumerateObject()) if (!Supported(item.Value, depth + 1, active)) return false;
                        break;
                    // `items` must be a single schema object; the recursive check runs inside the
                    // guard, so failure lands in default.
                    case "items" when Supported(value, depth + 1, active): break;
                    case "required" when value.ValueKind is JsonValueKind.Array && value.GetArrayLength() <= 128 && value.EnumerateArray().All(static item => item.ValueKind is JsonValueKind.String): break;
                    case "enum" when value.ValueKind is JsonValueKind.Array && value.GetArrayLength() is >= 1 and <= 128 && value.EnumerateArray().All(static item => item.ValueKind is not JsonValueKind.Object and not JsonValueKind.Array): break;
                    case "const" when value.ValueKind is not JsonValueKind.Object and not JsonValueKind.Array: break;
                    case "uniqueItems" or "additionalProperties" when value.ValueKind is JsonValueKind.True or JsonValueKind.False: break;
                    // Counts must fit Int32 and lie between 0 and 2,097,152.
                    case "minItems" or "maxItems" or "minLength" or "maxLength" or "minProperties" or "maxProperties" when value.ValueKind is JsonValueKind.Number && value.TryGetInt32(out var integer) && integer is >= 0 and <= 1 << 21: break;
                    case "minimum" or "maximum" or "exclusiveMinimum" or "exclusiveMaximum" when value.ValueKind is JsonValueKind.Number && value.TryGetDouble(out var real) && double.IsFinite(real): break;
                    case "format" when value.ValueKind is JsonValueKind.String && value.GetString() is "date" or "uri": break;
                    case "pattern" when (value.ValueKind is JsonValueKind.String && IsBoundedPattern(value.GetString()!)): break;
                    default: return false;
                }
            }
            return true;
        }
    }

    private static bool ValidType(JsonElement value) => value.ValueKind is JsonValueKind.String && value.GetString() is "object" or "string" or "number" or "array" or "integer" or "boolean" or "null";

    // A small eight-class structural grammar with exact or bounded {min,max} counts.
    private static bool IsBoundedPattern(string pattern)
    {
        // The pattern must be anchored at both ends; "^[a]$" is the shortest accepted form, at 5
        // characters.
        if (pattern.Length is < 5 or > 256 || pattern[0] is not '^' || pattern[^1] is not '$') return false;
        var index = 1;
        var classes = 0;
        var optional = 0;
        var length = 0;
        while (index < pattern.Length - 1)
        {
            // Every unit must begin with a bracketed class, so anything outside brackets is
            // rejected, and at most 8 classes are allowed.
            if (++classes > 8 || pattern[index++] is not '[') return false;
            var start = index;
            while (index < pattern.Length - 1 && pattern[index] is not ']')
            {
                var character = pattern[index++];
                if (!char.IsAsciiLetterOrDigit(character) && character is not ('-' or '.' or '_' or ':')) return false;
            }
            // Rejects an empty class and a class that reaches the final `$` without closing.
            if (index == start || index >= pattern.Length - 1 || pattern[index++] is not ']') return false;
            var repeat = 1;
            // Reading here is in range because at most the trailing `$` remains.
            if (pattern[index] is '{')
            {
                var closing = pattern.IndexOf('}', ++index);
                // The text between braces is at most 9 characters, for example "1000,1024".
                if (closing < 0 || closing - index > 9) return false;
                var parts = pattern[index..closing].Split(',');
                // Only an exact {n} or an inclusive {min,max} is accepted, with at most four digits per bound.
                if (parts.Length is < 1 or > 2 || parts.Any(static piece => piece.Length is < 1 or > 4 || !piece.All(char.IsAsciiDigit))
                    || !int.TryParse(parts[0], out var minimum) || !int.TryParse(parts[^1], out repeat)
                    || minimum < 0 || repeat < Math.Max(1, minimum) || repeat > 1024) return false;
                // Only one class may have a variable count.
                if (minimum != repeat && ++optional > 1) return false;
                index = closing + 1;
            }
            // Adds each class's maximum count; for "^[a-z]{2,4}[0-9]{3}$" the total is 4 + 3 = 7,
            // within 4096.
            if ((length += repeat) > 4096) return false;
        }
        // Accepts only when the last class ends right before the closing `$`.
        return index == pattern.Length - 1;
    }
}
