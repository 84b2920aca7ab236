/*
 * Turns a workspace's workflow operations manifest into operation definitions and a list of
 * issues. Load finds the file and checks the root shape. It then walks the entries, leaving out
 * any entry with no id or no workflow and any later repeat of an id. Read builds each entry that
 * is kept, resolving its entry script against the workflow's folder and checking that the script
 * stays inside the workspace. Problems with the content become Error issues instead of exceptions.
 */
using System.Text.Json;
using Talletix.Data;
using static Talletix.Services.WorkspaceManifestJson;

namespace Talletix.Services;

/// <summary>Runbook text of an operation; each list is shown as bullet lines.</summary>
public sealed record WorkflowOperationHelpDefinition(
    string? Purpose,
    IReadOnlyList<string> WhenToRun,
    IReadOnlyList<string> WhatItDoes,
    IReadOnlyList<string> InputsAndAssumptions,
    IReadOnlyList<string> ExpectedOutcome,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Troubleshooting);

/// <summary>
/// One entry of workflows/workflow-operations.json. The entry script is resolved from the
/// workflow's folder; ResolvedEntryScriptPath is null when it is missing or unsafe (outside the
/// workspace). An empty PreflightChecks list runs every check.
/// </summary>
public sealed record WorkflowOperationDefinition(
    string Id,
    string Title,
    string? Description,
    string WorkflowName,
    string? EntryScript,
    string? ResolvedEntryScriptPath,
    bool EntryScriptPathIsSafe,
    bool LedgerRequired,
    IReadOnlyList<string> ExpectedQueues,
    IReadOnlyList<string> ExpectedWorkerPools,
    IReadOnlyList<string> RelatedQueues,
    IReadOnlyList<string> RelatedConsoles,
    IReadOnlyList<string> Tags,
    IReadOnlyList<string> PreflightChecks,
    WorkflowOperationHelpDefinition? Help);

/// <summary>OperationId is null for issues of the whole manifest.</summary>
public sealed record WorkflowOperationsManifestIssue(
    WorkflowOperationsManifestIssueSeverity Severity,
    string Message,
    string? OperationId = null);

/// <summary>
/// Exists is false both when there is no workspace and when there is no file. ManifestPath is then
/// the relative path or the absolute one respectively, and both lists are empty.
/// </summary>
public sealed record WorkflowOperationsManifestLoadResult(
    string ManifestPath,
    bool Exists,
    IReadOnlyList<WorkflowOperationDefinition> Operations,
    IReadOnlyList<WorkflowOperationsManifestIssue> Issues);

/// <summary>
/// Reads workflows/workflow-operations.json: {"operations": [{"id", "title", "description",
/// "workflow", "entryScript", "ledgerRequired", "expectedQueues", "expectedWorkerPools",
/// "relatedQueues", "relatedConsoles", "tags", "preflightChecks", "help"}]}. Entries without an
/// id or workflow, and repeated ids, are left out with an error issue.
/// </summary>
public sealed class WorkflowOperationsManifestRepository(IFileSystem? fileSystem = null)
{
    public const string RelativePath = "workflows/workflow-operations.json";

    private readonly IFileSystem _fileSystem = fileSystem ?? new PhysicalFileSystem();

    public WorkflowOperationsManifestLoadResult Load(Workspace? workspace)
    {
        // With no workspace there is no root to resolve against, so the relative path is reported
        // as the manifest path.
        if (workspace is null) return new(RelativePath, false, [], []);
        var path = workspace.GetAbsolutePath(RelativePath);
        if (!_fileSystem.FileExists(path)) return new(path, false, [], []);

        var issues = new List<WorkflowOperationsManifestIssue>();
        var operations = new List<WorkflowOperationDefinition>();
        try
        {
            // Parse reads the whole text before any entry is visited, so a syntax error reaches
            // the catch below with no operations kept; only JsonException is caught, so file
            // system read failures propagate to the caller.
            using var doc = JsonDocument.Parse(_fileSystem.ReadAllText(path));
            // A root that is an array, or an object whose operations member is missing or is not
            // an array, yields one Error issue and no operations.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("operations", out var entries)
                || entries.ValueKind != JsonValueKind.Array)
            {
                issues.Add(new(WorkflowOperationsManifestIssueSeverity.Error, "The manifest must be an object with an \"operations\" array."));
                return new(path, true, operations, issues);
            }

            foreach (var entry in entries.EnumerateArray())
            {
                var id = Text(entry, "id");
                var workflow = Text(entry, "workflow");
                // Text returns null for a missing, non-string or blank value, so "id": "  " counts
                // as no id.
                if (id is null || workflow is null)
                {
                    // The issue carries the id when only the workflow was missing, and null
                    // otherwise.
                    issues.Add(new(WorkflowOperationsManifestIssueSeverity.Error, "An operation without an id or workflow was skipped.", id));
                    continue;
                }
                // The first entry with a given id wins, compared without case: with ids "Sync"
                // then "sync", the second is skipped with an error naming 'sync'.
                if (operations.Any(existing => string.Equals(existing.Id, id, StringComparison.OrdinalIgnoreCase)))
                {
                    issues.Add(new(WorkflowOperationsManifestIssueSeverity.Error, $"Operation id '{id}' is repeated; the later entry was skipped.", id));
                    continue;
                }
                operations.Add(Read(workspace, entry, id, workflow));
            }
        }
        catch (JsonException ex)
        {
            issues.Add(new(WorkflowOperationsManifestIssueSeverity.Error, "The manifest is not valid JSON: " + ex.Message));
        }
        return new(path, true, operations, issues);
    }

    private static WorkflowOperationDefinition Read(Workspace workspace, JsonElement entry, string id, string workflow)
    {
        var entryScript = Text(entry, "entryScript");
        var workflowPath = Path.Combine(workspace.WorkflowsPath, workflow);
        // The script is safe when there is none, or when it is relative and its full path,
        // resolved from the workflow's folder, lies inside the workspace as ContainsPath decides.
        // A script such as "../../../run.ps1" that climbs above the root is unsafe: it keeps its
        // EntryScript text but gets no resolved path.
        var safe = entryScript is null
            || (!Path.IsPathRooted(entryScript) && workspace.ContainsPath(Path.GetFullPath(Path.Combine(workflowPath, entryScript))));
        // Help is built only when "help" is an object, and any of its lists that are absent come
        // back empty rather than null.
        var help = entry.TryGetProperty("help", out var helpElement) && helpElement.ValueKind == JsonValueKind.Object
            ? new WorkflowOperationHelpDefinition(
                Text(helpElement, "purpose"),
                List(helpElement, "whenToRun"),
                List(helpElement, "whatItDoes"),
                List(helpElement, "inputsAndAssumptions"),
                List(helpElement, "expectedOutcome"),
                List(helpElement, "warnings"),
                List(helpElement, "troubleshooting"))
            : null;
        // The title falls back to the id, and ledgerRequired is true only for a JSON true literal,
        // so "true" written as a string reads as false.
        return new WorkflowOperationDefinition(
            id,
            Text(entry, "title") ?? id,
            Text(entry, "description"),
            workflow,
            entryScript,
            entryScript is not null && safe ? workspace.ResolveScriptPath(entryScript, workflowPath) : null,
            safe,
            entry.TryGetProperty("ledgerRequired", out var ledger) && ledger.ValueKind == JsonValueKind.True,
            List(entry, "expectedQueues"),
            List(entry, "expectedWorkerPools"),
            List(entry, "relatedQueues"),
            List(entry, "relatedConsoles"),
            List(entry, "tags"),
            List(entry, "preflightChecks"),
            help);
    }
}
