/*
 * Looks up a workflow's ledger display config, or the error that made it invalid.
 */
namespace Talletix.Data;

public interface IWorkflowLedgerDisplayConfigProvider
{
    bool TryGetConfig(string workflowName, out WorkflowLedgerDisplayConfiguration config);

    bool TryGetInvalidConfigError(string workflowName, out string error);
}
