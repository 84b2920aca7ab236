using System.Collections.Concurrent;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Talletix.Actions;
using Talletix.Data;
using Talletix.Scripting;

namespace Talletix.Services;

/// <summary>
/// The host's script executor: runs page JavaScript in the browser tabs, forwards pane calls to
/// the host's pane manager and console output to the console logger. Page calls work once the
/// host has called Initialize with its tabs; before that they fail.
///
/// Async scripts are function bodies that may await. WebView2 does not wait for promises, so the
/// body runs in a wrapper that posts an "asyncScriptResult" web message carrying a correlation id;
/// the host routes those messages to HandleAsyncScriptResult, which completes the waiting call.
/// It is also the pane manager that scripts reach through ScriptContext.Panes.
/// </summary>
public sealed class ScriptExecutorService : IScriptExecutor, IPaneManager
{
    private readonly IConsoleLogger _logger;
    private readonly IDispatcher _dispatcher;
    private readonly ConcurrentDictionary<string, TaskCompletionSource<AsyncScriptResultMessage>> _pending = new();
    private IBrowserTabManager? _tabManager;
    private IWebView2TabAccessor? _webViews;
    private IDocumentLayoutService _layout;
    private ActionSequenceStorage? _sequenceStorage;
    private IActionPlayer? _player;
    private IPaneManager _panes = new UnavailablePaneManager();

    public ScriptExecutorService(IConsoleLogger logger, IDispatcher dispatcher, IDocumentLayoutService layout)
    {
        _logger = logger;
        _dispatcher = dispatcher;
        _layout = layout;
    }

    /// <summary>Connects the executor to the host's tabs, panes and playback; a null layout keeps the current one.</summary>
    public void Initialize(
        IBrowserTabManager tabManager,
        IWebView2TabAccessor webViews,
        IDocumentLayoutService? layoutService,
        ActionSequenceStorage sequenceStorage,
        IActionPlayer playbackManager,
        IPaneManager paneManager)
    {
        _tabManager = tabManager;
        _webViews = webViews;
        _layout = layoutService ?? _layout;
        _sequenceStorage = sequenceStorage;
        _player = playbackManager;
        _panes = paneManager;
    }

    public CoreWebView2? GetCurrentWebView() => GetActiveWebView();
    public CoreWebView2? GetActiveWebView() => _webViews is null ? null : _dispatcher.Invoke(() => _webViews.GetActiveWebView());
    public CoreWebView2? GetWebViewForTab(string tabId) => _webViews is null ? null : _dispatcher.Invoke(() => _webViews.GetWebViewForTab(tabId));
    public IBrowserTabManager? GetBrowserTabManager() => _tabManager;
    public IDocumentLayoutService GetLayoutService() => _layout;
    public ISequenceRepository GetSequenceRepository() => _sequenceStorage?.Repository ?? throw NotInitialized();
    public IActionPlayer GetPlaybackManager() => _player ?? throw NotInitialized();

    public string GetCurrentUrl()
        => GetActiveWebView() is { } webView ? _dispatcher.Invoke(() => webView.Source) ?? "" : "";

    public Task<string> ExecuteScriptAsync(string script) => RunAsync(GetActiveWebView(), script);

    public Task<string> ExecuteScriptOnTabAsync(string tabId, string script) => RunAsync(GetWebViewForTab(tabId), script, tabId);

    public Task<string> ExecuteAsyncScriptAsync(string asyncScript, int timeoutMs = 30000)
        => RunAsyncBodyAsync(GetActiveWebView(), asyncScript, timeoutMs, null);

    public Task<string> ExecuteAsyncScriptOnTabAsync(string tabId, string asyncScript, int timeoutMs = 30000)
        => RunAsyncBodyAsync(GetWebViewForTab(tabId), asyncScript, timeoutMs, tabId);

    public Task ExecuteEmbeddedScriptAsync(string resourceName)
        => ExecuteScriptAsync(EmbeddedScriptLoader.GetScriptContent(resourceName));

    /// <summary>Completes the async script call the message answers; messages of unknown or finished calls are ignored.</summary>
    public void HandleAsyncScriptResult(string messageJson)
    {
        var message = JsonConvert.DeserializeObject<AsyncScriptResultMessage>(messageJson);
        if (message is null || !_pending.TryRemove(message.CorrelationId, out var waiting)) return;
        waiting.TrySetResult(message);
    }

    public void ShowPane(string paneName) => _panes.ShowPane(paneName);
    public void HidePane(string paneName) => _panes.HidePane(paneName);
    public void TogglePane(string paneName) => _panes.TogglePane(paneName);
    public void FocusPane(string paneName) => _panes.FocusPane(paneName);

    public void LogToConsole(string level, string message) => _logger.Log(level, message);
    public void LogToConsole(string level, string message, string taskId) => _logger.Log(level, message, taskId);

    /// <summary>The script's completion value as JSON text, as WebView2 returns it.</summary>
    private Task<string> RunAsync(CoreWebView2? webView, string script, string? tabId = null)
        => webView is null
            ? Task.FromException<string>(NoTab(tabId))
            : _dispatcher.Invoke(() => webView.ExecuteScriptAsync(script));

    /// <summary>
    /// The body's result as JSON text, or null when it returned nothing. A page error throws
    /// InvalidOperationException; no answer within timeoutMs throws TimeoutException.
    /// </summary>
    private async Task<string> RunAsyncBodyAsync(CoreWebView2? webView, string body, int timeoutMs, string? tabId)
    {
        if (webView is null) throw NoTab(tabId);
        var correlationId = Guid.NewGuid().ToString("N");
        var waiting = new TaskCompletionSource<AsyncScriptResultMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[correlationId] = waiting;
        var wrapper = $$"""
            (async () => {
              const post = m => window.chrome.webview.postMessage(JSON.stringify(Object.assign({ type: 'asyncScriptResult', correlationId: '{{correlationId}}' }, m)));
              try {
                const result = await (async () => {
            {{body}}
                })();
                post({ success: true, result: result === undefined ? null : result });
              } catch (e) {
                post({ success: false, error: String((e && e.message) || e) });
              }
            })();
            null;
            """;
        try
        {
            await _dispatcher.Invoke(() => webView.ExecuteScriptAsync(wrapper));
            var message = await waiting.Task.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs));
            if (!message.Success) throw new InvalidOperationException(message.Error ?? "The page script failed.");
            return message.Result is null ? null! : JsonConvert.SerializeObject(message.Result);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException($"The page script did not answer within {timeoutMs} ms.");
        }
        finally
        {
            _pending.TryRemove(correlationId, out _);
        }
    }

    private static InvalidOperationException NoTab(string? tabId) => new(tabId is null
        ? "No browser tab is active."
        : $"Browser tab '{tabId}' is not available.");

    private static InvalidOperationException NotInitialized() => new("The script executor has not been initialized by its host.");
}
