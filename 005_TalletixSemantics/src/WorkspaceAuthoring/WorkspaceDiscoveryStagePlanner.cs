using System.Text.Json;
using Talletix.Semantics.Execution;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.Pipelines;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.WorkspaceAuthoring;

/// <summary>Shared rules of discovery-stage planning: its JSON reading, stage identity and document-target roles.</summary>
public static class WorkspaceDiscoveryStagePlanner
{
    /// <summary>Authored definitions may carry comments and trailing commas; members the model does not name are ignored.</summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        MaxDepth = 64
    };

    /// <summary>Reads the declared sources once into the inventory every batch of one candidate shares.</summary>
    public static WorkspaceDiscoveryStageInventory Prepare(IReadOnlyList<WorkspaceDependencySourceFile> source, bool inventoryComplete)
    {
        ArgumentNullException.ThrowIfNull(source);
        return new WorkspaceDiscoveryStageInventory(source, inventoryComplete);
    }

    /// <summary>
    /// Plans each named extractor as one discovery stage. A document extractor is blocked with
    /// "discovery-web-source-required" so the caller can qualify it as a document instead; a ready
    /// plan carries the exact closure its stage will execute. Nothing is run.
    /// </summary>
    public static WorkspaceDiscoveryStageBatch ProjectBatch(WorkspaceDiscoveryStageInventory inventory, IReadOnlyList<string> extractorIds)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(extractorIds);
        return new(inventory.SourceFileCount, inventory.ExtractorCount, extractorIds.Select(id => Plan(inventory, id)).ToArray());
    }

    private static WorkspaceDiscoveryStagePlan Plan(WorkspaceDiscoveryStageInventory inventory, string extractorId)
    {
        if (!inventory.Roots.ContainsKey(extractorId)) throw Invalid();
        WorkspaceDiscoveryStagePlan Blocked(string code, string path) => new(extractorId, false, code, path, "", 0, null!);
        if (!inventory.InventoryComplete) return Blocked("discovery-inventory-incomplete", "");
        var entry = ResolveEntry(inventory, extractorId, out var definition, out var path);
        if (entry is null) return Blocked("discovery-definition-missing", path);
        if (entry.SourceKind != "web") return Blocked("discovery-web-source-required", path);
        var files = Closure(inventory, entry, out var missing);
        if (files is null) return Blocked("discovery-source-incomplete", missing);
        var targets = new List<WorkspaceDiscoveryDocumentTarget>();
        foreach (var target in definition!.DocumentTargets ?? [])
        {
            var document = target?.ExtractorId is { } id && inventory.Roots.ContainsKey(id) ? Qualification(inventory, id) : null;
            if (!IsDocumentTargetRole(target?.Role) || document is not { ReadyForCandidate: true, Definition: { } qualified } ||
                string.Equals(document.ExtractorId, extractorId, StringComparison.OrdinalIgnoreCase))
                return Blocked("discovery-document-target-blocked", path);
            targets.Add(new(target!.Role!, document.ExtractorId, ClosureSha256(qualified.ExecutionFiles), qualified));
        }
        var stage = new WorkspaceDiscoveryStageDefinition(entry, ClosureSha256(files), files, targets);
        try
        {
            WorkspaceDiscoveryRevisionStage.ValidateEntry(entry, document: false);
            WorkspaceDiscoveryRevisionStage.ValidateFiles(entry, files, 4096, 128L * 1024 * 1024);
        }
        catch (WorkspaceRevisionContractException)
        {
            return Blocked("discovery-stage-invalid", path);
        }
        // One signed stage holds at most one document target, and its files merge with the
        // stage's by path ignoring case, so two spellings of one path cannot both be bound.
        if (targets.Count > 1 || files.Concat(targets.SelectMany(static target => target.Definition.ExecutionFiles))
                .GroupBy(static file => file.Path, StringComparer.OrdinalIgnoreCase)
                .Any(static group => group.Select(static file => file.Path).Distinct(StringComparer.Ordinal).Count() > 1))
            return Blocked("discovery-stage-invalid", path);
        return new(extractorId, true, "", "", ComputeIdentity(stage), files.Count, stage);
    }

    /// <summary>A document extractor's qualification, computed once per inventory and kept frozen.</summary>
    private static WorkspaceDocumentQualificationPlan Qualification(WorkspaceDiscoveryStageInventory inventory, string extractorId)
    {
        lock (inventory.Gate)
        {
            if (!inventory.Documents.TryGetValue(extractorId, out var plan))
                inventory.Documents.Add(extractorId, plan = WorkspaceDiscoveryStageInventory.Freeze(
                    WorkspaceDocumentQualificationPlanner.Qualify(inventory, extractorId)));
            return plan;
        }
    }

    /// <summary>
    /// Resolves an extractor's definition over its profile into its immutable catalogue entry. The
    /// source path is the file the definition was read from; null when no definition was found.
    /// </summary>
    internal static ExtractorCatalogEntry? ResolveEntry(WorkspaceDiscoveryStageInventory inventory, string extractorId,
        out ExtractorDescriptorDefinition? definition, out string path)
    {
        definition = null;
        path = "extractors.json";
        if (!inventory.Definitions.TryGetValue(extractorId, out var found)) return null;
        (path, definition) = found;
        var d = definition;
        var p = d.Profile is { } name && inventory.Profiles.TryGetValue(name, out var profile) ? profile : new ExtractorDescriptorDefinition();
        var sideEffects = d.SideEffects ?? p.SideEffects ?? [];
        // Domains are stored in their normalized form; one that cannot be normalized is kept as
        // written so validation refuses it instead of dropping it.
        var domains = (d.TargetDomains ?? p.TargetDomains ?? [])
            .Select(static domain => CampaignTargetDomain.TryNormalize(domain, out var normalized) ? normalized : domain).ToArray();
        return new ExtractorCatalogEntry(extractorId, d.Name ?? p.Name ?? extractorId, d.Enabled ?? p.Enabled ?? true,
            d.Certifiable ?? p.Certifiable ?? false, d.SourceKind ?? p.SourceKind ?? "web", path, d.Profile,
            d.ImplementationKind ?? p.ImplementationKind ?? "module", d.Language ?? p.Language ?? "javascript",
            d.ImplementationPath ?? p.ImplementationPath, d.ImplementationExport ?? p.ImplementationExport,
            d.InputSchemaPath ?? p.InputSchemaPath, d.OutputSchemaPath ?? p.OutputSchemaPath,
            d.ResultEnvelope ?? p.ResultEnvelope ?? "talletix.extractorResult.v1",
            ExtractorExecutionFamilyResolver.Resolve(d.Profile, sideEffects, false), domains, sideEffects,
            d.Tags ?? p.Tags ?? [], d.LinkedCertificationRoles ?? p.LinkedCertificationRoles).NormalizeImmutable();
    }

    /// <summary>
    /// The exact file closure an entry executes: the manifest, its declaring file, module and both
    /// schemas, and everything they depend on, in canonical path order. Null, with the path, when a
    /// file is missing or only partly read.
    /// </summary>
    internal static IReadOnlyList<WorkspaceDependencyFile>? Closure(WorkspaceDiscoveryStageInventory inventory, ExtractorCatalogEntry entry, out string missing)
    {
        var files = new Dictionary<string, WorkspaceDependencyFile>(StringComparer.Ordinal);
        var pending = new Stack<string?>(["extractors.json", entry.SourcePath, entry.ImplementationPath, entry.InputSchemaPath, entry.OutputSchemaPath]);
        while (pending.TryPop(out var path))
        {
            if (path is not null && files.ContainsKey(path)) continue;
            if (path is null || !inventory.Files.TryGetValue(path, out var file) || !file.Complete)
            {
                missing = path ?? "";
                return null;
            }
            files.Add(path, file);
            foreach (var dependency in file.Dependencies) pending.Push(dependency);
        }
        missing = "";
        return files.Values.OrderBy(static file => file.Path, WorkspaceRevisionPortablePath.CanonicalComparer).ToArray().AsReadOnly();
    }

    /// <summary>The SHA-256 of the closure's serialized files, so any change of path, kind, digest, length or edge changes it.</summary>
    internal static string ClosureSha256(IReadOnlyList<WorkspaceDependencyFile> files) =>
        WorkspaceRevisionHash.Sha256(JsonSerializer.SerializeToUtf8Bytes(files, WorkspaceDiscoveryRevisionStageContract.JsonOptions));

    /// <summary>A discovery stage launches document jobs only in the "detail" role.</summary>
    public static bool IsDocumentTargetRole(string? role) => role == "detail";

    /// <summary>The SHA-256 of the definition's serialized form under its own schema name.</summary>
    public static string ComputeIdentity(WorkspaceDiscoveryStageDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return WorkspaceRevisionHash.Sha256(JsonSerializer.SerializeToUtf8Bytes(
            new { schema = "workspace-discovery-stage-plan-v1", definition }, WorkspaceDiscoveryRevisionStageContract.JsonOptions));
    }

    internal static bool TryGet(JsonElement element, string name, out JsonElement value)
    {
        value = default;
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out value);
    }

    internal static WorkspaceRevisionContractException Invalid() => new(
        "workspace-discovery-stage-invalid", "The discovery stage inventory or definition is inconsistent.");
}

