/*
 * Reads each workspace workflow's "workflow-ledger.display.json" file, collects the found text
 * keyed by workflow name, and builds one provider from the whole set. It then logs how many files
 * were found and warns for each workflow whose config the provider reports as invalid, returning
 * that provider either way.
 */
using Talletix.Data;

namespace Talletix.Services
{
    /// <summary>
    /// Loads per-workflow ledger display overrides stored as workflow files.
    /// </summary>
    public static class WorkflowLedgerDisplayConfigLoader
    {
        /// <summary>
        /// Loads display config overrides for all workflows in a workspace.
        /// </summary>
        public static IWorkflowLedgerDisplayConfigProvider Load(
            Workspace               workspace,
            IConsoleLogger?         log = null)
        {
            ArgumentNullException.ThrowIfNull(workspace);

            // Keys ignore case, so two workflows whose names differ only by case share one entry
            // and the later one read wins.
            Dictionary<string, string> configs = new(StringComparer.OrdinalIgnoreCase);

            foreach (WorkflowDefinition workflow in workspace.GetWorkflows())
            {
                if (workspace.TryReadWorkflowFile(
                        workflow.Name,
                        "workflow-ledger.display.json",
                        out string json))
                {
                    configs[workflow.Name] = json;
                }
            }

            WorkflowLedgerDisplayConfigProvider provider =
                WorkflowLedgerDisplayConfigProvider.FromJsonByWorkflow(configs);

            // Nothing is logged when no workflow has the file.
            if (configs.Count > 0)
            {
                log?.Log(
                    "INFO",
                    $"Loaded {configs.Count} workflow ledger display config file(s)");
            }

            foreach (string workflowName in configs.Keys)
            {
                // An invalid config only produces a warning. It does not stop the load.
                if (provider.TryGetInvalidConfigError(workflowName, out string error))
                {
                    log?.Log(
                        "WARN",
                        $"Workflow '{workflowName}' ledger display config is invalid: {error}");
                }
            }

            return provider;
        }
    }
}
