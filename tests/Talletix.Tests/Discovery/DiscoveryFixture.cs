/*
 * Builds one extractor stage whose schemas come from caller-supplied JSON, then derives a work
 * binding and an exact closure from the same bytes so that their hashes agree. The constructor
 * hashes four source files into a stage definition and serializes the stage. Only then does it add
 * the serialized stage as a fifth file before building the closure entries. The work binding pins
 * the stage's plan hash and the stage file's hash and length, and the closure pins the work's
 * input hash. MemoryResultSink applies the result contract's Begin, Append and Seal in that order,
 * moving its head only on accepted transitions.
 */
using System.Text;
using System.Text.Json;
using Talletix.Enterprise.DiscoveryProcessing;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.Execution;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.WorkspaceAuthoring;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Tests.Discovery;

/// <summary>
/// One signed discovery stage for an "api" extractor with its exact closure and the work bound to
/// both, built from the given input and output schema texts.
/// </summary>
internal sealed class DiscoveryFixture
{
    public const string ExtractorId = "acme.listings";
    public byte[] InputSchema { get; }
    public byte[] OutputSchema { get; }
    public WorkspaceDiscoveryRevisionStageRecord Stage { get; }
    public WorkspaceRevisionExactClosure Closure { get; }
    public EnterpriseDiscoveryWorkBinding Work { get; }

    public DiscoveryFixture(string outputSchema, string inputSchema = """{"type":"object","properties":{"q":{"type":"string"}},"required":["q"]}""")
    {
        InputSchema = Encoding.UTF8.GetBytes(inputSchema);
        OutputSchema = Encoding.UTF8.GetBytes(outputSchema);
        // Ordinal sorting fixes the path order, so the dependency files and the closure entries
        // come out in the same sequence on every run and under every culture.
        var contents = new SortedDictionary<string, (string Kind, byte[] Bytes)>(StringComparer.Ordinal)
        {
            ["extractors.json"] = ("extractor-manifest", Encoding.UTF8.GetBytes("""{"version":1}""")),
            ["extractors/listings.js"] = ("script-module", Encoding.UTF8.GetBytes("export async function run(){ return { items: [] }; }")),
            ["schemas/input.json"] = ("schema", InputSchema),
            ["schemas/output.json"] = ("schema", OutputSchema)
        };
        // Taken while the dictionary holds only the four source files, so the stage definition
        // never lists its own serialized form.
        var files = contents.Select(file => new WorkspaceDependencyFile(file.Key, file.Value.Kind,
            WorkspaceRevisionHash.Sha256(file.Value.Bytes), file.Value.Bytes.Length, [], true)).ToArray();
        var entry = new ExtractorCatalogEntry(ExtractorId, "Listings", true, true, "web", "extractors.json", null, "module",
            "javascript", "extractors/listings.js", "run", "schemas/input.json", "schemas/output.json",
            "talletix.extractorResult.v1", "api", ["example.com"], ["http.read"], []);
        var definition = new WorkspaceDiscoveryStageDefinition(entry, new string('c', 64), files, []);
        var key = new WorkspaceRevisionKey("tenant-1", "workspace-1", "revision-1");
        var stage = new WorkspaceDiscoveryRevisionStage(1, key, WorkspaceDiscoveryRevisionStageContract.ComputeIdentity(definition), definition);
        // The projected entry records the hash and length of exactly these serialized bytes, and
        // the same bytes are later stored in the closure, so the two agree.
        var stageBytes = WorkspaceDiscoveryRevisionStageContract.Write(stage);
        var projected = new WorkspaceRevisionProjectedEntry(WorkspaceDiscoveryRevisionStageContract.EntryPath(ExtractorId),
            WorkspaceDiscoveryRevisionStageContract.EntryKind, WorkspaceRevisionHash.Sha256(stageBytes), stageBytes.Length);
        Stage = new WorkspaceDiscoveryRevisionStageRecord(projected, stage);
        var root = new string('a', 64);
        // Clone copies the element out of the document, because a JsonElement is unusable once its
        // JsonDocument is disposed at the end of this using.
        using (var input = JsonDocument.Parse("""{"q":"shoes"}"""))
            Work = new EnterpriseDiscoveryWorkBinding(EnterpriseDiscoveryWorkContract.Operation, key, root, "campaign-1", "batch-1",
                "unit-1", ExtractorId, "api", "example.com", ["example.com"], stage.PlanSha256, projected.Sha256, projected.Length,
                input.RootElement.Clone());
        // Added after the work binding is built, so the closure also contains the stage file whose
        // hash and length the binding carries, unlike the stage definition.
        contents[projected.Path] = (projected.Kind, stageBytes);
        var entries = contents.Select(file =>
        {
            var sha = WorkspaceRevisionHash.Sha256(file.Value.Bytes);
            // Each file becomes its own standalone blob whose artifact hash and length equal the
            // content's, so there is one artifact per entry.
            return new WorkspaceRevisionClosureEntry(file.Key, file.Value.Kind, sha, file.Value.Bytes.Length,
                new WorkspaceRevisionArtifactDescriptor(WorkspaceRevisionArtifactKind.StandaloneBlob, sha, file.Value.Bytes.Length), -1);
        }).ToArray();
        // The work-input hash is computed from Work itself, so any binding that differs, even only
        // in its source input, no longer matches this closure.
        Closure = new WorkspaceRevisionExactClosure(root, EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(Work), entries,
            entries.Select(static item => item.ContentArtifact).ToArray());
    }