/// <summary>
/// Rules binding a discovery stage's pipeline to the exact source files it was compiled from. An
/// instance plans the bindings over one candidate's sources: pipelines.json names, per extractor,
/// the generator whose template file (a pipelines/*.json plan) holds its discovery pipeline.
/// </summary>
public sealed class WorkspaceDiscoveryPipelinePlanner
{
    private readonly Dictionary<string, WorkspaceDependencySourceFile> _sources;
    private readonly Dictionary<string, WorkspaceDependencyFile> _files;
    private readonly IReadOnlyList<(string Id, string ExtractorId, string Template)> _generators;

    /// <summary>The template files pipelines.json names, in canonical order; empty without a catalogue.</summary>
    public IReadOnlyList<string> CatalogMembers { get; }

    public WorkspaceDiscoveryPipelinePlanner(IReadOnlyList<WorkspaceDependencySourceFile> source)
    {
        ArgumentNullException.ThrowIfNull(source);
        _sources = source.ToDictionary(static file => file.Path, StringComparer.Ordinal);
        _files = WorkspaceDependencySourceReader.Read(source, true).Snapshot.Files.ToDictionary(static file => file.Path, StringComparer.Ordinal);
        var generators = new List<(string, string, string)>();
        if (_sources.TryGetValue("pipelines.json", out var catalog))
        {
            if (catalog.Text is null || catalog.Kind != "pipeline-catalog") throw Invalid();
            using var document = JsonDocument.Parse(catalog.Text, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
                MaxDepth = 64
            });
            // A catalogue without generators binds no stage; any generator must name all three
            // members as strings.
            if (WorkspaceDiscoveryStagePlanner.TryGet(document.RootElement, "generators", out var items))
                foreach (var item in items.EnumerateArray())
                    generators.Add((Text(item, "id"), Text(item, "extractorId"), Text(item, "template")));
        }
        _generators = generators;
        CatalogMembers = generators.Select(static generator => generator.Item3).Distinct(StringComparer.Ordinal)
            .Order(WorkspaceRevisionPortablePath.CanonicalComparer).ToArray();
    }

    /// <summary>
    /// Compiles the stage's generated discovery pipeline and binds it to the exact catalogue,
    /// template and payload-schema files. Null when no generator names the stage's extractor; two
    /// generators for one extractor, or any file or plan problem, throw.
    /// </summary>
    public WorkspaceDiscoveryPipelineBinding? Project(WorkspaceDiscoveryStageDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var matches = _generators.Where(generator => generator.ExtractorId == definition.CatalogEntry.Id).ToArray();
        if (matches.Length == 0) return null;
        if (matches.Length > 1) throw Invalid();
        var (generatorId, extractorId, template) = matches[0];
        if (!_sources.TryGetValue(template, out var source) || source.Kind != "pipeline-plan" || source.Text is null) throw Invalid();
        var pipeline = JsonSerializer.Deserialize<PipelineDefinition>(source.Text, WorkspaceDiscoveryStagePlanner.JsonOptions) ?? throw Invalid();
        var plan = DiscoveryPipelineProjector.Compile(
            new GeneratedPipelineProjection(new(generatorId, extractorId, pipeline.Id), true, pipeline, []),
            extractorId, definition.CatalogEntry.OutputSchemaPath!);
        var bound = new Dictionary<string, WorkspaceDependencyFile>(StringComparer.Ordinal);
        Bind("pipelines.json", schema: false);
        Bind(template, schema: false);
        var pending = new Stack<string>([plan.PayloadSchemaPath]);
        while (pending.TryPop(out var path))
            if (!bound.ContainsKey(path))
                foreach (var dependency in Bind(path, schema: true).Dependencies) pending.Push(dependency);
        var binding = new WorkspaceDiscoveryPipelineBinding(plan, "pipelines.json", template,
            bound.Values.OrderBy(static file => file.Path, WorkspaceRevisionPortablePath.CanonicalComparer).ToArray());
        binding.Validate(definition);
        return binding;

        // Only schemas keep their edges; the catalogue and the template are bound as plain content.
        WorkspaceDependencyFile Bind(string path, bool schema)
        {
            if (!_files.TryGetValue(path, out var file) || !file.Complete || (schema && file.Kind != "schema")) throw Invalid();
            return bound[path] = schema ? file : file with { Dependencies = [] };
        }
    }

    private static string Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : throw Invalid();

    /// <summary>The source files a stage's pipeline handoff needs: the pipeline catalogue and the plan template.</summary>
    public static IReadOnlyList<string> RequiredSourcePaths(WorkspaceDiscoveryRevisionStage stage) =>
        stage?.Pipeline is not { } pipeline ? [] :
            new[] { pipeline.GeneratorSourcePath, pipeline.TemplateSourcePath }.Distinct(StringComparer.Ordinal)
                .Order(WorkspaceRevisionPortablePath.CanonicalComparer).ToArray();

    /// <summary>Each required source must be present and be byte-for-byte the file the pipeline binding names.</summary>
    public static void Verify(WorkspaceDiscoveryRevisionStage stage, IReadOnlyList<WorkspaceDependencySourceFile> sources)
    {
        if (stage?.Pipeline is not { } pipeline || sources is null) throw Invalid();
        pipeline.Validate(stage.Definition);
        var bound = pipeline.SourceFiles.ToDictionary(static file => file.Path, StringComparer.Ordinal);
        foreach (string path in RequiredSourcePaths(stage))
        {
            var source = sources.SingleOrDefault(file => file.Path == path);
            if (source?.Text is null || !bound.TryGetValue(path, out var file) || file.ContentSha256 != source.ContentSha256 ||
                file.Length != source.Length || file.Kind != source.Kind)
                throw Invalid();
        }
    }

    internal static WorkspaceRevisionContractException Invalid() => new(
        "workspace-discovery-pipeline-invalid", "The discovery pipeline binding does not match its exact sources.");
}
