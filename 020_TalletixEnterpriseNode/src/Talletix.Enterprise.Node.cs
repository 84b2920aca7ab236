/*
 * Opens and closes per-workspace runtimes for Enterprise API leases, in which extractor
 * certification is the only service a caller receives. The factory claims each normalized
 * workspace root in a concurrent set, so only one lease runtime can be open per root at a time.
 * OpenAsync builds the workspace, its service manager and the extractor descriptor, contract,
 * health and certification chain. The returned runtime's DisposeAsync calls back into the
 * factory's CloseAsync, which shuts the services down and frees the root for the next lease.
 * Scripts run under a context whose browser, tab manager and host are stubs that either report
 * nothing or fail, and whose script integrations are all reported unavailable; a separate static
 * class holds the metric instruments for workspace revision materialization.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics.Metrics;
using System.Security.Principal;
using Talletix.Data;
using Talletix.Input;
using Talletix.Node;
using Talletix.Services;
using Talletix.Enterprise.Bundles;
using Talletix.Enterprise.DiscoveryProcessing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Data.Sqlite;
using Talletix.Scripting;
using Talletix.Semantics;
using Talletix.Actions;
using Microsoft.Extensions.DependencyInjection;

namespace Talletix.Enterprise.Node;

/// <summary>
/// Static instruments on one shared meter, created the first time the class is touched; a listener
/// must subscribe by MeterName to receive them.
/// </summary>
internal static class EnterpriseNodeWorkspaceRevisionMetrics
{
    public const string MeterName = "Talletix.Enterprise.Node.WorkspaceRevision";

    private static readonly Meter Meter = new(MeterName, "1.0.0");

    /// <summary>
    /// Durations are recorded in milliseconds, as the unit argument declares.
    /// </summary>
    internal static readonly Histogram<double> MaterializationDuration = Meter.CreateHistogram<double>(
        "talletix.enterprise.node.workspace_revision.materialization.duration",
        unit: "ms");

    internal static readonly Counter<long> MaterializationCompleted = Meter.CreateCounter<long>(
        "talletix.enterprise.node.workspace_revision.materialization.completed");
}

/// <summary>
/// Accepted true comes with a Runtime and a null FailureCode; a rejection comes with a short
/// failure code and a null Runtime.
/// </summary>
public sealed record NodeEnterpriseApiLeaseRuntimeOpenResult(
    bool Accepted,
    string? FailureCode,
    INodeEnterpriseApiLeaseRuntime? Runtime);

/// <summary>
/// Owns the set of leased workspace roots; every runtime it opens keeps a reference back to it so
/// that disposal can release its root here.
/// </summary>
internal sealed class NodeEnterpriseApiLeaseRuntimeFactory : INodeEnterpriseApiLeaseRuntimeFactory
{
    private readonly IWorkspaceServiceFactory _workspaceServiceFactory;
    private readonly IFileSystem _fileSystem;
    private readonly IRobotsComplianceService _robots;
    private readonly ScriptLanguageEngineRegistry _engineRegistry;
    private readonly NodeActivityLogService _activity;
    /// <summary>
    /// Used as a set, and the byte value is ignored. Comparison ignores case on Windows, so
    /// "C:\Work" and "c:\work" claim the same root; on other systems they are two distinct roots.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _activeWorkspaceRoots = new(
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public NodeEnterpriseApiLeaseRuntimeFactory(
        IWorkspaceServiceFactory workspaceServiceFactory,
        IFileSystem fileSystem,
        IRobotsComplianceService robots,
        ScriptLanguageEngineRegistry engineRegistry,
        NodeActivityLogService activity)
    {
        _workspaceServiceFactory = workspaceServiceFactory;
        _fileSystem = fileSystem;
        _robots = robots;
        _engineRegistry = engineRegistry;
        _activity = activity;
    }

    /// <summary>
    /// All work is synchronous, and results come back as completed tasks. The order matters:
    /// validate the path, then claim the root, then build services. Every failure after the claim
    /// releases the root again, so a failed open never leaves it marked busy. Cancellation is
    /// checked only once, at entry.
    /// </summary>
    public Task<NodeEnterpriseApiLeaseRuntimeOpenResult> OpenAsync(
        string workspaceRootPath,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Validation runs outside the try block, so an exception type it does not filter escapes
        // this method before any root has been claimed.
        if (!TryNormalizeWorkspaceRoot(workspaceRootPath, out string normalizedWorkspaceRootPath))
        {
            return Task.FromResult(Rejected("api-runtime-workspace-invalid"));
        }

        // A second open for a root that is already leased, including a concurrent one, is refused
        // here with "api-runtime-workspace-busy" until the first runtime is disposed.
        if (!_activeWorkspaceRoots.TryAdd(normalizedWorkspaceRootPath, 0))
        {
            return Task.FromResult(Rejected("api-runtime-workspace-busy"));
        }

        // Declared before the try block so the catch path can close a manager that was only partly
        // set up; it is still null if the failure happened before construction.
        WorkspaceServiceManager? workspaceServices = null;
        try
        {
            Talletix.Data.Workspace workspace = new(normalizedWorkspaceRootPath, _fileSystem);
            workspace.EnsureStructure();
            workspaceServices = new WorkspaceServiceManager(
                toolRegistry: null,
                _workspaceServiceFactory);
            // Activation matches an interactive ephemeral open without exposing host state.
            workspaceServices.OnEphemeralWorkspaceChanged(workspace);
            // A manager with no Operations after activation cannot serve certification, so the
            // lease is refused and the root is released.
            if (workspaceServices.Operations is null)
            {
                return Task.FromResult(RejectAndClose(normalizedWorkspaceRootPath, workspaceServices));
            }

            // Each lease builds its own service chain. Descriptors feed the contract and health
            // services, and the script-context factory, the script task manager and the file
            // system complete the certification service.
            ExtractorDescriptorManifestRepository manifests = new(_fileSystem);
            ExtractorDescriptorService descriptors = new(workspaceServices, manifests);
            ExtractorContractService contracts = new(workspaceServices, descriptors);
            ExtractorCertificationHealthService health = new(workspaceServices, descriptors);
            NodeEnterpriseApiScriptContextFactory scriptContexts = new(workspaceServices, descriptors, health, _robots);
            // Script engines are created through the registry's Create, and each script's language
            // is chosen by the registry's DetectLanguage.
            ScriptTaskManager scriptTasks = new(new ScriptRuntimeEngineFactory(_engineRegistry.Create), language: _engineRegistry.DetectLanguage);
            ExtractorCertificationService certification = new(
                workspaceServices,
                descriptors,
                contracts,
                scriptContexts,
                scriptTasks,
                _fileSystem);
            // The runtime holds the normalized root, not the caller's raw path, so CloseAsync
            // removes exactly the key that TryAdd inserted.
            INodeEnterpriseApiLeaseRuntime runtime = new NodeEnterpriseApiLeaseRuntime(
                this,
                normalizedWorkspaceRootPath,
                workspaceServices,
                certification);
            return Task.FromResult(new NodeEnterpriseApiLeaseRuntimeOpenResult(
                Accepted: true,
                FailureCode: null,
                Runtime: runtime));
        }
        catch
        {
            // Any failure during construction is turned into "api-runtime-open-failed". The
            // warning logged here carries no exception details.
            CloseWorkspaceServices(workspaceServices);
            _activeWorkspaceRoots.TryRemove(normalizedWorkspaceRootPath, out _);
            _activity.Warn("Enterprise API lease runtime could not be opened.", "Enterprise");
            return Task.FromResult(Rejected("api-runtime-open-failed"));
        }
    }

    /// <summary>
    /// Called only through the runtime's DisposeAsync. A fault while disposing certification is
    /// logged and not rethrown. The finally block still closes the workspace services and removes
    /// the root, so the root can always be leased again.
    /// </summary>
    internal async ValueTask CloseAsync(
        string workspaceRootPath,
        WorkspaceServiceManager workspaceServices,
        ExtractorCertificationService certification)
    {
        try
        {
            // The certification service is disposed when its type owns disposable resources.
            if ((object)certification is IAsyncDisposable disposable) await disposable.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
            _activity.Warn("Enterprise API lease certification shutdown failed.", "Enterprise");
        }
        finally
        {
            CloseWorkspaceServices(workspaceServices);
            _ = _activeWorkspaceRoots.TryRemove(workspaceRootPath, out _);
        }
    }

    /// <summary>
    /// Used when construction succeeded but the manager is not usable. It does the same cleanup as
    /// the catch path in OpenAsync, without logging.
    /// </summary>
    private NodeEnterpriseApiLeaseRuntimeOpenResult RejectAndClose(
        string workspaceRootPath,
        WorkspaceServiceManager workspaceServices)
    {
        CloseWorkspaceServices(workspaceServices);
        _activeWorkspaceRoots.TryRemove(workspaceRootPath, out _);
        return Rejected("api-runtime-open-failed");
    }

    /// <summary>
    /// Accepts null so that cleanup paths can call it before the manager exists. It signals
    /// workspace close first and then disposes the manager, and it disposes the manager even when
    /// the close signal throws.
    /// </summary>
    private static void CloseWorkspaceServices(WorkspaceServiceManager? workspaceServices)
    {
        if (workspaceServices is null)
        {
            return;
        }

        try
        {
            workspaceServices.OnWorkspaceClosed();
        }
        catch
        {
            // Disposal still releases the process-owned manager if graph shutdown faults.
        }

        workspaceServices.Dispose();
    }

    /// <summary>
    /// Resolves a relative path against the current directory and trims one trailing separator, so
    /// "/data/ws/" becomes "/data/ws". This keeps one workspace from producing two different keys.
    /// It fails on null or blank input, on a directory that does not exist, and on a reparse point
    /// such as a symbolic link or junction.
    /// </summary>
    private static bool TryNormalizeWorkspaceRoot(string? workspaceRootPath, out string normalizedRoot)
    {
        normalizedRoot = string.Empty;
        if (string.IsNullOrWhiteSpace(workspaceRootPath))
        {
            return false;
        }

        try
        {
            normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(workspaceRootPath));
            DirectoryInfo info = new(normalizedRoot);
            // Only the final directory is checked for a reparse point; its parent directories are
            // not inspected.
            return info.Exists && !info.Attributes.HasFlag(FileAttributes.ReparsePoint);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException
                                      or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static NodeEnterpriseApiLeaseRuntimeOpenResult Rejected(string failureCode) =>
        new(Accepted: false, FailureCode: failureCode, Runtime: null);
}

/// <summary>
/// The lease handle given to callers. It exposes certification and hands cleanup back to the
/// factory that created it.
/// </summary>
internal sealed class NodeEnterpriseApiLeaseRuntime : INodeEnterpriseApiLeaseRuntime
{
    private readonly NodeEnterpriseApiLeaseRuntimeFactory _owner;
    private readonly string _workspaceRootPath;
    private readonly WorkspaceServiceManager _workspaceServices;
    private readonly ExtractorCertificationService _certification;
    /// <summary>
    /// 0 while live and 1 once disposal has started; it changes only through Interlocked.
    /// </summary>
    private int _disposed;

    public NodeEnterpriseApiLeaseRuntime(
        NodeEnterpriseApiLeaseRuntimeFactory owner,
        string workspaceRootPath,
        WorkspaceServiceManager workspaceServices,
        ExtractorCertificationService certification)
    {
        _owner = owner;
        _workspaceRootPath = workspaceRootPath;
        _workspaceServices = workspaceServices;
        _certification = certification;
    }

    public IExtractorCertificationService Certification => _certification;

    public async ValueTask DisposeAsync()
    {
        // Only the first call to DisposeAsync goes on to close the services. Repeated or
        // concurrent calls return at once, so a root is never released twice by the same runtime.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        await _owner.CloseAsync(_workspaceRootPath, _workspaceServices, _certification).ConfigureAwait(false);
    }
}

/// <summary>
/// Builds script contexts for certification runs. These contexts can reach workspace, extractor,
/// health and robots services, while every browser and host capability is a stub.
/// </summary>
internal sealed class NodeEnterpriseApiScriptContextFactory : IScriptContextFactory
{
    /// <summary>
    /// The stubs hold no state, so one instance of each is shared across all factories and leases.
    /// </summary>
    private static readonly NodeEnterpriseApiBrowserAutomationService UnavailableBrowser = new();
    private static readonly NodeEnterpriseApiBrowserTabManager UnavailableTabs = new();
    private static readonly NodeEnterpriseApiScriptHost UnavailableHost = new(UnavailableTabs);
    private readonly WorkspaceServiceManager _workspaceServices;
    private readonly IExtractorDescriptorService _descriptors;
    private readonly IExtractorCertificationHealthService _health;
    private readonly IRobotsComplianceService _robots;
    private readonly IScriptIntegrationCapabilityProvider _scriptIntegrations;

    public NodeEnterpriseApiScriptContextFactory(
        WorkspaceServiceManager workspaceServices,
        IExtractorDescriptorService descriptors,
        IExtractorCertificationHealthService health,
        IRobotsComplianceService robots)
    {
        _workspaceServices = workspaceServices;
        _descriptors = descriptors;
        _health = health;
        _robots = robots;
        // Lease exports stay manifest-only; SDK paths must not create a
        // process-wide script-integration runtime or recorder from Node isolated proof.
        _scriptIntegrations = new ScriptIntegrationRegistry(
            ScriptIntegrationDescriptorCatalog.CreateContractDescriptors(),
            new NodeEnterpriseApiScriptIntegrationAvailabilityPolicy());
    }

    /// <summary>
    /// Each call returns a new context, but all contexts from one factory share the same per-lease
    /// services and the shared static stubs.
    /// </summary>
    public ScriptContext Create() => new()
    {
        Browser = UnavailableBrowser,
        ScriptExecutor = UnavailableHost,
        TabManager = UnavailableTabs,
        Extractors = _descriptors,
        ExtractorHealth = _health,
        ScriptIntegrations = _scriptIntegrations,
        Robots = _robots,
        WorkspaceManager = _workspaceServices,
    };
}

/// <summary>
/// Reports every capability as unavailable with the same reason, whatever the argument is.
/// </summary>
internal sealed class NodeEnterpriseApiScriptIntegrationAvailabilityPolicy : IScriptIntegrationAvailabilityPolicy
{
    private const string Reason = "External script integrations are not available in an Enterprise API lease runtime.";

    public ScriptIntegrationAvailability GetAvailability(ScriptIntegrationCapability capability)
        => new(false, Reason);
}

/// <summary>
/// A tab manager with no tabs. Event subscriptions are accepted and dropped. Queries return null,
/// empty, zero or false, and any call that would change tabs throws InvalidOperationException.
/// </summary>
internal sealed class NodeEnterpriseApiBrowserTabManager : IBrowserTabManager
{
    public event Action<BrowserTabInfo>? TabCreated { add { } remove { } }
    public event Action<BrowserTabInfo>? TabInitialized { add { } remove { } }
    public event Action<BrowserTabInfo>? TabClosing { add { } remove { } }
    public event Action<string>? TabClosed { add { } remove { } }
    public event Action<string?>? ActiveTabChanged { add { } remove { } }

    public string? ActiveTabId => null;
    /// <summary>
    /// Reading this property gives false, but setting it throws.
    /// </summary>
    public bool RedirectsBlocked { get => false; set => throw Unavailable(); }
    public int Count => 0;
    /// <summary>
    /// Returns a faulted task instead of throwing, so the exception appears when the caller awaits
    /// it.
    /// </summary>
    public Task<BrowserTabInfo> CreateTabAsync(string? name = null, TabOrigin origin = TabOrigin.Scripted)
        => Task.FromException<BrowserTabInfo>(Unavailable());
    public void CloseTab(string tabId) => throw Unavailable();
    public void CloseAllTabsNoCreate() => throw Unavailable();
    public void SetActiveTab(string tabId) => throw Unavailable();
    public BrowserTabInfo? GetTab(string tabId) => null;
    public BrowserTabInfo? GetActiveTab() => null;
    public IEnumerable<string> GetAllTabIds() => [];
    public IEnumerable<BrowserTabInfo> GetAllTabs() => [];
    public bool IsTabReady(string tabId) => false;
    public void MoveTab(string tabId, int index) => throw Unavailable();
    public void SetViewportByName(string tabId, string presetName) => throw Unavailable();
    public void SetViewportByDimensions(string tabId, int width, int height) => throw Unavailable();
    public BrowserViewportInfo? GetViewport(string tabId) => null;

    /// <summary>
    /// Internal so that the script host can raise the same tab message from GetCurrentUrl.
    /// </summary>
    internal static InvalidOperationException Unavailable()
        => new("Browser tabs are not available in an Enterprise API lease runtime.");
}

/// <summary>
/// Every asynchronous member returns a faulted task with the same InvalidOperationException.
/// CompareVisualProfiles is synchronous and throws directly, so a caller sees both failure styles.
/// </summary>
internal sealed class NodeEnterpriseApiBrowserAutomationService : IBrowserAutomationService
{
    public Task<StepResult> ExecuteCdpStepAsync(ActionStep step) => Failed<StepResult>();
    public Task<(bool success, string error)> ClickAsync(string selector, string selectorType = "css", string? tabId = null, CancellationToken cancellationToken = default, InputClickMode clickMode = InputClickMode.Standard) => Failed<(bool success, string error)>();
    public Task<(bool success, string error)> EnterTextAsync(string selector, string value, string selectorType = "css", string? tabId = null) => Failed<(bool success, string error)>();
    public Task<(bool success, string error)> SelectOptionAsync(string selector, string? value = null, string? label = null, int? index = null, string selectorType = "css", string? tabId = null) => Failed<(bool success, string error)>();
    public Task<(bool success, string error)> PressKeyAsync(string key, string? selector = null, string selectorType = "css", string? tabId = null) => Failed<(bool success, string error)>();
    public Task<(bool success, string error)> ScrollToAsync(string selector, string selectorType = "css", string? tabId = null) => Failed<(bool success, string error)>();
    public Task<(bool success, string error, string content)> ExtractContentAsync(string selector, string selectorType = "css", string? tabId = null) => Failed<(bool success, string error, string content)>();
    public Task<(bool success, string error)> WaitForElementAsync(string selector, int timeoutMs = 10000, bool visible = false, string selectorType = "css", string? tabId = null) => Failed<(bool success, string error)>();
    public Task<(bool success, string error)> WaitForDomStableAsync(int timeoutMs = 15000, int quietPeriodMs = 500, string? tabId = null) => Failed<(bool success, string error)>();
    public Task<(bool success, string error)> WaitForReadyAsync(string selector, int timeoutMs = 15000, int quietPeriodMs = 500, string selectorType = "css", string? tabId = null) => Failed<(bool success, string error)>();
    public Task<(bool success, string error)> WaitForShadowReadyAsync(IReadOnlyList<string> shadowPath, int timeoutMs = 15000, int quietPeriodMs = 500, string? tabId = null) => Failed<(bool success, string error)>();
    public Task<(bool success, string error)> WaitForClickableAsync(string selector, int timeoutMs = 5000, string selectorType = "css", string? tabId = null) => Failed<(bool success, string error)>();
    public Task<(bool success, string error)> WaitForTextAsync(string selector, string expectedText, int timeoutMs = 5000, string selectorType = "css", string? tabId = null) => Failed<(bool success, string error)>();
    public Task<NavigationOperationResult> NavigateToUrlAsync(string url, bool waitForLoad = true, string? tabId = null, StealthOptions? stealth = null, bool detectRedirects = false, CancellationToken cancellationToken = default) => Failed<NavigationOperationResult>();
    public Task<int> CountElementsAsync(string selector, string selectorType = "css", string? tabId = null) => Failed<int>();
    public Task<List<string>> GetElementXPathsAsync(string selector, string selectorType = "css", string? tabId = null) => Failed<List<string>>();
    public Task<List<Dictionary<string, string>>> GetElementsAsync(string selector, string selectorType, string[] attributeNames, string? tabId = null) => Failed<List<Dictionary<string, string>>>();
    public Task<string> GetDomAsync(string? tabId = null) => Failed<string>();
    public Task<string> GetPageSourceAsync(string? tabId = null) => Failed<string>();
    public Task<List<Dictionary<string, object>>> GetPageElementsAsync(string? tabId = null) => Failed<List<Dictionary<string, object>>>();
    public Task<DocumentProfileResult> ProfileDocumentAsync(DocumentProfileOptions options, CancellationToken cancellationToken = default) => Failed<DocumentProfileResult>();
    public Task<VisualProfileResult> ProfileVisualAsync(VisualProfileOptions options, CancellationToken cancellationToken = default) => Failed<VisualProfileResult>();
    public VisualProfileComparisonResult CompareVisualProfiles(VisualProfileResult left, VisualProfileResult right) => throw Unavailable();
    public Task<string> ExecuteJsAsync(string script, string? tabId = null) => Failed<string>();
    public Task<string> GetUrlAsync(string? tabId = null) => Failed<string>();
    public Task HighlightAsync(string selector, int durationMs = 2000, string selectorType = "css", string? tabId = null) => Failed();
    public Task<string?> ScreenshotAsync(string? path = null, string? tabId = null) => Failed<string?>();
    public Task<string?> ScreenshotElementAsync(string selector, string? path = null, string selectorType = "css", string? tabId = null) => Failed<string?>();
    public Task<string?> ScreenshotFullPageAsync(string? path = null, bool clean = false, string? tabId = null) => Failed<string?>();
    public Task<OcrResult> OcrAsync(OcrOptions options) => Failed<OcrResult>();

    /// <summary>
    /// These helpers build a new exception for each call, so faulted tasks never share an exception
    /// instance.
    /// </summary>
    private static Task Failed() => Task.FromException(Unavailable());
    private static Task<T> Failed<T>() => Task.FromException<T>(Unavailable());
    private static InvalidOperationException Unavailable()
        => new("Browser automation is not available in an Enterprise API lease runtime.");
}

/// <summary>
/// The tab manager is passed in so that GetBrowserTabManager returns the shared stub and not null.
/// Script execution fails, pane control throws, and there is no layout service.
/// </summary>
internal sealed class NodeEnterpriseApiScriptHost(IBrowserTabManager tabs) : IScriptHost
{
    public Task<string> ExecuteScriptAsync(string script) => Failed<string>();
    public Task<string> ExecuteScriptOnTabAsync(string tabId, string script) => Failed<string>();
    public Task<string> ExecuteAsyncScriptAsync(string asyncScript, int timeoutMs = 30000) => Failed<string>();
    public Task<string> ExecuteAsyncScriptOnTabAsync(string tabId, string asyncScript, int timeoutMs = 30000) => Failed<string>();
    public Task ExecuteEmbeddedScriptAsync(string resourceName) => Failed();
    /// <summary>
    /// Throws the tab manager's message, not this host's message, because the URL belongs to the
    /// absent active tab.
    /// </summary>
    public string GetCurrentUrl() => throw NodeEnterpriseApiBrowserTabManager.Unavailable();
    public IBrowserTabManager GetBrowserTabManager() => tabs;
    public IDocumentLayoutService? GetLayoutService() => null;
    public void ShowPane(string paneName) => throw Unavailable();
    public void HidePane(string paneName) => throw Unavailable();
    public void TogglePane(string paneName) => throw Unavailable();
    public void FocusPane(string paneName) => throw Unavailable();
    /// <summary>
    /// Console logging is accepted and dropped silently rather than failing, so scripts that log
    /// can still run.
    /// </summary>
    public void LogToConsole(string level, string message) { }
    public void LogToConsole(string level, string message, string taskId) { }

    private static Task Failed() => Task.FromException(Unavailable());
    private static Task<T> Failed<T>() => Task.FromException<T>(Unavailable());
    private static InvalidOperationException Unavailable()
        => new("Interactive host control is not available in an Enterprise API lease runtime.");
}
