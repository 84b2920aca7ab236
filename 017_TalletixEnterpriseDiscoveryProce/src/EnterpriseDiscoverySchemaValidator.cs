/*
 * Checks a discovery stage's work input, and each output record, against the input and output
 * schema files listed in the revision's exact closure. TryCreate verifies both files by path,
 * kind, length and SHA-256 and requires an object input and an array output. It vets them with
 * Supported and compiles the input schema and the output's items subschema. The hash of the work
 * input is fixed at creation. ValidateInput therefore accepts only a binding that hashes the same,
 * while ValidateRecord and ValidateCompleteCount check each result record and the final count.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Talletix.Semantics.Execution;
using Talletix.Semantics.WorkspaceRevisions;
using Json.Schema;

namespace Talletix.Enterprise.DiscoveryProcessing;

public sealed class EnterpriseDiscoverySchemaValidator
{
    public const int MaximumSchemaBytes = 65_536;
    /// <summary>
    /// These are the compiled input schema and the compiled items subschema. The output's array
    /// count keywords are kept separately as the two bounds.
    /// </summary>
    private readonly JsonSchema _input; private readonly JsonSchema _item;
    private readonly long _minimumItems; private readonly long? _maximumItems;
    public string WorkInputSha256 { get; }

    private EnterpriseDiscoverySchemaValidator(string workInputSha256, JsonSchema input, JsonSchema item, long minimum, long? maximum)
    { WorkInputSha256 = workInputSha256; _input = input; _item = item; _minimumItems = minimum; _maximumItems = maximum; }

    public static bool TryCreate(EnterpriseDiscoveryWorkBinding work, WorkspaceDiscoveryRevisionStageRecord stage,
        WorkspaceRevisionExactClosure closure, ReadOnlyMemory<byte> inputSchemaBytes, ReadOnlyMemory<byte> outputSchemaBytes,
        out EnterpriseDiscoverySchemaValidator validator)
    {
        validator = null!;
        // Both byte arrays must match their closure entries before parsing. Input and items are
        // vetted as roots without handoff, which refuses pattern and if/then/else. The output is
        // also vetted, which walks items again as a non-root node.
        if (!EnterpriseDiscoveryWorkContract.MatchesClosure(work, stage, closure) ||
            !VerifyArtifact(stage.Stage.Definition.CatalogEntry.InputSchemaPath, inputSchemaBytes, closure) ||
            !VerifyArtifact(stage.Stage.Definition.CatalogEntry.OutputSchemaPath, outputSchemaBytes, closure) ||
            !Read(inputSchemaBytes, out var input) || !Read(outputSchemaBytes, out var output) ||
            !input.TryGetProperty("type", out var inputType) || inputType.ValueKind is not JsonValueKind.String || inputType.GetString() is not "object" ||
            !output.TryGetProperty("type", out var outputType) || outputType.ValueKind is not JsonValueKind.String || outputType.GetString() is not "array" ||
            !output.TryGetProperty("items", out var items) || !Supported(input, root: true) || !Supported(items, root: true) ||
            output.EnumerateObject().Any(property => property.Name is not ("$schema" or "$id" or "title" or "items" or "description" or "$comment" or "minItems" or "maxItems" or "type")) ||
            !Supported(output, root: true)) return false;
        var minimum = output.TryGetProperty("minItems", out var minimumNode) ? minimumNode.GetInt64() : 0L;
        long? maximum = output.TryGetProperty("maxItems", out var maximumNode) ? maximumNode.GetInt64() : null;
        // A null maxItems makes this comparison false, so only an explicit maxItems below minItems
        // is refused.
        if (maximum < minimum) return false;
        try
        {
            // No custom pattern keyword is registered because pattern cannot pass Supported
            // without handoff. The fetch hook throws, so an external reference ends in the catch.
            var options = new BuildOptions { SchemaRegistry = new SchemaRegistry { Fetch = static (_, _) => throw new JsonSchemaException("External discovery schema resolution is disabled.") } };
            var inputSchema = JsonSchema.FromText(input.GetRawText(), options, new Uri($"https://talletix.invalid/discovery/input/{work.StageArtifactSha256}"));
            var itemSchema = JsonSchema.FromText(items.GetRawText(), options, new Uri($"https://talletix.invalid/discovery/item/{work.StageArtifactSha256}"));
            // ValidateInput recomputes this hash and compares it, so this validator rejects any
            // other work binding.
            validator = new EnterpriseDiscoverySchemaValidator(EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(work), inputSchema, itemSchema, minimum, maximum);
            return true;
        }
        catch (Exception error) when (error is JsonSchemaException or ArgumentException or InvalidOperationException or RegexMatchTimeoutException) { return false; }
    }

    public bool ValidateInput(EnterpriseDiscoveryWorkBinding work) =>
        work is { IsValid: true } && EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(work) == WorkInputSha256 && Evaluate(_input, work.SourceInput);

    public bool ValidateRecord(ReadOnlyMemory<byte> bytes) =>
        EnterpriseDiscoveryResultContract.TryReadRecord(bytes, out var record) && Evaluate(_item, record);

    public bool ValidateCompleteCount(long count) => count >= _minimumItems && (!_maximumItems.HasValue || count <= _maximumItems.Value);

    private static bool Evaluate(JsonSchema schema, JsonElement value)
    {
        // Flag output reports only validity. RequireFormatValidation makes the allowed formats
        // reject bad values. Library exceptions, regex timeouts among them, count as invalid.
        try { return schema.Evaluate(value, new EvaluationOptions { OutputFormat = OutputFormat.Flag, RequireFormatValidation = true }).IsValid; }
        catch (Exception error) when (error is JsonSchemaException or ArgumentException or InvalidOperationException or RegexMatchTimeoutException) { return false; }
    }
    private static bool Read(ReadOnlyMemory<byte> bytes, out JsonElement schema) =>
        EnterpriseDocumentJson.TryReadObject(bytes, MaximumSchemaBytes, 24, 8_192, 8_192, 128, 128, out schema);

    /// <summary>
    /// Walks a schema against an allow-list, and any keyword not named below rejects the whole
    /// schema. The handoff flag unlocks if/then/else and pattern for the payload validator.
    /// </summary>
    internal static bool Supported(JsonElement schema, bool root, bool handoff = false)
    {
        // A single counter is shared by every recursive call, so the 2,048-node cap covers the
        // whole tree and not each branch.
        var visits = 0;
        bool Visit(JsonElement node, int depth, bool isRoot = false)
        {
            // The root is at depth 0, and each nested subschema adds one, so a subschema 17 levels
            // down fails.
            if (++visits > 2_048 || depth > 16) return false;
            switch (node.ValueKind)
            {
                // Boolean subschemas such as additionalProperties: false are allowed, but a
                // boolean root is not. Every other non-object node is refused.
                case JsonValueKind.True or JsonValueKind.False:
                    return !isRoot;
                case not JsonValueKind.Object:
                    return false;
            }
            foreach (var property in node.EnumerateObject())
            {
                var value = property.Value;
                switch (property.Name)
                {
                    // $schema and $id may appear only at the root, and $schema must name the draft
                    // 2020-12 meta-schema.
                    case "$schema": if (!isRoot || value.ValueKind is not JsonValueKind.String || value.GetString() is not "https://json-schema.org/draft/2020-12/schema") return false; continue;
                    case "$id":
                        if (!isRoot || value.ValueKind is not JsonValueKind.String) return false; continue;
                    case "title" or "description" or "$comment":
                        if (value.ValueKind is not JsonValueKind.String) return false; continue;
                    case "type":
                        // A type array needs 1 to 7 entries, and each entry must be a name that
                        // IsTypeName accepts.
                        if (value.ValueKind is JsonValueKind.Array)
                        {
                            var length = value.GetArrayLength();
                            if (length is < 1 or > 7 || value.EnumerateArray().Any(static item => !IsTypeName(item))) return false;
                        }
                        else if (!IsTypeName(value)) return false;
                        continue;
                    case "properties":
                        // Each property's subschema is visited one level deeper.
                        if (value.ValueKind is not JsonValueKind.Object || value.EnumerateObject().Any(item => !Visit(item.Value, depth + 1))) return false; continue;
                    case "not" or "items":
                        if (!Visit(value, depth + 1)) return false; continue;
                    case "then" or "else" or "if":
                        if (!handoff || !Visit(value, depth + 1)) return false; continue;
                    case "pattern":
                        if (!handoff || value.ValueKind is not JsonValueKind.String || value.GetString()!.Length > 256) return false; continue;
                    case "anyOf" or "allOf" or "oneOf":
                        // A combinator needs an array of 1 to 16 subschemas, and each one is
                        // visited.
                        if (value.ValueKind is not JsonValueKind.Array || value.GetArrayLength() is < 1 or > 16 || value.EnumerateArray().Any(item => !Visit(item, depth + 1))) return false; continue;
                    case "additionalProperties":
                        if (!Visit(value, depth + 1)) return false; continue;
                    case "required":
                        // The names must be strings with no ordinal duplicates. ["a","a"] has 1
                        // distinct name against a length of 2, so it fails.
                        if (value.ValueKind is not JsonValueKind.Array || value.EnumerateArray().Any(static item => item.ValueKind is not JsonValueKind.String) || value.EnumerateArray().Select(static item => item.GetString()!).Distinct(StringComparer.Ordinal).Count() != value.GetArrayLength()) return false; continue;
                    case "enum":
                        // enum must be non-empty, and, like const, it may hold only scalar values.
                        if (value.ValueKind is not JsonValueKind.Array || value.GetArrayLength() < 1 || value.EnumerateArray().Any(static item => item.ValueKind is JsonValueKind.Object or JsonValueKind.Array)) return false; continue;
                    case "const":
                        if (value.ValueKind is JsonValueKind.Object or JsonValueKind.Array) return false; continue;
                    case "minItems" or "maxItems" or "minLength" or "maxLength" or "minProperties" or "maxProperties":
                        // The value must be a non-negative integer that fits in a long. 3 passes,
                        // while 2.5 and -1 fail.
                        if (value.ValueKind is not JsonValueKind.Number || !value.TryGetInt64(out var integer) || integer < 0) return false; continue;
                    case "minimum" or "maximum" or "multipleOf" or "exclusiveMinimum" or "exclusiveMaximum":
                        // The value must be a finite number, and multipleOf must also be positive,
                        // so 0 is refused.
                        if (value.ValueKind is not JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number) || (property.Name is "multipleOf" && number <= 0)) return false; continue;
                    case "uniqueItems":
                        if (value.ValueKind is not JsonValueKind.True and not JsonValueKind.False) return false; continue;
                    case "format":
                        if (value.ValueKind is not JsonValueKind.String || value.GetString() is not ("uri" or "date" or "date-time" or "uuid")) return false; continue;
                    // Unlisted keywords such as $ref, $defs or prefixItems reject the schema.
                    default: return false;
                }
            }
            return true;
        }
        return Visit(schema, 0, root);
    }
    private static bool VerifyArtifact(string path, ReadOnlyMemory<byte> bytes, WorkspaceRevisionExactClosure closure)
    {
        var entry = closure.Entries.SingleOrDefault(entry => entry.Path == path);
        // The artifact must be a schema entry of 1 to 65,536 bytes whose recorded length and
        // SHA-256 equal those of the supplied bytes.
        return entry is not null && entry.DeployableKind is "schema" && bytes.Length is > 0 and <= MaximumSchemaBytes && entry.ContentLength == bytes.Length &&
               entry.ContentSha256 == WorkspaceRevisionHash.Sha256(bytes.Span);
    }
    /// <summary>
    /// The match is case-sensitive and accepts only the seven draft type names.
    /// </summary>
    internal static bool IsTypeName(JsonElement value) =>
        value.ValueKind is JsonValueKind.String && value.GetString() is "object" or "string" or "number" or "array" or "integer" or "boolean" or "null";
}