    /// <summary>
    /// Throws rather than returning null, so a test that needs a working validator fails at once
    /// when the schemas are refused.
    /// </summary>
    public EnterpriseDiscoverySchemaValidator Validator() =>
        EnterpriseDiscoverySchemaValidator.TryCreate(Work, Stage, Closure, InputSchema, OutputSchema, out var validator)
            ? validator : throw new InvalidOperationException("The fixture's schemas were refused.");

    /// <summary>The header an extractor returns alongside count records when it observed its whole source.</summary>
    public static byte[] Header(long count) => Encoding.UTF8.GetBytes(
        $$"""{"extractorId":"{{ExtractorId}}","ok":true,"status":"qualified","itemCount":{{count}},"traversalComplete":true,"truncated":false}""");
}

/// <summary>A result sink holding the stream in memory, advancing only as the result contract allows.</summary>
internal sealed class MemoryResultSink : IDiscoveryResultSink
{
    /// <summary>
    /// Null until BeginAsync runs; AppendAsync and SealAsync dereference it, so they may only be
    /// called after BeginAsync.
    /// </summary>
    public EnterpriseDiscoveryResultCheckpoint? Head { get; private set; }
    public List<EnterpriseDiscoveryResultBatch> Batches { get; } = [];

    /// <summary>
    /// ??= makes a second BeginAsync return the existing head instead of restarting the chain,
    /// whatever attempt number it is given.
    /// </summary>
    public Task<EnterpriseDiscoveryResultCheckpoint> BeginAsync(EnterpriseDiscoverySchemaValidator schema, int attempt, CancellationToken token = default) =>
        Task.FromResult(Head ??= EnterpriseDiscoveryResultContract.Begin(schema.WorkInputSha256, attempt));

    public Task<EnterpriseDiscoveryResultTransition> AppendAsync(EnterpriseDiscoverySchemaValidator schema, EnterpriseDiscoveryResultBatch batch, CancellationToken token = default)
    {
        var transition = EnterpriseDiscoveryResultContract.Append(Head!, batch);
        // A refused batch is neither kept nor allowed to move Head, so the next append is checked
        // against the last accepted checkpoint.
        if (transition.Accepted) { Head = transition.Checkpoint; Batches.Add(batch); }
        return Task.FromResult(transition);
    }

    public Task<EnterpriseDiscoveryResultTransition> SealAsync(EnterpriseDiscoverySchemaValidator schema, EnterpriseDiscoveryResultSeal seal, CancellationToken token = default)
    {
        var transition = EnterpriseDiscoveryResultContract.Seal(Head!, seal);
        if (transition.Accepted) Head = transition.Checkpoint;
        return Task.FromResult(transition);
    }
}
