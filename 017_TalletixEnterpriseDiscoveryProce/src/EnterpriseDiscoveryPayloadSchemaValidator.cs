/*
 * Checks the records of a pipeline stage's payload against a schema file whose path, kind, length
 * and SHA-256 must match the stage's pipeline binding. TryCreate accepts only an array schema with
 * a small set of top-level keywords, vets it with EnterpriseDiscoverySchemaValidator.Supported in
 * handoff mode, and compiles only its items subschema. ValidateRecord then checks each record
 * against that subschema, and ValidateCompleteCount checks the final total against minItems and
 * maxItems.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Talletix.Semantics.Execution;
using Talletix.Semantics.WorkspaceAuthoring;
using Talletix.Semantics.WorkspaceRevisions;
using Json.Schema;
using Json.Schema.Keywords;

namespace Talletix.Enterprise.DiscoveryProcessing;

public sealed class EnterpriseDiscoveryPayloadSchemaValidator
{
    private readonly JsonSchema _item;
    private readonly long _minimum;
    private readonly long? _maximum;

    /// <summary>
    /// Overrides the pattern keyword so that each pattern compiles with ECMAScript syntax,
    /// invariant culture and a 50 ms match timeout. A timed-out match raises
    /// RegexMatchTimeoutException, which both callers below catch.
    /// </summary>
    private sealed class BoundedPatternKeyword : PatternKeyword
    {
        public override object ValidateKeywordValue(JsonElement value)
        {
            return new Regex(value.GetString()!, RegexOptions.ECMAScript | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(50));
        }
    }
    private EnterpriseDiscoveryPayloadSchemaValidator(JsonSchema item, long minimum, long? maximum) { _item = item; _minimum = minimum; _maximum = maximum; }

    public static bool TryCreate(EnterpriseDiscoveryWorkBinding work, WorkspaceDiscoveryRevisionStageRecord stage, ReadOnlyMemory<byte> bytes, out EnterpriseDiscoveryPayloadSchemaValidator validator)
    {
        validator = null!;
        if (!EnterpriseDiscoveryWorkContract.MatchesStage(work, stage) || stage.Stage.Pipeline is not { } binding) return false;
        var dependency = binding.SourceFiles.SingleOrDefault(file => file.Path == binding.Plan.PayloadSchemaPath);
        // The schema must be a single entry with no dependencies, and its length and hash must
        // equal the supplied bytes. Handoff mode also allows pattern and if/then/else. Supported
        // walks the whole root, so items is vetted as well.
        if (dependency is null || dependency.Kind is not "schema" || dependency.Dependencies.Count is not 0 || bytes.Length != dependency.Length ||
            WorkspaceRevisionHash.Sha256(bytes.Span) != dependency.ContentSha256 || !EnterpriseDocumentJson.TryReadObject(bytes, 65_536, 24, 8192, 8192, 128, 128, out var root) ||
            !root.TryGetProperty("type", out var rootType) || rootType.ValueKind is not JsonValueKind.String || rootType.GetString() is not "array" ||
            !root.TryGetProperty("items", out var items) ||
            root.EnumerateObject().Any(property => property.Name is not ("$schema" or "$id" or "title" or "items" or "description" or "$comment" or "minItems" or "maxItems" or "type")) ||
            !EnterpriseDiscoverySchemaValidator.Supported(root, root: true, handoff: true)) return false;
        // Supported has already rejected non-integer and negative counts, so GetInt64 cannot fail
        // here. A missing minItems counts as 0.
        var minimum = root.TryGetProperty("minItems", out var minimumNode) ? minimumNode.GetInt64() : 0L;
        long? maximum = root.TryGetProperty("maxItems", out var maximumNode) ? maximumNode.GetInt64() : null;
        // If maxItems is absent, the comparison null < minimum is false and creation goes on.
        // minItems 3 with maxItems 2 is refused.
        if (maximum < minimum) return false;
        try
        {
            var options = new BuildOptions { Dialect = Dialect.Draft202012.With(add: [new BoundedPatternKeyword()]), SchemaRegistry = new SchemaRegistry { Fetch = static (_, _) => throw new JsonSchemaException("External schema resolution is disabled.") } };
            validator = new(JsonSchema.FromText(items.GetRawText(), options, new Uri($"https://talletix.invalid/discovery/payload/{dependency.ContentSha256}")), minimum, maximum);
            return true;
        }
        catch (Exception error) when (error is JsonSchemaException or ArgumentException or InvalidOperationException or RegexMatchTimeoutException) { return false; }
    }

    public bool ValidateRecord(JsonElement record)
    {
        // The record is re-encoded as UTF-8 and must pass the result contract's reader before the
        // schema is evaluated.
        if (!EnterpriseDiscoveryResultContract.TryReadRecord(System.Text.Encoding.UTF8.GetBytes(record.GetRawText()), out _)) return false;
        try { return _item.Evaluate(record, new EvaluationOptions { OutputFormat = OutputFormat.Flag, RequireFormatValidation = true }).IsValid; }
        catch (Exception error) when (error is JsonSchemaException or ArgumentException or InvalidOperationException or RegexMatchTimeoutException) { return false; }
    }

    /// <summary>
    /// The bounds are inclusive. With minItems 2 and maxItems 5, a count of 5 passes and a count of
    /// 6 fails.
    /// </summary>
    public bool ValidateCompleteCount(long count) => count >= _minimum && (!_maximum.HasValue || count <= _maximum.Value);
}
