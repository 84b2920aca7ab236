/*
 * Builds a read-only inventory of declared workspace source files for discovery planning, and
 * declares the records for a frozen stage definition, a per-extractor plan and a plan batch. The
 * constructor copies the input list and runs the dependency reader over it. It indexes the
 * sources, the frozen dependency files and the extractor roots by key. It then parses the required
 * extractors.json manifest and gathers one descriptor definition per extractor from the definition
 * files that the roots name. Apart from Documents, every member is set once during construction.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.WorkspaceAuthoring;

/// <summary>Immutable inventory over declared workspace files.</summary>
public sealed class WorkspaceDiscoveryStageInventory
{
    internal IReadOnlyList<WorkspaceDependencySourceFile> Source { get; }

    internal WorkspaceDependencyDiscovery Discovery { get; }

    internal IReadOnlyDictionary<string, WorkspaceDependencySourceFile> Sources { get; }

    internal IReadOnlyDictionary<string, WorkspaceDependencyFile> Files { get; }

    internal IReadOnlyDictionary<string, WorkspaceExtractorDependencyRoot> Roots { get; }

    internal ExtractorDescriptorManifest Manifest { get; }

    internal IReadOnlyDictionary<string, ExtractorDescriptorDefinition> Profiles { get; }

    internal IReadOnlyDictionary<string, (string Path,
        ExtractorDescriptorDefinition Definition)> Definitions
    { get; }

    public int SourceFileCount => Source.Count;

    /// <summary>
    /// Counts extractor roots from the discovery snapshot, not entries in the manifest.
    /// </summary>
    public int ExtractorCount => Roots.Count;

    public bool InventoryComplete => Discovery.Snapshot.InventoryComplete;

    /// <summary>
    /// Starts empty and is the only mutable collection in the inventory; keys compare ordinally.
    /// </summary>
    internal Dictionary<string, WorkspaceDocumentQualificationPlan> Documents { get; } = new(StringComparer.Ordinal);

    internal object Gate { get; } = new();

    internal WorkspaceDiscoveryStageInventory(
        IReadOnlyList<WorkspaceDependencySourceFile> source,
        bool complete)
    {
        // Takes a copy, so later changes to the caller's list cannot alter this inventory.
        Source = source.ToArray();
        Discovery = WorkspaceDependencySourceReader.Read(Source, complete);
        // ToDictionary throws if two sources share a path; paths compare case-sensitively.
        Sources = Source.ToDictionary(static file => file.Path, StringComparer.Ordinal);
        // Each file is frozen, so its dependencies are held in canonical order in a read-only
        // list.
        Files = Discovery.Snapshot.Files.Select(Freeze).ToDictionary(static file => file.Path, StringComparer.Ordinal);
        Roots = Discovery.Snapshot.Extractors.ToDictionary(static root => root.ExtractorId, StringComparer.Ordinal);
        // The manifest is mandatory: if it is absent, or present without text, construction fails
        // with the planner's invalid error.
        if (!Sources.TryGetValue("extractors.json", out var manifest) || manifest.Text is null)
        {
            throw WorkspaceDiscoveryStagePlanner.Invalid();
        }
        Manifest = JsonSerializer.Deserialize<ExtractorDescriptorManifest>(
            manifest.Text,
            WorkspaceDiscoveryStagePlanner.JsonOptions) ?? throw WorkspaceDiscoveryStagePlanner.Invalid();
        // Only manifest version 1 is accepted; any other number fails.
        if (Manifest.Version != 1) throw WorkspaceDiscoveryStagePlanner.Invalid();
        // Unlike the other maps, profile names match case-insensitively, so "Fast" and "fast" are
        // the same key. A null profile map becomes an empty one.
        Profiles = new Dictionary<string, ExtractorDescriptorDefinition>(
            Manifest.Profiles ?? new Dictionary<string, ExtractorDescriptorDefinition>(),
            StringComparer.OrdinalIgnoreCase);
        var definitions = new Dictionary<string, (string Path, ExtractorDescriptorDefinition Definition)>(StringComparer.Ordinal);
        // Distinct means a definition file named by several roots is parsed only once.
        foreach (var path in Roots.Values.SelectMany(static root => root.DefinitionPaths).Distinct(StringComparer.Ordinal))
        {
            // Definition files that are missing, have no text or are incomplete in the snapshot
            // are skipped silently rather than failing.
            if (!Sources.TryGetValue(path, out var document) ||
                document.Text is null ||
                !Files[path].Complete)
            {
                continue;
            }
            // Parsing is lenient about trailing commas and comments and caps nesting at 64 levels.
            // Malformed JSON throws, and the exception is not caught here.
            using var parsed = JsonDocument.Parse(
                document.Text,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip,
                    MaxDepth = 64
                });
            // A definition file either wraps its entries in an "extractors" array or is itself a
            // single definition object.
            if (WorkspaceDiscoveryStagePlanner.TryGet(parsed.RootElement, "extractors", out var items))
            {
                foreach (var item in items.EnumerateArray())
                {
                    Add(item, path, definitions);
                }
                continue;
            }
            Add(parsed.RootElement, path, definitions);
        }

        Definitions = definitions;
    }

    /// <summary>
    /// Returns a copy whose dependency list is sorted with the canonical path comparer and wrapped
    /// read-only.
    /// </summary>
    internal static WorkspaceDependencyFile Freeze(WorkspaceDependencyFile value) =>
        value with { Dependencies = value.Dependencies.Order(WorkspaceRevisionPortablePath.CanonicalComparer).ToArray().AsReadOnly() };

    /// <summary>
    /// Deep-copies a plan's definition lists into read-only arrays and freezes and sorts its
    /// execution files by path. A plan with no definition is returned as is, and null linked
    /// certification roles stay null.
    /// </summary>
    internal static WorkspaceDocumentQualificationPlan Freeze(WorkspaceDocumentQualificationPlan value)
    {
        if (value.Definition is null)
        {
            return value;
        }

        var entry = value.Definition.CatalogEntry;
        return value with
        {
            Definition = value.Definition with
            {
                CatalogEntry = entry with
                {
                    TargetDomains = entry.TargetDomains.ToArray().AsReadOnly(),
                    SideEffects = entry.SideEffects.ToArray().AsReadOnly(),
                    Tags = entry.Tags.ToArray().AsReadOnly(),
                    LinkedCertificationRoles = entry.LinkedCertificationRoles?.ToArray().AsReadOnly()
                },
                ExecutionFiles = value.Definition.ExecutionFiles
                    .Select(Freeze)
                    .OrderBy(static file => file.Path, WorkspaceRevisionPortablePath.CanonicalComparer)
                    .ToArray()
                    .AsReadOnly()
            }
        };
    }

    /// <summary>
    /// Registers one definition under its id. Entries with no id are ignored. A non-string id, or
    /// an id with no matching root, fails. Entries that do not deserialize are dropped.
    /// </summary>
    private void Add(
        JsonElement item,
        string path,
        Dictionary<string, (string Path, ExtractorDescriptorDefinition Definition)> definitions)
    {
        if (!WorkspaceDiscoveryStagePlanner.TryGet(item, "id", out var identifier))
        {
            return;
        }
        var value = identifier.ValueKind == JsonValueKind.String ? identifier.GetString() : null;
        if (value is null || !Roots.ContainsKey(value))
        {
            throw WorkspaceDiscoveryStagePlanner.Invalid();
        }
        ExtractorDescriptorDefinition? definition;
        try
        {
            definition = item.Deserialize<ExtractorDescriptorDefinition>(WorkspaceDiscoveryStagePlanner.JsonOptions);
        }
        catch (JsonException)
        {
            return;
        }
        // A JSON null deserializes to null and is skipped. A second definition with the same id
        // fails, even from another file: if files A and B both define "x", TryAdd returns false
        // for B and Invalid is thrown.
        if (definition is not null && !definitions.TryAdd(value, (path, definition)))
        {
            throw WorkspaceDiscoveryStagePlanner.Invalid();
        }
    }
}

/// <summary>One discovery-ready stage description frozen at its stage-closure hash.</summary>
public sealed record WorkspaceDiscoveryStageDefinition(
    ExtractorCatalogEntry CatalogEntry,
    string StageClosureSha256,
    IReadOnlyList<WorkspaceDependencyFile> ExecutionFiles,
    IReadOnlyList<WorkspaceDiscoveryDocumentTarget> DocumentTargets);

/// <summary>Non-executing plan for one extractor discovery clearance.</summary>
public sealed record WorkspaceDiscoveryStagePlan(
    string ExtractorId,
    bool ReadyForCandidate,
    string BlockerCode,
    string BlockerPath,
    string PlanSha256,
    int ExecutionPathCount,
    WorkspaceDiscoveryStageDefinition Definition)
{
    /// <summary>
    /// Plans never authorize execution, whatever their readiness.
    /// </summary>
    public bool ExecutionAuthorized => false;
}

/// <summary>Deterministic discovery-stage plan batch.</summary>
public sealed record WorkspaceDiscoveryStageBatch(
    int SourceFileCount,
    int ExtractorCount,
    IReadOnlyList<WorkspaceDiscoveryStagePlan> Plans);
