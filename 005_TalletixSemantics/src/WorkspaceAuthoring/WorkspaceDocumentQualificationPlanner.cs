using Talletix.Semantics.Execution;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.WorkspaceAuthoring;

/// <summary>Deterministic document-qualification batch, in the order the ids were asked for.</summary>
public sealed record WorkspaceDocumentQualificationBatch(IReadOnlyList<WorkspaceDocumentQualificationPlan> Plans);

/// <summary>
/// Decides whether document extractors qualify as discovery handoff targets: a document source, an
/// "api" module without side effects, and an exact closure of at most 256 files and 8 MiB whose
/// output schema is the signed result schema. Nothing is run.
/// </summary>
public static class WorkspaceDocumentQualificationPlanner
{
    public static WorkspaceDocumentQualificationBatch ProjectBatch(
        IReadOnlyList<WorkspaceDependencySourceFile> source,
        bool inventoryComplete,
        IReadOnlyList<string> extractorIds)
    {
        ArgumentNullException.ThrowIfNull(extractorIds);
        var inventory = WorkspaceDiscoveryStagePlanner.Prepare(source, inventoryComplete);
        return new(extractorIds.Select(id => Qualify(inventory, id)).ToArray());
    }

    internal static WorkspaceDocumentQualificationPlan Qualify(WorkspaceDiscoveryStageInventory inventory, string extractorId)
    {
        WorkspaceDocumentQualificationPlan Blocked(string code) => new(extractorId, false, code, null);
        if (!inventory.Roots.ContainsKey(extractorId)) return Blocked("document-extractor-unknown");
        if (!inventory.InventoryComplete) return Blocked("document-inventory-incomplete");
        var entry = WorkspaceDiscoveryStagePlanner.ResolveEntry(inventory, extractorId, out _, out _);
        if (entry is null) return Blocked("document-definition-missing");
        if (entry.SourceKind != "document") return Blocked("document-source-required");
        var files = WorkspaceDiscoveryStagePlanner.Closure(inventory, entry, out _);
        if (files is null) return Blocked("document-source-incomplete");
        try
        {
            WorkspaceDiscoveryRevisionStage.ValidateEntry(entry, document: true);
            WorkspaceDiscoveryRevisionStage.ValidateFiles(entry, files, 256, 8L * 1024 * 1024);
        }
        catch (WorkspaceRevisionContractException)
        {
            return Blocked("document-qualification-invalid");
        }
        var schema = files.Single(file => file.Path == entry.OutputSchemaPath);
        return new(extractorId, true, null,
            new(entry, files, schema.ContentSha256, schema.Length, EnterpriseDocumentResultContract.Contract));
    }
}
