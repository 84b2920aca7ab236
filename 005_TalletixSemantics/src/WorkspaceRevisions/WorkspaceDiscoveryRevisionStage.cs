/*
 * Checks, writes and reads signed discovery-stage artifacts: one web extractor stage, plus zero or
 * one document target and an optional pipeline binding. Validate checks the revision key, each
 * catalog entry and each file set under its own limits. It then checks that files shared across
 * sets agree and that PlanSha256 equals the identity recomputed from the definition and pipeline.
 * Write emits bytes only after Validate passes. Read accepts bytes only if they match the catalog
 * entry's digest and length, sit at the path derived from the extractor id, and re-serialize to
 * exactly themselves. CollectRequiredFiles merges already validated stages into one file
 * requirement per path.
 */
using System.Collections;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.Execution;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.WorkspaceAuthoring;

namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>
/// Signed executable definition for one bounded discovery stage plus its immediate
/// document-job launches. The separate <see cref="WorkspaceDiscoveryPipelineBinding"/>,
/// when present, completes the immutable handoff and document contract closure.
/// </summary>
public sealed record WorkspaceDiscoveryRevisionStage(
    int SchemaVersion,
    WorkspaceRevisionKey Revision,
    string PlanSha256,
    WorkspaceDiscoveryStageDefinition Definition,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [property: JsonConverter(typeof(WorkspaceDiscoveryPipelineBindingJsonConverter))]
    WorkspaceDiscoveryPipelineBinding? Pipeline = null)
{
    /// <summary>
    /// Runs every check in a fixed order and throws the shared contract exception on the first
    /// failure, so a stage that returns from here is fully consistent with its own plan hash.
    /// </summary>
    public void Validate()
    {
        // The revision must have no validation errors and already be in normalized form, and at
        // most one document target is allowed.
        if (SchemaVersion != 1 || Revision is null || Revision.Validate().Count > 0 ||
            Revision != Revision.Normalize() || Definition is null ||
            Definition.CatalogEntry is null || Definition.DocumentTargets is null ||
            Definition.DocumentTargets.Count > 1)
            throw WorkspaceDiscoveryRevisionStageContract.Invalid();
        WorkspaceRevisionHash.RequireSha256(PlanSha256);
        WorkspaceRevisionHash.RequireSha256(Definition.StageClosureSha256);
        var entry = Definition.CatalogEntry;
        ValidateEntry(entry, document: false);
        // The stage's own file set may hold up to 4096 files and 128 MiB in total.
        ValidateFiles(entry, Definition.ExecutionFiles, 4096, 128L * 1024 * 1024);
        foreach (var target in Definition.DocumentTargets)
        {
            // A target needs a document role and an entry whose id matches its ExtractorId, and it
            // may not reuse the stage extractor's id, compared without case.
            if (target is null || !WorkspaceDiscoveryStagePlanner.IsDocumentTargetRole(target.Role) ||
                target.Definition?.CatalogEntry is null || target.ExtractorId != target.Definition.CatalogEntry.Id ||
                string.Equals(target.ExtractorId, entry.Id, StringComparison.OrdinalIgnoreCase))
                throw WorkspaceDiscoveryRevisionStageContract.Invalid();
            WorkspaceRevisionHash.RequireSha256(target.SourceClosureSha256);
            WorkspaceRevisionHash.RequireSha256(target.Definition.ResultSchemaSha256);
            WorkspaceRevisionText.RequireIdentity(target.Definition.ResultContract, 256);
            ValidateEntry(target.Definition.CatalogEntry, document: true);
            // Document targets get tighter limits than the stage: 256 files and 8 MiB.
            ValidateFiles(target.Definition.CatalogEntry, target.Definition.ExecutionFiles, 256, 8L * 1024 * 1024);
            // ValidateFiles has already required this path as a schema file, and its dictionary
            // rejects duplicate paths, so Single finds exactly one file here.
            var result = target.Definition.ExecutionFiles.Single(file => file.Path == target.Definition.CatalogEntry.OutputSchemaPath);
            // The result schema digest and length recorded in the definition must describe the
            // actual output schema file.
            if (result.ContentSha256 != target.Definition.ResultSchemaSha256 ||
                result.Length != target.Definition.ResultSchemaLength)
                throw WorkspaceDiscoveryRevisionStageContract.Invalid();
        }

        // The key comparer ignores case but SameFile compares paths exactly, so "lib/a.js" in the
        // stage and "lib/A.js" in a target collide and are rejected.
        var files = new Dictionary<string, WorkspaceDependencyFile>(StringComparer.OrdinalIgnoreCase);
        // The pipeline is checked before merging because its source files join the merged set
        // through RequiredFiles.
        Pipeline?.Validate(Definition);
        foreach (var file in RequiredFiles())
        {
            if (files.TryGetValue(file.Path, out var existing) &&
                !WorkspaceDiscoveryRevisionStageContract.SameFile(existing, file))
                throw WorkspaceDiscoveryRevisionStageContract.Invalid();
            files[file.Path] = file;
        }
        // The plan hash covers the pipeline when one is present, so adding or removing a binding
        // changes the expected value.
        if (PlanSha256 != WorkspaceDiscoveryRevisionStageContract.ComputeIdentity(Definition, Pipeline))
            throw WorkspaceDiscoveryRevisionStageContract.Invalid();
    }

    /// <summary>
    /// Yields the stage files, then each target's files, then the pipeline's source files,
    /// duplicates included; callers merge and compare them by path.
    /// </summary>
    public IEnumerable<WorkspaceDependencyFile> RequiredFiles() =>
        Definition.ExecutionFiles.Concat(Definition.DocumentTargets.SelectMany(target => target.Definition.ExecutionFiles))
            .Concat(Pipeline?.SourceFiles ?? Array.Empty<WorkspaceDependencyFile>());

    /// <summary>
    /// Returns only if every condition holds. Document entries must have no side effects and the
    /// "api" family. Web entries need at least one read-only side effect from the fixed list, and
    /// their family must equal what the resolver derives. The entry must already be normalized,
    /// meaning it serializes to the same bytes as its normalized copy.
    /// </summary>
    internal static void ValidateEntry(ExtractorCatalogEntry entry, bool document)
    {
        if (entry.ValidateImmutable().Count == 0 && entry.Enabled && entry.Certifiable &&
            entry.SourceKind == (document ? "document" : "web") &&
            entry.LinkedCertificationRoles is not { Count: > 0 } &&
            entry is { ImplementationKind: "module", Language: "javascript" } &&
            entry.ImplementationPath is not null && entry.ImplementationPath.EndsWith(".js", StringComparison.Ordinal) &&
            EnterpriseDocumentProcessingContract.IsExportName(entry.ImplementationExport) &&
            entry.InputSchemaPath is not null && entry.OutputSchemaPath is not null &&
            entry.ResultEnvelope == "talletix.extractorResult.v1" &&
            entry.TargetDomains is { Count: >= 1 and <= 256 } &&
            entry.TargetDomains.All(domain => CampaignTargetDomain.TryNormalize(domain, out var normalized) &&
                                              normalized == domain) &&
            entry.SideEffects.All(effect => effect is "http.read" or "network.http.read" or "browser.navigate"
                or "dom.read" or "browser.dom.read") &&
            (!document || (entry.SideEffects.Count == 0 && entry.ExecutionFamily == "api")) &&
            (document || (entry.SideEffects.Count > 0 && entry.ExecutionFamily ==
                ExtractorExecutionFamilyResolver.Resolve(entry.Profile, entry.SideEffects, false))) &&
            WorkspaceDiscoveryRevisionStageContract.JsonOptions is { } options &&
            JsonSerializer.SerializeToUtf8Bytes(entry, options).AsSpan()
                .SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(entry.NormalizeImmutable(), options)))
            return;
        throw WorkspaceDiscoveryRevisionStageContract.Invalid();
    }

    /// <summary>
    /// Checks one file set and requires it to be closed: every dependency resolves inside the set,
    /// and every file is reachable from the entry's roots.
    /// </summary>
    internal static void ValidateFiles(
        ExtractorCatalogEntry entry,
        IReadOnlyList<WorkspaceDependencyFile> files,
        int maximumFiles,
        long maximumBytes)
    {
        if (files is null || files.Count is < 1) throw WorkspaceDiscoveryRevisionStageContract.Invalid();
        // Each file is counted in the total before per-file checks run, so an oversized set fails
        // here.
        if (files.Count > maximumFiles || files.Any(file => file is null) ||
            files.Sum(file => file.Length) > maximumBytes)
            throw WorkspaceDiscoveryRevisionStageContract.Invalid();
        WorkspaceRevisionPortablePath.RequireCanonicalOrder(files.Select(file => file.Path));
        // With exact-case keys, a duplicate path makes ToDictionary throw ArgumentException
        // instead of the contract exception.
        var byPath = files.ToDictionary(file => file.Path, StringComparer.Ordinal);
        foreach (var file in files)
        {
            WorkspaceRevisionHash.RequireSha256(file.ContentSha256);
            // Each file must be complete and between 1 byte and 4 MiB, with at most 128
            // dependencies, all naming paths in this set.
            if (!file.Complete || file.Length is < 1 or > 4L * 1024 * 1024 ||
                file.Dependencies is null || file.Dependencies.Count > 128 ||
                file.Kind is not ("extractor-manifest" or "extractor-descriptor" or "script-module" or "schema") ||
                (file.Kind == "script-module" && !file.Path.EndsWith(".js", StringComparison.Ordinal)) ||
                file.Dependencies.Any(path => !byPath.ContainsKey(path)))
                throw WorkspaceDiscoveryRevisionStageContract.Invalid();
            WorkspaceRevisionPortablePath.RequireCanonicalOrder(file.Dependencies);
        }
        void Require(string path, string kind)
        {
            if (!byPath.TryGetValue(path, out var file) || file.Kind != kind)
                throw WorkspaceDiscoveryRevisionStageContract.Invalid();
        }
        Require("extractors.json", "extractor-manifest");
        // An entry defined directly in the manifest uses the manifest itself as its source file.
        Require(entry.SourcePath, entry.SourcePath == "extractors.json" ? "extractor-manifest" : "extractor-descriptor");
        Require(entry.ImplementationPath, "script-module");
        Require(entry.InputSchemaPath, "schema");
        Require(entry.OutputSchemaPath, "schema");
        // A depth-first walk from the five roots; reachable.Add skips files already visited, so
        // dependency cycles end the walk.
        var reachable = new HashSet<string>(StringComparer.Ordinal);
        var pending = new Stack<string>(["extractors.json", entry.SourcePath, entry.ImplementationPath,
            entry.InputSchemaPath, entry.OutputSchemaPath]);
        while (pending.TryPop(out var path))
            if (reachable.Add(path))
                foreach (var dependency in byPath[path].Dependencies)
                    pending.Push(dependency);
        // Only paths present in the set can enter reachable, so a smaller count means unreferenced
        // extras: with 6 files and 5 reached, this throws.
        if (reachable.Count != files.Count)
            throw WorkspaceDiscoveryRevisionStageContract.Invalid();
    }
}

