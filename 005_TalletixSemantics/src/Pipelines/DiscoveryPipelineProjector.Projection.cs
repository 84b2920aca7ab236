/*
 * Turns one selected, error-free generated pipeline into a DiscoveryPipelinePlan. The pipeline
 * must have exactly five stages in the fixed order source, extractor, validator, mapper, queue,
 * and any unexpected member, stage field or rule property is rejected with the same exception.
 * Compile checks that shape, normalizes the validator and mapper rules, and stores a hash of the
 * serialized pipeline in the plan. Write and Read exchange canonical plan bytes, and Read accepts
 * only bytes that Write reproduces exactly, which keeps Identity stable. MapPage runs a plan's
 * rules over one bounded page of records and returns canonical records with ordinals and optional
 * dedupe keys.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talletix.Semantics.Execution;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Pipelines;

/// <summary>
/// Projects one already selected pipeline into a bounded runtime plan without
/// evaluating user code or changing validation/mapping rule meaning.
/// </summary>
public static class DiscoveryPipelineProjector
{
    /// <summary>
    /// Size bound passed to every TryReadObject call here; it covers the serialized pipeline in
    /// Compile and the plan bytes in Write and Read.
    /// </summary>
    public const int MaximumPlanBytes = 262144;
    /// <summary>
    /// Upper bound on records in one MapPage call; it is also passed to the mapper options.
    /// </summary>
    public const int MaximumPageRecords = 128;

    /// <summary>
    /// Shared by serialization and deserialization; MaxDepth 32 matches the depth argument given to
    /// TryReadObject, and Disallow makes Deserialize throw JsonException on unknown properties,
    /// which Read turns into Invalid.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 32,
        // Reject unknown operational plan members.
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// Compiles only selected parser facts. The caller is responsible for hashing
    /// the exact source files and running generated/metadata contract checks.
    /// </summary>
    public static DiscoveryPipelinePlan Compile(
        GeneratedPipelineProjection projection,
        string extractorId,
        string discoverySchemaPath)
    {
        // The null-conditional read sends a null projection to the same Invalid path instead of a
        // NullReferenceException; a null Stages makes the count test true and is rejected, while
        // null ExtensionData passes.
        PipelineDefinition? pipeline = projection?.Pipeline;
        if (pipeline is null ||
            !projection!.Selected ||
            projection.Issues.Any(issue => issue.Severity == PipelineDiagnosticSeverity.Error) ||
            projection.Diagnostic.ExtractorId != extractorId ||
            pipeline.Stages?.Count != 5 ||
            pipeline.ExtensionData?.Count > 0)
            throw Invalid();

        // These bytes are hashed into the plan below, so the plan's source hash follows the
        // serialized pipeline model rather than the raw source text.
        byte[] exactBytes = JsonSerializer.SerializeToUtf8Bytes(pipeline, JsonOptions);
        // Besides the bounds check, any ordinal occurrence of the character pair "${" anywhere in
        // the serialized pipeline rejects it.
        if (!EnterpriseDocumentJson.TryReadObject(exactBytes, MaximumPlanBytes,
            32, 32768,
            8192, 512, 512,
            out _) || Encoding.UTF8.GetString(exactBytes).Contains("${",
            StringComparison.Ordinal))
            throw Invalid();

        // Runtime order is fixed; imported labels may improve presentation but never
        // create an arbitrary execution system from author-controlled strings.
        string[] kinds = ["source", "extractor", "validator", "mapper", "queue"];
        // Stages.Count is already known to be 5, so each index lines up with the expected kind.
        for (int index = 0; index < kinds.Length; index++)
        {
            var stage = pipeline.Stages[index];
            // Each position may carry only its own fields: extractor id at 1, validation and
            // schema at 2, mapper and input at 3, destination at 4, output at 0 or 3. Schemas,
            // queue, collection, index and target fields and extension data are refused at every
            // position.
            if (stage is null || stage.Kind != kinds[index] ||
                stage.ExtensionData?.Count > 0 ||
                stage.InputSchema is not null ||
                stage.OutputSchema is not null ||
                stage.PayloadSchema is not null ||
                stage.QueueName is not null ||
                stage.Queue is not null ||
                stage.Collection is not null ||
                stage.CollectionName is not null ||
                stage.Index is not null || stage.IndexName is not null ||
                stage.Target is not null || stage.TargetName is not null ||
                (index != 1 && stage.ExtractorId is not null) ||
                (index != 3 && (stage.Mapper is not null || stage.MapperId is not null)) ||
                (index != 2 && (stage.Validation is not null || stage.Schema is not null || stage.SchemaPath is not null)) ||
                (index != 4 && stage.DestinationId is not null) ||
                (index != 3 && stage.Input is not null) ||
                ((index is not 0 and not 3) && stage.Output is not null))
                throw Invalid();
            WorkspaceRevisionText.RequireIdentity(stage.Id, 256);
        }
        // Workflow and WorkflowName are alternatives; both may be set only if equal, and the plan
        // prefers WorkflowName.
        if (pipeline.WorkflowName is not null && pipeline.Workflow is not null &&
            pipeline.WorkflowName != pipeline.Workflow)
            throw Invalid();
        // Stage ids are compared case-insensitively, so "Map" and "map" count as duplicates and
        // fail the count of 5.
        if (pipeline.Stages.Select(stage => stage.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 5 ||
            pipeline.Stages[1].ExtractorId != extractorId)
            throw Invalid();

        var validator = pipeline.Stages[2];
        var mapper = pipeline.Stages[3];
        // Schema and SchemaPath are alternatives, with SchemaPath preferred. Because && binds
        // tighter than ||, the mismatch test applies only when both are set. The chosen schema and
        // the mapper's input endpoint must then equal discoverySchemaPath, and a missing mapper
        // input throws inside EndpointSchema.
        string? validatorSchema = validator.SchemaPath ?? validator.Schema;
        string? mapperInput = EndpointSchema(mapper.Input);
        if (validator.Schema is not null && validator.SchemaPath is not null &&
            validator.Schema != validator.SchemaPath ||
            validatorSchema != discoverySchemaPath || mapperInput != discoverySchemaPath)
            throw Invalid();
        // The closed vocabulary is checked before normalizing, so unknown rule keys fail here
        // instead of reaching the normalizer.
        RequireRuleVocabulary(validator.Validation, mapper.Mapper);

        var diagnostics = new List<PipelineDiagnostic>();
        // Any diagnostic from either normalizer rejects the projection, not only errors, as does a
        // null result.
        PipelineValidationRuleSet? validation = PipelineRuleNormalizer.NormalizeValidationRules(
            validator.Validation, pipeline.Id, 0, validator.Id, 2, diagnostics);
        PipelineMapperDefinition? mapperRules = PipelineRuleNormalizer.NormalizeMapper(
            mapper.Mapper, pipeline.Id, 0, mapper.Id, 3, diagnostics);
        if (diagnostics.Count != 0 || validation is null || mapperRules is null)
            throw Invalid();

        // The source output and mapper output both go through EndpointSchema, so each must declare
        // a canonical string schema; Validate then checks the finished plan before it is returned.
        var plan = new DiscoveryPipelinePlan(
            1, pipeline.Id, projection.Diagnostic.GeneratorId,
            extractorId, pipeline.Stages[4].DestinationId,
            pipeline.WorkflowName ?? pipeline.Workflow, EndpointSchema(pipeline.Stages[0].Output),
            discoverySchemaPath, EndpointSchema(mapper.Output),
            WorkspaceRevisionHash.Sha256(exactBytes), validation, mapperRules);
        plan.Validate();
        return plan;
    }

    public static byte[] Write(DiscoveryPipelinePlan plan)
    {
        // The bounds match Read's initial check, so any bytes Write returns pass that check.
        plan.Validate();
        byte[] bytes = EnterpriseDocumentJson.CanonicalBytes(JsonSerializer.SerializeToElement(plan, JsonOptions));
        if (!EnterpriseDocumentJson.TryReadObject(bytes, MaximumPlanBytes, 32,
            32768,
            65536,
            512, 512,
            out _)) throw Invalid();
        return bytes;
    }

    public static DiscoveryPipelinePlan Read(ReadOnlyMemory<byte> bytes)
    {
        // Size and shape are bounded before deserialization, so oversized input is refused before
        // any object is built.
        if (!EnterpriseDocumentJson.TryReadObject(bytes, MaximumPlanBytes, 32,
            32768,
            65536, 512, 512,
            out _)) throw Invalid();
        try
        {
            var plan = JsonSerializer.Deserialize<DiscoveryPipelinePlan>(bytes.Span, JsonOptions)
                ?? throw Invalid();
            // Round-trip equality accepts only the canonical form; different whitespace, key order
            // or number spelling produces other bytes and is rejected, so each plan has one
            // accepted encoding.
            if (!bytes.Span.SequenceEqual(Write(plan))) throw Invalid();
            return plan;
        }
        catch (Exception exception) when (exception
            is JsonException or ArgumentException or
            InvalidOperationException or NullReferenceException)
        {
            // Only the listed exception types are mapped to Invalid; others propagate unchanged.
            throw Invalid();
        }
    }

    /// <summary>
    /// Write validates and canonicalizes first, so the identity equals the hash of the exact bytes
    /// Read would accept for the same plan.
    /// </summary>
    public static string Identity(DiscoveryPipelinePlan plan) =>
        WorkspaceRevisionHash.Sha256(Write(plan));

    /// <summary>
    /// Executes only the parser-selected validators/mapper and retains parser-
    /// selected dedupe lineage. It does not create identities, invoke users code,
    /// navigate, schedule, or persist a partial unit.
    /// </summary>
    public static DiscoveryPipelineMappedPage MapPage(
        DiscoveryPipelinePlan plan,
        long firstOrdinal,
        IReadOnlyList<JsonElement> records)
    {
        // Computing the identity first rejects an invalid plan before any record is touched. The
        // bound firstOrdinal <= long.MaxValue - Count keeps firstOrdinal + index from overflowing:
        // long.MaxValue - 1 with 2 records is rejected.
        string identity = Identity(plan);
        // Do not enumerate a caller-controlled list before page bounds are known.
        if (firstOrdinal < 0 || records is null ||
            records.Count is < 1 or > MaximumPageRecords ||
            firstOrdinal > long.MaxValue - records.Count)
            throw Invalid();
        // Each record must pass the discovery result contract on its own before the page is
        // validated as a whole.
        foreach (JsonElement record in records)
            if (!EnterpriseDiscoveryResultContract.TryReadRecord(
                System.Text.Encoding.UTF8.GetBytes(record.GetRawText()), out _))
                throw Invalid();
        // The records become a single JSON array, the root that both the validator and the mapper
        // read.
        JsonElement root = JsonSerializer.SerializeToElement(records, (JsonSerializerOptions?)null);
        PipelineValidationRuleExecutionResult validation = PipelineValidationRuleExecutor.Execute(
            plan.Validation with { MinItems = null },
            root, new PipelineValidationRuleExecutionOptions(524288, 256));
        // The page fails if the validator did not see every record or stopped early.
        if (!validation.Valid || validation.Truncated || validation.ItemCount != records.Count)
            throw Invalid();
        // Batch-level minimums belong to the writer under test, not to a streamed
        // page of earlier records; required and URL item rules remain enforced.
        PipelineMapperExecutionResult mapped = PipelineMapperExecutor.Execute(plan.Mapper, root,
            new PipelineMapperExecutionOptions(524288, 1048576, MaximumPageRecords, 256, true));
        // The mapper must return an array with exactly one output per input, so output[index]
        // pairs with records[index] below.
        if (!mapped.Valid || mapped.Truncated || mapped.InputItemCount != records.Count ||
            mapped.OutputItemCount != records.Count || mapped.Output is not { ValueKind: JsonValueKind.Array } output ||
            output.GetArrayLength() != records.Count)
            throw Invalid();
        var mappedRecords = new List<DiscoveryPipelineMappedRecord>(records.Count);
        for (int index = 0; index < records.Count; index++)
        {
            // Each mapped item is re-checked against the result contract, and the canonical
            // element it yields is what gets stored.
            if (!EnterpriseDiscoveryResultContract.TryReadRecord(
                System.Text.Encoding.UTF8.GetBytes(output[index].GetRawText()), out JsonElement canonical))
                throw Invalid();
            // The dedupe value comes from the original input record, not the mapped output, and is
            // upper-cased invariantly ("abc" becomes "ABC"); without a non-blank DedupeKey it
            // stays null.
            string dedupe = plan.Validation.ItemRules.DedupeKey is { } key && !string.IsNullOrWhiteSpace(key)
                ? records[index].GetProperty(key).ToString()!.ToUpperInvariant() : null!;
            // Ordinals continue from firstOrdinal: with firstOrdinal 10, the third record gets 12.
            mappedRecords.Add(new(firstOrdinal + index, canonical, dedupe));
        }
        return new(identity, firstOrdinal, mappedRecords);
    }

    /// <summary>
    /// Accepts only an object whose members are drawn from schema, type, collectionType and
    /// itemType, with a string schema that RequireCanonical accepts; null, other kinds or extra
    /// members throw.
    /// </summary>
    private static string EndpointSchema(JsonElement? value)
    {
        if (value is { ValueKind: JsonValueKind.Object } endpoint &&
            endpoint.EnumerateObject().All(item => item.Name is "schema" or "type" or
                "collectionType" or "itemType") &&
            endpoint.TryGetProperty("schema", out JsonElement path) &&
            path.ValueKind == JsonValueKind.String)
        {
            string result = path.GetString()!;
            WorkspaceRevisionPortablePath.RequireCanonical(result);
            return result;
        }
        throw Invalid();
    }

    /// <summary>
    /// Enforces a closed set of property names and the JSON kinds of selected values; only the
    /// mapper's rules array is required and must hold 1 to 256 entries.
    /// </summary>
    private static void RequireRuleVocabulary(JsonElement? validation, JsonElement? mapper)
    {
        if (validation is not { ValueKind: JsonValueKind.Object } rules ||
            mapper is not { ValueKind: JsonValueKind.Object } mapped)
            throw Invalid();
        RequireProperties(rules, "requiredFields", "minItems", "itemRules", "businessRules");
        if (rules.TryGetProperty("requiredFields", out JsonElement fields)) RequireStrings(fields);
        if (rules.TryGetProperty("itemRules", out JsonElement item))
        {
            RequireProperties(item, "requiredFields", "urlFields", "dedupeKey", "keyFields");
            foreach (string name in new[] { "requiredFields", "urlFields", "keyFields" })
                if (item.TryGetProperty(name, out JsonElement strings)) RequireStrings(strings);
            if (item.TryGetProperty("dedupeKey", out JsonElement key) &&
                key.ValueKind != JsonValueKind.String) throw Invalid();
        }
        RequireProperties(mapped, "version", "mode", "rules");
        if (!mapped.TryGetProperty("rules", out JsonElement mappings) ||
            mappings.ValueKind != JsonValueKind.Array || mappings.GetArrayLength() is < 1 or > 256)
            throw Invalid();
        foreach (JsonElement mapping in mappings.EnumerateArray())
        {
            RequireProperties(mapping, "to", "from", "constant", "default", "required", "type", "ruleType");
            foreach (string name in new[] { "to", "from", "type", "ruleType" })
                if (mapping.TryGetProperty(name, out JsonElement text) && text.ValueKind != JsonValueKind.String)
                    throw Invalid();
            if (mapping.TryGetProperty("required", out JsonElement required) &&
                required.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
                throw Invalid();
        }
    }

    /// <summary>
    /// Names are matched ordinally and case-sensitively; absent names are allowed, but a non-object
    /// value is rejected.
    /// </summary>
    private static void RequireProperties(JsonElement value, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object ||
            value.EnumerateObject().Any(item => !names.Contains(item.Name, StringComparer.Ordinal)))
            throw Invalid();
    }

    /// <summary>
    /// Requires an array of at most 256 elements, all strings; an empty array passes.
    /// </summary>
    private static void RequireStrings(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > 256 ||
            value.EnumerateArray().Any(item => item.ValueKind != JsonValueKind.String)) throw Invalid();
    }

    /// <summary>
    /// Every rejection in this class uses this one code and message, and callers throw the returned
    /// instance.
    /// </summary>
    internal static WorkspaceRevisionContractException Invalid() => new(
        "discovery-pipeline-invalid",
        "The exact discovery pipeline cannot be projected without changing validation or mapping meaning.");
}
