/*
 * Declares factories that build workspace repositories and services, each from a database path or
 * an index path supplied by the caller.
 */
using Talletix.Data;
using Talletix.Scripting;

namespace Talletix.Services;

public interface IWorkspaceServiceFactory
{
    IScriptStoreRepository CreateStore(string dbPath);
    IScriptQueueRepository CreateQueue(string dbPath);
    ISearchIndexService CreateSearch(string indexPath);
    /// <summary>
    /// The transition validator is optional and defaults to null when the caller omits it.
    /// </summary>
    IWorkflowLedgerRepository CreateWorkflowLedger(
        string dbPath,
        IWorkflowLedgerTransitionValidator? transitionValidator = null);
    ICapturedResultRepository CreateCapturedResults(string dbPath);
    IOperationsRepository CreateOperations(string dbPath);
}
