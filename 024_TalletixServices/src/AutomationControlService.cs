/*
 * Exposes the browser's tabs and the current workspace to an automation caller, returning
 * success/error records instead of throwing for bad input. Reads of tab-manager and workspace
 * state, and tab activation, run inside `_dispatcher.Invoke`, while tab creation, navigation and
 * JavaScript calls are awaited outside it. Opening a workspace and shutting down go through
 * callbacks supplied later via `Configure`; until then those operations fail and `GetStatus`
 * reports them as unavailable. `WaitForActiveTabReadyAsync` polls the active tab until its
 * document reports "interactive" or "complete", or a clamped timeout passes.
 */
using System.Diagnostics;
using System.Text.Json;
using Talletix.Scripting;

namespace Talletix.Services;

public sealed class AutomationControlService : IAutomationControlService
{
    /// <summary>
    /// Upper bound for the readiness wait; larger requests are cut down to this two-minute limit.
    /// </summary>
    private const int MaxReadyWaitMs = 120_000;
    /// <summary>
    /// Pause between readiness polls, so a wait of 15000 ms makes roughly 150 checks at most.
    /// </summary>
    private const int ReadyPollDelayMs = 100;

    private readonly IBrowserTabManager _tabManager;
    private readonly IBrowserAutomationService _browserAutomation;
    private readonly WorkspaceServiceManager _workspaceServices;
    private readonly IDispatcher _dispatcher;
    /// <summary>
    /// Null until `Configure` runs; `OpenWorkspaceAsync` fails while null and `GetStatus` reports
    /// it as `CanOpenWorkspace`.
    /// </summary>
    private Func<string, Task>? _openWorkspaceAsync;
    private Func<Task>? _shutdownAsync;

    public AutomationControlService(
        IBrowserTabManager tabManager,
        IBrowserAutomationService browserAutomation,
        WorkspaceServiceManager workspaceServices,
        IDispatcher dispatcher)
    {
        _tabManager = tabManager;
        _browserAutomation = browserAutomation;
        _workspaceServices = workspaceServices;
        _dispatcher = dispatcher;
    }

    /// <summary>
    /// Stores the callbacks that `OpenWorkspaceAsync` and `ShutdownAsync` delegate to; a later call
    /// replaces both.
    /// </summary>
    public void Configure(Func<string, Task> openWorkspaceAsync, Func<Task> shutdownAsync)
    {
        _openWorkspaceAsync = openWorkspaceAsync;
        _shutdownAsync = shutdownAsync;
    }

    public AutomationControlStatus GetStatus()
    {
        // All status fields are read in one dispatcher call, so tab count, active tab and
        // workspace come from the same pass.
        return _dispatcher.Invoke(() =>
        {
            var workspace = _workspaceServices.CurrentWorkspace;
            return new AutomationControlStatus(
                HasWorkspace: workspace is not null,
                WorkspaceName: workspace?.Name,
                WorkspacePath: workspace?.RootPath,
                WorkflowName: _workspaceServices.ActiveWorkflowName,
                ActiveTabId: _tabManager.ActiveTabId,
                TabCount: _tabManager.Count,
                CanOpenWorkspace: _openWorkspaceAsync is not null,
                CanShutdown: _shutdownAsync is not null);
        });
    }

