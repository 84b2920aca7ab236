using Talletix.Services;

namespace Talletix.Scripting;

public sealed partial class ScriptContext
{
    /// <summary>Which integrations (g.html, g.postgres, ...) this host offers; null offers none.</summary>
    public IScriptIntegrationCapabilityProvider? ScriptIntegrations { get; init; }
    public IHtmlConversionService? HtmlConversion { get; init; }
    public IMongodbScriptService? Mongodb { get; init; }
    public IPostgresScriptService? Postgres { get; init; }
    public IElasticsearchScriptService? Elasticsearch { get; init; }
    public IS3ScriptService? S3 { get; init; }
    public ISearchIndexService? Search { get; init; }
    public IRobotsComplianceService? Robots { get; init; }
    public INetworkCaptureService? NetworkCapture { get; init; }
    public IQueueWorkerService? Workers { get; init; }
    /// <summary>The open workspace and its active workflow.</summary>
    public IWorkspaceRuntimeContext? WorkspaceManager { get; init; }
    /// <summary>Switches the host's active workflow (g.workflows.switch); null where the host has no UI to switch.</summary>
    public IWorkflowBroker? WorkflowBroker { get; init; }
    /// <summary>Headers g.http adds to every request unless the script sets them itself.</summary>
    public IReadOnlyDictionary<string, string>? DefaultHeaders { get; init; }
    /// <summary>Sends g.http requests instead of the shared client's handler, e.g. through a host's proxy.</summary>
    public HttpMessageHandler? HttpMessageHandler { get; init; }
}

/// <summary>The desktop's workflow runtime controller is its broker.</summary>
public interface IWorkflowBroker
{
    Task<WorkflowSwitchResult> SwitchWorkflowAsync(string workflowName, CancellationToken cancellationToken = default);
}
