/*
 * Gathers each workflow's ledger schema JSON from the workspace, keyed by workflow name, and
 * builds one transition validator from the set.
 */
using Talletix.Data;

namespace Talletix.Services;

/// <summary>
/// Discovers `workflow-ledger.schema.json` files under each workflow folder
/// and exposes them through an <see cref="IWorkflowLedgerTransitionValidator"/>.
/// </summary>
public static class WorkflowLedgerSchemaLoader
{
    public static IWorkflowLedgerTransitionValidator Load(Workspace workspace, IConsoleLogger? log = null)
    {
        ArgumentNullException.ThrowIfNull(workspace);

        // Keys ignore case, so names differing only in case share one entry, and the later schema
        // overwrites the earlier.
        var byWorkflow = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var wf in workspace.GetWorkflows())
        {
            // Workflows without this file get no entry.
            if (workspace.TryReadWorkflowFile(wf.Name, "workflow-ledger.schema.json", out var json))
            {
                byWorkflow[wf.Name] = json;
            }
        }

        // The validator is built even when no schemas were found; only the log line depends on the
        // count.
        var validator = WorkflowLedgerSchemaValidator.FromJsonByWorkflow(byWorkflow);
        if (byWorkflow.Count > 0)
        {
            log?.Log("INFO", $"Loaded {byWorkflow.Count} workflow ledger schema file(s)");
        }
        return validator;
    }
}
