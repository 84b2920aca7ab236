/*
 * Exposes the current workspace, which may be null, with its script store, queue, search index,
 * ledger, captured results, operations and display config. Workflow switches and refreshes are
 * requested here, and ActiveWorkflowChanged carries a possibly null name.
 */
namespace Talletix.Services;

using Talletix.Data;
using Talletix.Scripting;

public interface IMcpWorkspaceServices
{
    Workspace? CurrentWorkspace { get; }
    IScriptStoreRepository Store { get; }
    IScriptQueueRepository Queue { get; }
    ISearchIndexService Search { get; }
    IWorkflowLedgerRepository WorkflowLedger { get; }
    ICapturedResultRepository CapturedResults { get; }
    IOperationsRepository Operations { get; }
    IWorkflowLedgerDisplayConfigProvider WorkflowLedgerDisplayConfig { get; }
    string ActiveWorkflowName { get; }

    event Action<string?>? ActiveWorkflowChanged;

    void RequestWorkflowSwitch(string name);
    void RequestWorkflowRefresh();
}
