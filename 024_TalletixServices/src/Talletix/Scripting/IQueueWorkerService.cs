using Talletix.Data;

namespace Talletix.Scripting;

/// <summary>
/// Worker pools that run a script per queue item: pool definitions from the root and the active
/// workflow's queues.json, starting, stopping, pausing and one-shot runs.
/// </summary>
public interface IQueueWorkerService
{
    bool IsRunning { get; }
    bool IsPaused { get; }
    IReadOnlyList<WorkerPoolDefinition> Definitions { get; }
    IReadOnlyList<WorkerPoolDefinition> GlobalDefinitions { get; }
    IReadOnlyList<WorkerPoolDefinition> WorkflowDefinitions { get; }
    event Action? DefinitionsChanged;

    void SetWorkspace(Workspace workspace);
    void LoadConfig(Workspace workspace);
    void LoadGlobalConfig(Workspace workspace);
    void LoadWorkflowConfig(string workflowPath, Workspace workspace);
    void UnloadWorkflow();
    void Unload();
    void UnloadAll();

    void StartPool(string queueName);
    void Start(WorkerStartConfig config, ScriptTaskOrigin origin = ScriptTaskOrigin.System);
    /// <summary>Stops one queue's pool and RunOne tasks, or everything when queueName is null.</summary>
    void Stop(string? queueName = null);
    void Pause();
    void Resume();

    void RunOne(string queueName, bool debug = false);
    /// <summary>debug opens DevTools on the script, so it is allowed only where a user can interact.</summary>
    WorkerRunOneResult RunOneDetailed(string queueName, bool allowUserInteraction = false);
    WorkerRunOneResult RunOneForWorkflowRunDetailed(string queueName, string workflowRunId, bool debug = false);
    Task<WorkerRunOneCompletion> WaitForRunOneCompletionAsync(string taskId, CancellationToken cancellationToken = default);
    bool StopRunOne(string taskId);

    List<WorkerPoolStatus> GetStatus(bool includeQueueCounts = false);
    int GetQueueCount(string name);
    WorkerPoolDefinition? GetDefinition(string queueName);
    IReadOnlyList<WorkerPoolDefinition> ResolveDefinitions(IEnumerable<string> queueNames);

    void SetWorkerContext(string taskId, WorkerContext ctx);
    WorkerContext? GetWorkerContext(string taskId);
    void RemoveWorkerContext(string taskId);
    WorkerContext? FindContextForCurrentThread();
}