    public IReadOnlyList<AutomationTabSnapshot> GetTabs()
    {
        // Snapshots are built inside `Invoke` because `ToSnapshot` reads the active id and
        // readiness; sorting by name, then id, ignoring case, gives a stable order, e.g. "beta",
        // "Alpha" list as Alpha, beta.
        return _dispatcher.Invoke(() =>
            _tabManager.GetAllTabs()
                .Select(ToSnapshot)
                .OrderBy(tab => tab.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(tab => tab.Id, StringComparer.OrdinalIgnoreCase)
                .ToArray());
    }

    public async Task<AutomationOperationResult<AutomationTabSnapshot>> CreateTabAsync(
        string? name,
        string? url,
        bool activate,
        bool waitForLoad)
    {
        // A blank or whitespace name becomes null before the tab is created.
        var tab = await _tabManager.CreateTabAsync(TrimToNull(name));
        if (activate)
            _dispatcher.Invoke(() => _tabManager.SetActiveTab(tab.Id));

        if (!string.IsNullOrWhiteSpace(url))
        {
            // Navigation targets the new tab by id, so it works whether or not `activate` was set.
            var result = await _browserAutomation.NavigateToUrlAsync(url.Trim(), waitForLoad, tab.Id);
            if (!result.Success)
            {
                // The tab is not removed on navigation failure; the result carries its snapshot
                // plus the error, or a default message when none is given.
                return new AutomationOperationResult<AutomationTabSnapshot>(
                    false,
                    _dispatcher.Invoke(() => ToSnapshot(tab)),
                    result.Error ?? "Navigation failed.");
            }
        }

        return new AutomationOperationResult<AutomationTabSnapshot>(
            true,
            _dispatcher.Invoke(() => ToSnapshot(tab)));
    }

    public AutomationOperationResult ActivateTab(string tabId)
    {
        if (string.IsNullOrWhiteSpace(tabId))
            return new AutomationOperationResult(false, "tabId is required.");

        return _dispatcher.Invoke(() =>
        {
            // Lookup and activation share one dispatcher call; an unknown id returns a failure and
            // leaves the active tab unchanged.
            if (_tabManager.GetTab(tabId) is null)
                return new AutomationOperationResult(false, $"Tab '{tabId}' was not found.");

            _tabManager.SetActiveTab(tabId);
            return new AutomationOperationResult(true);
        });
    }

    public async Task<AutomationOperationResult> OpenWorkspaceAsync(string path)
    {
        if (_openWorkspaceAsync is null)
            return new AutomationOperationResult(false, "Automation workspace opener is not configured.");

        if (string.IsNullOrWhiteSpace(path))
            return new AutomationOperationResult(false, "path is required.");

        // Relative paths resolve against the process's current directory, and the callback always
        // receives the absolute path.
        var fullPath = Path.GetFullPath(path.Trim());
        if (!Directory.Exists(fullPath))
            return new AutomationOperationResult(false, $"Workspace path does not exist: {fullPath}");

        // Exceptions from the callback propagate to the caller rather than becoming a failed
        // result.
        await _openWorkspaceAsync(fullPath);
        return new AutomationOperationResult(true);
    }

    public async Task<AutomationTabReadyStatus> WaitForActiveTabReadyAsync(int timeoutMs)
    {
        // A non-positive timeout means the 15000 ms default; other values are clamped to
        // 1..120000, e.g. 500000 becomes 120000.
        var timeout = Math.Clamp(timeoutMs <= 0 ? 15_000 : timeoutMs, 1, MaxReadyWaitMs);
        var stopwatch = Stopwatch.StartNew();
        string? lastError = null;
        string? readyState = null;

        // The active tab is re-read every pass, so switching tabs mid-wait changes which tab is
        // checked.
        while (stopwatch.ElapsedMilliseconds <= timeout)
        {
            var tab = _dispatcher.Invoke(() =>
            {
                var active = _tabManager.GetActiveTab();
                return active is null ? null : ToSnapshot(active);
            });

            if (tab is null)
            {
                lastError = "No active tab.";
            }
            else if (!tab.Ready)
            {
                lastError = "Active tab WebView2 is not ready.";
            }
            else
            {
                try
                {
                    // A state such as "loading" falls through and the loop polls again after the
                    // delay.
                    readyState = await ReadDocumentReadyStateAsync(tab.Id);
                    if (readyState is "interactive" or "complete")
                    {
                        return new AutomationTabReadyStatus(
                            true,
                            tab.Id,
                            tab.Url,
                            readyState,
                            null,
                            (int)stopwatch.ElapsedMilliseconds);
                    }

                    // Clears any earlier error, so a timeout while the page is merely still
                    // loading reports the default timeout message.
                    lastError = null;
                }
                catch (Exception ex)
                {
                    // Script failures are recorded and polling continues rather than ending the
                    // wait.
                    lastError = ex.Message;
                }
            }

            // The check happens before the delay, so total time can exceed the timeout by about
            // one poll plus one script call.
            await Task.Delay(ReadyPollDelayMs);
        }

        // On timeout, the tab reported is whichever is active now, with the last ready state seen
        // and the last error or a default.
        return _dispatcher.Invoke(() =>
        {
            var active = _tabManager.GetActiveTab();
            return new AutomationTabReadyStatus(
                false,
                active?.Id,
                active?.Url,
                readyState,
                lastError ?? "Timed out waiting for active tab readiness.",
                (int)stopwatch.ElapsedMilliseconds);
        });
    }

    public async Task<AutomationOperationResult> ShutdownAsync()
    {
        if (_shutdownAsync is null)
            return new AutomationOperationResult(false, "Automation shutdown is not configured.");

        await _shutdownAsync();
        return new AutomationOperationResult(true);
    }

    private async Task<string?> ReadDocumentReadyStateAsync(string tabId)
    {
        // The result arrives JSON-encoded, so a string comes quoted, e.g. "\"complete\""
        // deserializes to complete.
        var json = await _browserAutomation.ExecuteJsAsync("document.readyState", tabId);
        if (string.IsNullOrWhiteSpace(json) || json == "null")
            return null;

        try
        {
            return JsonSerializer.Deserialize<string>(json);
        }
        catch
        {
            // If the text is not a valid JSON string, surrounding quotes are stripped instead.
            return json.Trim('"');
        }
    }

    /// <summary>
    /// Reads `ActiveTabId` and `IsTabReady`, so every caller here runs it inside
    /// `_dispatcher.Invoke`; the origin enum is rendered in lowercase.
    /// </summary>
    private AutomationTabSnapshot ToSnapshot(BrowserTabInfo tab)
    {
        return new AutomationTabSnapshot(
            tab.Id,
            tab.Name,
            tab.Url,
            tab.PageTitle,
            tab.Id == _tabManager.ActiveTabId,
            _tabManager.IsTabReady(tab.Id),
            tab.Origin.ToString().ToLowerInvariant());
    }

    private static string? TrimToNull(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