public static class WorkspaceDiscoveryRevisionStageContract
{
    public const string EntryKind = "discovery-stage-plan-v1";
    public const string PathPrefix = ".talletix/enterprise/discovery-stages/";
    /// <summary>
    /// Write and Read cap a single artifact at 2 MiB.
    /// </summary>
    public const int MaximumArtifactBytes = 2 * 1024 * 1024;
    public const int MaximumStages = 10000;
    public const long MaximumTotalBytes = 128L * 1024 * 1024;
    public const int MaximumBindingReferences = 1000000;

    /// <summary>
    /// Web defaults with exact property names, unknown members rejected and depth capped at 32.
    /// These options shape both the hashed identities and the artifact bytes, so changing them
    /// changes every digest.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 32,
      PropertyNameCaseInsensitive = false };

    /// <summary>The stage-only identity, or the complete document handoff identity when supplied.</summary>
    public static string ComputeIdentity(
        WorkspaceDiscoveryStageDefinition definition,
        WorkspaceDiscoveryPipelineBinding? pipeline = null) =>
        pipeline is null
            ? WorkspaceDiscoveryStagePlanner.ComputeIdentity(definition)
            : WorkspaceRevisionHash.Sha256(JsonSerializer.SerializeToUtf8Bytes(new
            {
                schema = "workspace-discovery-handoff-plan-v1",
                stagePlan = WorkspaceDiscoveryStagePlanner.ComputeIdentity(definition),
                pipeline = WorkspaceRevisionHash.Sha256(pipeline.WriteCanonical())
            }, JsonOptions));

    /// <summary>
    /// The path depends only on the SHA-256 of the UTF-8 id, which is case-sensitive, while
    /// IsReservedPath matches its prefix without case.
    /// </summary>
    public static string EntryPath(string extractorId)
    {
        WorkspaceRevisionText.RequireIdentity(extractorId, 256);
        return PathPrefix + WorkspaceRevisionHash.Sha256(Encoding.UTF8.GetBytes(extractorId)) + ".stage.json";
    }

    public static bool IsReservedPath(string path) =>
        path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase);

    public static byte[] Write(WorkspaceDiscoveryRevisionStage stage)
    {
        // Validation runs first, so bytes are produced only for consistent stages.
        stage.Validate();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(stage, JsonOptions);
        if (bytes.Length > MaximumArtifactBytes) throw Invalid();
        return bytes;
    }

    /// <summary>
    /// Reads a stage artifact for its signed catalog entry: the bytes must be the entry's exact
    /// digest and length, sit at the path of the stage's own extractor, and be the bytes Write
    /// gives for the stage read from them.
    /// </summary>
    public static WorkspaceDiscoveryRevisionStage Read(WorkspaceRevisionProjectedEntry entry, ReadOnlyMemory<byte> bytes)
    {
        // Cheap envelope checks on kind, path, size, length and digest run before any parsing.
        if (entry is null || entry.Kind != EntryKind || !IsReservedPath(entry.Path) || bytes.Length is < 1 or > MaximumArtifactBytes ||
            bytes.Length != entry.Length || WorkspaceRevisionHash.Sha256(bytes.Span) != entry.Sha256)
            throw Invalid();
        try
        {
            var stage = JsonSerializer.Deserialize<WorkspaceDiscoveryRevisionStage>(bytes.Span, JsonOptions) ?? throw Invalid();
            // Comparing with Write's output requires canonical bytes and also re-runs Validate on
            // the parsed stage.
            if (entry.Path != EntryPath(stage.Definition?.CatalogEntry?.Id!) || !bytes.Span.SequenceEqual(Write(stage))) throw Invalid();
            return stage;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException or NullReferenceException)
        {
            // Parse and validation errors of the listed types become the contract exception; other
            // exception types propagate unchanged.
            throw Invalid();
        }
    }

    /// <summary>
    /// Matches a catalog record to an expected file. Catalog-member edges are ignored, and every
    /// other edge must be static, have no generated binding and follow the expected dependency
    /// order exactly.
    /// </summary>
    public static void VerifyBinding(
        WorkspaceDependencyFile expected,
        WorkspaceRevisionCatalogRecord actual)
    {
        if (actual.Path != expected.Path || actual.DeployableKind != expected.Kind ||
            actual.ContentSha256 != expected.ContentSha256 || actual.ContentLength != expected.Length)
            throw Invalid();
        var edges = (actual.Dependencies ?? Array.Empty<WorkspaceRevisionDependencyReference>())
            .Where(edge => edge.Mode != "catalog-member").ToArray();
        if (edges.Any(edge => edge.Mode != "static" || edge.GeneratedBinding is not null) ||
            !edges.Select(edge => edge.Path).SequenceEqual(expected.Dependencies, StringComparer.Ordinal))
            throw Invalid();
    }

    /// <summary>Validates immutable bindings and emits one deterministic requirement per path.</summary>
    public static Dictionary<string, WorkspaceDependencyFile> CollectRequiredFiles(
        IReadOnlyList<WorkspaceDiscoveryRevisionStageRecord> validatedStages)
    {
        // Paths are compared exactly here, unlike the case-insensitive merge in Validate.
        var files = new Dictionary<string, WorkspaceDependencyFile>(StringComparer.Ordinal);
        long references = 0;
        foreach (var file in validatedStages.SelectMany(record => record.Stage.RequiredFiles()))
        {
            // Every occurrence is counted, duplicates included, up to 1,000,000 across all stages.
            if (++references > MaximumBindingReferences)
                throw Invalid();
            if (files.TryGetValue(file.Path, out var existing) && !SameFile(existing, file))
                throw Invalid();
            files[file.Path] = file;
            // The number of distinct paths is capped separately at 100,000.
            if (files.Count > 100000) throw Invalid();
        }
        return files;
    }

    /// <summary>
    /// Dependencies must match in the same order, not just as a set.
    /// </summary>
    internal static bool SameFile(WorkspaceDependencyFile left, WorkspaceDependencyFile right) =>
        left.Path == right.Path && left.Kind == right.Kind && left.Length == right.Length &&
        left.ContentSha256 == right.ContentSha256 && left.Dependencies.SequenceEqual(right.Dependencies, StringComparer.Ordinal);

    /// <summary>
    /// Two entries are equal only if their serialized JSON bytes are identical.
    /// </summary>
    internal static bool SameCatalogEntry(ExtractorCatalogEntry left, ExtractorCatalogEntry right) =>
        JsonSerializer.SerializeToUtf8Bytes(left, JsonOptions).AsSpan()
            .SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(right, JsonOptions));

    /// <summary>
    /// Every failure uses one code and message, so callers cannot tell which check failed.
    /// </summary>
    internal static WorkspaceRevisionContractException Invalid() => new(
        "workspace-discovery-stage-invalid",
        "The signed discovery stage or its exact source bindings are inconsistent.",
        null);
}
