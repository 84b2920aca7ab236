/*
 * Pauses browser network traffic in WebView2 tabs through the DevTools Protocol Fetch domain and
 * decides, for each paused request, whether to let it through, fail it, answer it with a made-up
 * response, or hand it to a script or the UI for a decision. Tabs are registered with AttachToTab,
 * and Enable subscribes to Fetch.requestPaused on each one, so OnRequestPaused receives every
 * request at both the request and the response stage. Rules are checked in insertion order, and
 * the first match picks the action. Script and UI pauses each park a PendingInterceptRequest
 * holding a TaskCompletionSource, which the Signal* methods complete. A timeout default of
 * Continue keeps the browser from stalling, and DispatchDecision turns the result into one final
 * Fetch command.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Talletix;
using Talletix.Data;
using Microsoft.Web.WebView2.Core;

namespace Talletix.Scripting;

/// <summary>
/// Rule access is guarded by _rulesLock, and the pending-request maps are concurrent dictionaries.
/// The tab, receiver and handler dictionaries and the response-mark set have no lock.
/// </summary>
public class RequestInterceptionService : IDisposable, IRequestInterceptionService, IRequestInterceptionRuntimeService
{
    private readonly List<InterceptionRule> _rules = [];
    private readonly object _rulesLock = new();
    /// <summary>
    /// The keys are the tabs that Enable and Disable walk. The value is the tab id given to
    /// AttachToTab.
    /// </summary>
    private readonly Dictionary<CoreWebView2, string> _attachedTabs = [];
    /// <summary>
    /// The receiver and the exact delegate instance are stored per tab so the same handler can be
    /// unsubscribed later. A new lambda would not be equal to the one that was added.
    /// </summary>
    private readonly Dictionary<CoreWebView2, CoreWebView2DevToolsProtocolEventReceiver> _receivers = [];
    private readonly Dictionary<CoreWebView2, EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs>> _handlers = [];

    /// <summary>
    /// Keyed by script task id rather than CDP request id, because a script identifies itself by
    /// the task it runs as. Entries live only while HandleScriptAction is waiting.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingInterceptRequest> _pendingScriptRequests = new();

    /// <summary>
    /// Keyed by CDP request id. Used by both the request-stage and the response-stage UI pause.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingInterceptRequest> _uiPendingRequests = new();
    private readonly HashSet<string> _pendingResponseInterceptIds = new(); // CDP requestIds that need response-stage pause

    private readonly ScriptLanguageEngineRegistry _engineRegistry;
    private bool _disposed;
    private ScriptTaskManager? _taskManager;
    private IScriptContextFactory? _contextFactory;
    private Workspace? _workspace;

    /// <summary>
    /// The engine is cancelled after this many milliseconds, and the wait for its decision is 500
    /// ms longer.
    /// </summary>
    private const int DefaultScriptTimeoutMs = 5000;
    /// <summary>
    /// Two minutes for a person to act on a paused request before it is continued automatically.
    /// </summary>
    private const int DefaultUiPauseTimeoutMs = 120_000;

    public bool IsEnabled { get; private set; }
    /// <summary>
    /// Only Enable and Disable set this, always together with IsEnabled, so while the service is
    /// enabled every request that matches no rule goes to the UI.
    /// </summary>
    public bool PauseAll { get; private set; }

    /// <summary>
    /// Raised only after a matched rule's action has been applied. Unmatched UI pauses and
    /// response-stage pauses do not raise it.
    /// </summary>
    public event Action<string, string, string>? RequestIntercepted; // url, method, action
    public event Action<PendingInterceptRequest>? RequestPausedForUi;
    public event Action<string>? UiRequestCompleted; // cdpRequestId — signal UI bar to close

    public RequestInterceptionService(ScriptLanguageEngineRegistry? engineRegistry = null)
    {
        // With no registry supplied, the default registry is used to pick the script engine by
        // language.
        _engineRegistry = engineRegistry ?? ScriptLanguageEngineRegistry.CreateDefault();
    }

    /// <summary>
    /// Both services must be set before Script rules can run. Until then HandleScriptAction just
    /// continues the request.
    /// </summary>
    public void SetScriptServices(ScriptTaskManager taskManager, IScriptContextFactory contextFactory)
    {
        _taskManager = taskManager;
        _contextFactory = contextFactory;
    }

    public void SetWorkspace(Workspace workspace)
    {
        _workspace = workspace;
    }

    public void Enable()
    {
        // A second Enable returns here, so attached tabs do not get Fetch enabled twice.
        if (IsEnabled)
            return;
        IsEnabled = true;
        PauseAll = true;

        // The key list is copied before the loop, and each tab is enabled without awaiting.
        // Failures are swallowed inside EnableFetchDomainAsync.
        foreach (var webView in _attachedTabs.Keys.ToList())
            _ = EnableFetchDomainAsync(webView);
    }

    /// <summary>
    /// Mark a CDP requestId for response-stage interception.
    /// The request will be paused when the response headers arrive.
    /// </summary>
    public void MarkForResponseIntercept(string cdpRequestId)
    {
        // Each mark is consumed by the first response-stage pause for that id in
        // HandleUiPauseResponse. The mark is a plain set entry with no expiry, and Disable clears
        // all marks.
        _pendingResponseInterceptIds.Add(cdpRequestId);
    }

    public void Disable()
    {
        if (!IsEnabled)
            return;
        IsEnabled = false;
        PauseAll = false;

        // Marks are dropped so that a later Enable does not inherit response pauses from before.
        _pendingResponseInterceptIds.Clear();

        foreach (var webView in _attachedTabs.Keys.ToList())
            _ = DisableFetchDomainAsync(webView);

        // Any request waiting on the UI is released with Continue. The waiting handler then
        // removes the entry from _uiPendingRequests and sends the CDP command. Script pauses are
        // not touched here and end on their own timeout.
        foreach (var (requestId, pending) in _uiPendingRequests)
            pending.Tcs.TrySetResult(new InterceptDecision { Kind = InterceptDecisionKind.Continue });
    }

    /// <summary>
    /// Duplicate ids are not rejected. The rule's own Id is returned so the caller can remove it
    /// later.
    /// </summary>
    public string AddRule(InterceptionRule rule)
    {
        lock (_rulesLock)
            _rules.Add(rule);
        return rule.Id;
    }

    public bool RemoveRule(string id)
    {
        // Removes every rule with this id, and reports true if at least one was removed.
        lock (_rulesLock)
            return _rules.RemoveAll(r => r.Id == id) > 0;
    }

    public void ClearRules()
    {
        lock (_rulesLock)
            _rules.Clear();
    }

    public IReadOnlyList<InterceptionRule> GetRules()
    {
        // Returns a copy, so callers can enumerate it while rules change.
        lock (_rulesLock)
            return _rules.ToList();
    }

    public void AttachToTab(CoreWebView2 webView, string tabId)
    {
        // Re-attaching the same WebView overwrites the stored tab id.
        _attachedTabs[webView] = tabId;
        if (IsEnabled)
            _ = EnableFetchDomainAsync(webView);
    }

    public void DetachFromTab(CoreWebView2 webView)
    {
        // Only a registered tab is unhooked. Unknown WebViews are ignored.
        if (_attachedTabs.Remove(webView))
        {
            // The handler is unsubscribed here. DisableFetchDomainAsync then finds nothing left to
            // remove and only sends Fetch.disable.
            if (_receivers.Remove(webView, out var receiver) && _handlers.Remove(webView, out var handler))
                receiver.DevToolsProtocolEventReceived -= handler;
            if (IsEnabled)
                _ = DisableFetchDomainAsync(webView);
        }
    }

    private async Task EnableFetchDomainAsync(CoreWebView2 webView)
    {
        try
        {
            // The handler is hooked before Fetch.enable, so a request paused as soon as the enable
            // completes is still handled and continued.
            var receiver = webView.GetDevToolsProtocolEventReceiver("Fetch.requestPaused");
            EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> handler =
                (_, e) => OnRequestPaused(webView, e);
            receiver.DevToolsProtocolEventReceived += handler;
            _receivers[webView] = receiver;
            _handlers[webView] = handler;

            // Every URL is paused twice, at the Request stage before sending and at the Response
            // stage once headers arrive. Each pause must be answered with continue, fail or
            // fulfill, or the browser waits.
            await webView.CallDevToolsProtocolMethodAsync(
                "Fetch.enable",
                "{\"patterns\": [{\"urlPattern\":\"*\",\"requestStage\":\"Request\"},{\"urlPattern\":\"*\",\"requestStage\":\"Response\"}]}");
        }
        catch
        {
            // Ignore if tab doesn't support fetch interception
        }
    }

    private async Task DisableFetchDomainAsync(CoreWebView2 webView)
    {
        try
        {
            // Unhooking happens before Fetch.disable, so no late pause event reaches
            // OnRequestPaused for this tab.
            if (_receivers.Remove(webView, out var receiver) && _handlers.Remove(webView, out var handler))
                receiver.DevToolsProtocolEventReceived -= handler;

            await webView.CallDevToolsProtocolMethodAsync("Fetch.disable", "{}");
        }
        catch
        {
            // Ignore
        }
    }

    // ---------------------------------------------------------------
    // CDP paused-request handler
    // ---------------------------------------------------------------

    private async void OnRequestPaused(CoreWebView2 webView, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        try
        {
            // The method is async void because it runs as an event handler. Every exception has to
            // be caught here, because nothing awaits it.
            using var doc = JsonDocument.Parse(e.ParameterObjectAsJson);
            var root = doc.RootElement;
            var requestId = root.GetProperty("requestId").GetString()!;
            var request = root.GetProperty("request");
            var url = request.GetProperty("url").GetString()!;
            var method = request.GetProperty("method").GetString()!;
            // resourceType is optional in the event, and null is passed on when it is missing.
            string? resourceType = root.TryGetProperty("resourceType", out var rt) ? rt.GetString() : null;

            // Detect whether this is a request or response stage
            bool isResponseStage = root.TryGetProperty("responseStatusCode", out _);

            if (isResponseStage)
            {
                // Response-stage pauses skip rule matching entirely. Only ids marked through
                // MarkForResponseIntercept are held, and all others are continued.
                await HandleUiPauseResponse(webView, requestId, request, root, resourceType);
                return;
            }


            // The first rule in list order whose URL glob and method both match wins.
            var rule = FindMatchingRule(url, method);
            if (rule is null)
            {
                // No rule matched — in pause-all mode, surface to UI
                if (PauseAll)
                    await HandleUiPause(webView, requestId, request, resourceType);
                else
                    await ContinueRequest(webView, requestId);
                return;
            }

            // Each branch awaits the CDP action before raising RequestIntercepted. For Pause and
            // Script that can mean the event is raised seconds or minutes after the request
            // arrived.
            switch (rule.Action)
            {
                case InterceptionAction.Block:
                    await FailRequest(webView, requestId);
                    RequestIntercepted?.Invoke(url, method, "Block");
                    break;

                case InterceptionAction.ModifyHeaders:
                    await ContinueWithModifiedHeaders(webView, requestId, request, rule);
                    RequestIntercepted?.Invoke(url, method, "ModifyHeaders");
                    break;

                case InterceptionAction.Mock:
                    await FulfillRequest(webView, requestId, rule);
                    RequestIntercepted?.Invoke(url, method, "Mock");
                    break;

                case InterceptionAction.Script:
                    await HandleScriptAction(webView, requestId, request, resourceType, rule);
                    RequestIntercepted?.Invoke(url, method, "Script");
                    break;

                case InterceptionAction.Pause:
                    await HandleUiPause(webView, requestId, request, resourceType);
                    RequestIntercepted?.Invoke(url, method, "Pause");
                    break;

                default:
                    await ContinueRequest(webView, requestId);
                    RequestIntercepted?.Invoke(url, method, "Continue");
                    break;
            }
        }
        catch
        {
            // Best-effort — try to continue the request on error
            try
            {
                // The event is parsed again because the original requestId variable is out of
                // scope here. If the first failure came from parsing, this parse fails too and the
                // request stays paused.
                using var doc = JsonDocument.Parse(e.ParameterObjectAsJson);
                var requestId = doc.RootElement.GetProperty("requestId").GetString()!;
                await ContinueRequest(webView, requestId);
            }
            catch
            {
                // Last resort — nothing we can do
            }
        }
    }

    private async Task HandleScriptAction(CoreWebView2 webView, string cdpRequestId, JsonElement request, string? resourceType, InterceptionRule rule)
    {
        // Any missing prerequisite (services, script path, readable file) falls back to a plain
        // continue, so a misconfigured Script rule never blocks traffic.
        if (_taskManager is null || _contextFactory is null)
        {
            await ContinueRequest(webView, cdpRequestId);
            return;
        }

        // Resolve the script path
        if (string.IsNullOrEmpty(rule.ScriptPath))
        {
            await ContinueRequest(webView, cdpRequestId);
            return;
        }

        string scriptSource;
        try
        {
            scriptSource = ResolveAndReadScript(rule.ScriptPath);
        }
        catch
        {
            await ContinueRequest(webView, cdpRequestId);
            return;
        }

        // Headers come from the CDP request object and keep the case the browser used.
        var (url, method, headers, postData) = ExtractRequestData(request);

        // RunContinuationsAsynchronously keeps the awaiting code below from running inline on the
        // script thread that calls TrySetResult.
        var tcs = new TaskCompletionSource<InterceptDecision>(TaskCreationOptions.RunContinuationsAsynchronously);

        var pending = new PendingInterceptRequest
        {
            CdpRequestId = cdpRequestId,
            WebView = webView,
            Url = url,
            Method = method,
            Headers = headers,
            PostData = postData,
            ResourceType = resourceType,
            Tcs = tcs,
            PausedAt = DateTime.UtcNow
        };

        // This token source cancels itself after 5 seconds. The engine receives its token and
        // stops the script then.
        var taskCts = new CancellationTokenSource(DefaultScriptTimeoutMs);
        var displayName = $"Intercept: {method} {TruncateUrl(url)}";
        // The script is registered with the task manager as an external task. Its Id is the key
        // that SignalContinue, SignalRespond and SignalAbort look up in _pendingScriptRequests.
        var scriptTask = _taskManager.RegisterExternalTask(displayName, taskCts, ScriptTaskOrigin.Intercept);
        // The pending entry is stored before the script starts, so a signal sent early in the
        // script still finds it.
        _pendingScriptRequests[scriptTask.Id] = pending;

        // Fire-and-forget: execute the script asynchronously
        _ = Task.Run(async () =>
        {
            IScriptEngine? engine = null;
            try
            {
                var ctx = _contextFactory.Create();
                // The context carries the task id, which is how the script's signal calls name
                // this pending request.
                ctx.TaskId = scriptTask.Id;
                ctx.Origin = ScriptTaskOrigin.Intercept;
                var timeout = TimeSpan.FromMilliseconds(DefaultScriptTimeoutMs);
                var language = _engineRegistry.DetectLanguage(rule.ScriptPath);
                engine = _engineRegistry.Create(language, ctx, timeout, taskCts.Token);
                // Only a ClearScriptEngine is given the script path. Other engines run the source
                // alone.
                if (engine is ClearScriptEngine clearScriptEngine)
                    clearScriptEngine.SetScriptPath(rule.ScriptPath);

                var result = await engine.ExecuteAsync(scriptSource);
                // The task manager records the outcome. The request decision comes only from tcs,
                // which the script may already have set through a Signal call.
                if (result.Success)
                    _taskManager.CompleteExternalTask(scriptTask.Id, ScriptTaskStatus.Succeeded);
                else
                    _taskManager.CompleteExternalTask(scriptTask.Id, ScriptTaskStatus.Failed, errorMessage: result.Error);
            }
            catch (OperationCanceledException)
            {
                _taskManager.CompleteExternalTask(scriptTask.Id, ScriptTaskStatus.Cancelled);
            }
            catch (Exception ex)
            {
                _taskManager.CompleteExternalTask(scriptTask.Id, ScriptTaskStatus.Failed, errorMessage: ex.Message);
            }
            finally
            {
                engine?.Dispose();
                // If script didn't call continue/respond/abort, default to continue
                tcs.TrySetResult(new InterceptDecision { Kind = InterceptDecisionKind.Continue });
            }
        });

        // Wait for script decision with timeout safety
        InterceptDecision decision;
        try
        {
            // 500 ms of slack past the engine timeout lets the finally block above set its default
            // before this wait gives up. If the wait still times out, the request is continued.
            using var waitCts = new CancellationTokenSource(DefaultScriptTimeoutMs + 500);
            decision = await tcs.Task.WaitAsync(waitCts.Token);
        }
        catch
        {
            decision = new InterceptDecision { Kind = InterceptDecisionKind.Continue };
        }
        finally
        {
            // Removing the entry makes a signal that arrives late return false instead of
            // completing a decision nobody reads.
            _pendingScriptRequests.TryRemove(scriptTask.Id, out _);
        }

        // Apply decision
        await DispatchDecision(webView, cdpRequestId, headers, decision);
    }

    private string ResolveAndReadScript(string scriptPath)
    {
        // Try as absolute path
        if (Path.IsPathRooted(scriptPath) && File.Exists(scriptPath))
            return File.ReadAllText(scriptPath);

        // Resolve relative to workspace/project scripts folder
        if (_workspace is not null)
        {
            // The workspace resolver returns null when it cannot find the script.
            var resolved = _workspace.ResolveScriptPath(scriptPath);
            if (resolved is not null)
                return File.ReadAllText(resolved);
        }

        // HandleScriptAction catches this and continues the request.
        throw new FileNotFoundException($"Intercept script not found: {scriptPath}");
    }

    private static string TruncateUrl(string url)
        => url.Length > 60 ? url[..57] + "..." : url;

    // ---------------------------------------------------------------
    // UI pause path (auto-pause all requests until user acts)
    // ---------------------------------------------------------------

    private async Task HandleUiPause(CoreWebView2 webView, string cdpRequestId, JsonElement request, string? resourceType)
    {
        var (url, method, headers, postData) = ExtractRequestData(request);
        var tcs = new TaskCompletionSource<InterceptDecision>(TaskCreationOptions.RunContinuationsAsynchronously);

        var pending = new PendingInterceptRequest
        {
            CdpRequestId = cdpRequestId,
            WebView = webView,
            Url = url,
            Method = method,
            Headers = headers,
            PostData = postData,
            ResourceType = resourceType,
            Tcs = tcs,
            PausedAt = DateTime.UtcNow
        };

        // The pending entry is stored before the event is raised, so a UI handler that answers at
        // once already finds it through the Signal methods.
        _uiPendingRequests[cdpRequestId] = pending;
        RequestPausedForUi?.Invoke(pending);

        InterceptDecision decision;
        try
        {
            using var timeoutCts = new CancellationTokenSource(DefaultUiPauseTimeoutMs);
            // If no decision arrives within the timeout, the request is continued rather than left
            // paused.
            decision = await tcs.Task.WaitAsync(timeoutCts.Token);
        }
        catch
        {
            // Timeout or cancellation — auto-continue to avoid stalling the browser
            decision = new InterceptDecision { Kind = InterceptDecisionKind.Continue };
        }
        finally
        {
            // The entry is removed and the UI told to close before the CDP command is sent. The
            // decision is final at this point even if dispatch then fails.
            _uiPendingRequests.TryRemove(cdpRequestId, out _);
            UiRequestCompleted?.Invoke(cdpRequestId);
        }

        await DispatchDecision(webView, cdpRequestId, headers, decision);
    }

    // ---------------------------------------------------------------
    // Response-stage pause path
    // ---------------------------------------------------------------

    private async Task HandleUiPauseResponse(CoreWebView2 webView, string cdpRequestId, JsonElement request, JsonElement root, string? resourceType)
    {
        // Only pause response if it was marked for response-stage interception
        if (!_pendingResponseInterceptIds.Remove(cdpRequestId))
        {
            await ContinueRequest(webView, cdpRequestId);
            return;
        }

        var (url, method, reqHeaders, postData) = ExtractRequestData(request);
        // Present at this stage, since OnRequestPaused only routes here when responseStatusCode
        // exists.
        var responseStatusCode = root.GetProperty("responseStatusCode").GetInt32();

        // Response headers arrive as an array of name/value pairs. In this case-insensitive map a
        // repeated name keeps its last value.
        var responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("responseHeaders", out var respHeadersElem))
        {
            foreach (var header in respHeadersElem.EnumerateArray())
            {
                var name = header.GetProperty("name").GetString()!;
                var value = header.GetProperty("value").GetString() ?? "";
                responseHeaders[name] = value;
            }
        }

        // Try to get response body
        string? responseBody = null;
        try
        {
            // The body can only be read while the response is paused. Any failure leaves
            // ResponseBody null, and the pause still goes ahead.
            var bodyResult = await webView.CallDevToolsProtocolMethodAsync(
                "Fetch.getResponseBody",
                JsonSerializer.Serialize(new { requestId = cdpRequestId }));
            using var bodyDoc = JsonDocument.Parse(bodyResult);
            var bodyStr = bodyDoc.RootElement.GetProperty("body").GetString() ?? "";
            var base64 = bodyDoc.RootElement.TryGetProperty("base64Encoded", out var b64) && b64.GetBoolean();
            // A base64 body is decoded and then read as UTF-8 text. For example "aGk=" becomes
            // "hi".
            responseBody = base64
                ? Encoding.UTF8.GetString(Convert.FromBase64String(bodyStr))
                : bodyStr;
        }
        catch
        {
            // Body not available - continue anyway
        }

        var tcs = new TaskCompletionSource<InterceptDecision>(TaskCreationOptions.RunContinuationsAsynchronously);

        var pending = new PendingInterceptRequest
        {
            CdpRequestId = cdpRequestId,
            WebView = webView,
            Url = url,
            Method = method,
            Headers = reqHeaders,
            PostData = postData,
            ResourceType = resourceType,
            Tcs = tcs,
            PausedAt = DateTime.UtcNow,
            IsResponseStage = true,
            ResponseStatusCode = responseStatusCode,
            ResponseHeaders = responseHeaders,
            ResponseBody = responseBody
        };

        // The same CDP id used by the request-stage pause is free again here, because that pause
        // removed its entry before continuing the request.
        _uiPendingRequests[cdpRequestId] = pending;
        RequestPausedForUi?.Invoke(pending);

        InterceptDecision decision;
        try
        {
            using var timeoutCts = new CancellationTokenSource(DefaultUiPauseTimeoutMs);
            decision = await tcs.Task.WaitAsync(timeoutCts.Token);
        }
        catch
        {
            decision = new InterceptDecision { Kind = InterceptDecisionKind.Continue };
        }
        finally
        {
            _uiPendingRequests.TryRemove(cdpRequestId, out _);
            UiRequestCompleted?.Invoke(cdpRequestId);
        }

        // Request headers are passed because a Continue with modifications rebuilds the header
        // list from them. Respond replaces the server's response with the given one, and Abort
        // fails the request.
        await DispatchDecision(webView, cdpRequestId, reqHeaders, decision);
    }

    // ---------------------------------------------------------------
    // UI signal methods
    // ---------------------------------------------------------------

    public PendingInterceptRequest? GetUiPendingRequest(string cdpRequestId)
    {
        // Returns null when the id is not paused or has already been decided.
        _uiPendingRequests.TryGetValue(cdpRequestId, out var p);
        return p;
    }

    public IReadOnlyList<PendingInterceptRequest> GetUiPendingRequests()
        => _uiPendingRequests.Values.ToList();

    public bool SignalUiContinue(string cdpRequestId,
        Dictionary<string, string>? modifiedHeaders = null, string? modifiedUrl = null)
    {
        // False when the request is unknown or already finished.
        if (!_uiPendingRequests.TryGetValue(cdpRequestId, out var pending))
            return false;
        // The first signal wins. A second signal, or one after the timeout default, returns false
        // from TrySetResult.
        return pending.Tcs.TrySetResult(new InterceptDecision
        {
            Kind = InterceptDecisionKind.Continue,
            ModifiedHeaders = modifiedHeaders,
            ModifiedUrl = modifiedUrl
        });
    }

    public bool SignalUiRespond(string cdpRequestId,
        int statusCode, Dictionary<string, string>? headers, string? body)
    {
        if (!_uiPendingRequests.TryGetValue(cdpRequestId, out var pending))
            return false;
        // The status code, headers and body go straight into Fetch.fulfillRequest. Null headers
        // become a plain-text Content-Type there.
        return pending.Tcs.TrySetResult(new InterceptDecision
        {
            Kind = InterceptDecisionKind.Respond,
            StatusCode = statusCode,
            ResponseHeaders = headers,
            ResponseBody = body
        });
    }

    public bool SignalUiAbort(string cdpRequestId, string? reason = null)
    {
        if (!_uiPendingRequests.TryGetValue(cdpRequestId, out var pending))
            return false;
        // Without a reason, the request fails with BlockedByClient.
        return pending.Tcs.TrySetResult(new InterceptDecision
        {
            Kind = InterceptDecisionKind.Abort,
            ErrorReason = reason ?? "BlockedByClient"
        });
    }

    // ---------------------------------------------------------------
    // Script-path signal methods (IRequestInterceptionService)
    // ---------------------------------------------------------------

    public IPendingInterceptRequest? GetPendingRequest(string taskId)
        => _pendingScriptRequests.TryGetValue(taskId, out var p) ? p : null;

    public bool SignalContinue(string taskId,
        Dictionary<string, string>? modifiedHeaders = null, string? modifiedUrl = null)
    {
        if (!_pendingScriptRequests.TryGetValue(taskId, out var pending))
            return false;
        // Modified headers are merged over the request's own headers in BuildContinueParams. They
        // do not replace the whole header set.
        return pending.Tcs.TrySetResult(new InterceptDecision
        {
            Kind = InterceptDecisionKind.Continue,
            ModifiedHeaders = modifiedHeaders,
            ModifiedUrl = modifiedUrl
        });
    }

    public virtual bool SignalRespond(string taskId, int statusCode,
        Dictionary<string, string>? headers, string? body)
    {
        if (!_pendingScriptRequests.TryGetValue(taskId, out var pending))
            return false;
        // Same first-signal-wins rule as the UI path, with the pending request found by the
        // script's task id.
        return pending.Tcs.TrySetResult(new InterceptDecision
        {
            Kind = InterceptDecisionKind.Respond,
            StatusCode = statusCode,
            ResponseHeaders = headers,
            ResponseBody = body
        });
    }

    public bool SignalAbort(string taskId, string? reason = null)
    {
        if (!_pendingScriptRequests.TryGetValue(taskId, out var pending))
            return false;
        // The reason string is passed to Fetch.failRequest as errorReason unchanged.
        return pending.Tcs.TrySetResult(new InterceptDecision
        {
            Kind = InterceptDecisionKind.Abort,
            ErrorReason = reason ?? "BlockedByClient"
        });
    }

    /// <summary>
    /// Continue, Respond or Abort, read by DispatchDecision to choose one Fetch command.
    /// </summary>
    internal enum InterceptDecisionKind { Continue, Respond, Abort }

    /// <summary>
    /// One decision, produced by a Signal call, by a timeout, or by Disable and Dispose. Only the
    /// fields that fit its Kind are read.
    /// </summary>
    internal class InterceptDecision
    {
        public InterceptDecisionKind Kind { get; init; }
        public Dictionary<string, string>? ModifiedHeaders { get; init; }
        public string? ModifiedUrl { get; init; }
        public Dictionary<string, string>? ResponseHeaders { get; init; }
        public string? ResponseBody { get; init; }
        /// <summary>
        /// 200 is used when a Respond decision sets no code. Every Signal*Respond method here sets
        /// one explicitly.
        /// </summary>
        public int StatusCode { get; init; } = 200;
        public string? ErrorReason { get; init; }
    }

    /// <summary>
    /// Public view of a paused request for scripts and the UI. WebView and Tcs are internal so only
    /// this service can send the CDP reply or complete the decision.
    /// </summary>
    public class PendingInterceptRequest : IPendingInterceptRequest
    {
        public required string CdpRequestId { get; init; }
        /// <summary>
        /// Every construction site in this service sets WebView and Tcs, so the null! defaults are
        /// never read.
        /// </summary>
        internal CoreWebView2 WebView { get; init; } = null!;
        public required string Url { get; init; }
        public required string Method { get; init; }
        public required Dictionary<string, string> Headers { get; init; }
        public string? PostData { get; init; }
        public string? ResourceType { get; init; }
        internal TaskCompletionSource<InterceptDecision> Tcs { get; init; } = null!;
        public DateTime PausedAt { get; init; } = DateTime.UtcNow;

        // Response-stage fields
        public bool IsResponseStage { get; init; }
        /// <summary>
        /// Set only for response-stage pauses, where IsResponseStage is true.
        /// </summary>
        public int? ResponseStatusCode { get; init; }
        public Dictionary<string, string>? ResponseHeaders { get; init; }
        /// <summary>
        /// Null at the request stage, or when the body could not be read.
        /// </summary>
        public string? ResponseBody { get; init; }
    }

    // ---------------------------------------------------------------
    // Shared CDP action helpers
    // ---------------------------------------------------------------

    private static (string url, string method, Dictionary<string, string> headers, string? postData) ExtractRequestData(JsonElement request)
    {
        // The CDP request always has url and method. A missing property throws, and
        // OnRequestPaused then catches it and continues the request.
        var url = request.GetProperty("url").GetString()!;
        var method = request.GetProperty("method").GetString()!;

        // Request headers arrive as a JSON object, unlike the response-stage array, and are kept
        // with their original names. A null value becomes an empty string.
        var headers = new Dictionary<string, string>();
        if (request.TryGetProperty("headers", out var headersElem))
        {
            foreach (var header in headersElem.EnumerateObject())
                headers[header.Name] = header.Value.GetString() ?? "";
        }

        var postData = request.TryGetProperty("postData", out var postDataElem)
            ? postDataElem.GetString()
            : null;

        return (url, method, headers, postData);
    }

    /// <summary>
    /// Every paused request ends with exactly one of continueRequest, failRequest or
    /// fulfillRequest, chosen here.
    /// </summary>
    private static async Task DispatchDecision(CoreWebView2 webView, string cdpRequestId,
        Dictionary<string, string> originalHeaders, InterceptDecision decision)
    {
        switch (decision.Kind)
        {
            case InterceptDecisionKind.Respond:
                await FulfillRequestFromDecision(webView, cdpRequestId, decision);
                break;
            case InterceptDecisionKind.Abort:
                await FailRequest(webView, cdpRequestId, decision.ErrorReason ?? "BlockedByClient");
                break;
            default: // Continue
                // Without modifications the short continue is sent, which leaves headers and URL
                // exactly as the browser had them.
                if (decision.ModifiedHeaders != null || decision.ModifiedUrl != null)
                    await ContinueWithDecisionMods(webView, cdpRequestId, originalHeaders, decision);
                else
                    await ContinueRequest(webView, cdpRequestId);
                break;
        }
    }

    private static async Task ContinueRequest(CoreWebView2 webView, string requestId)
    {
        // Sending only requestId tells CDP to resume the request unchanged.
        await webView.CallDevToolsProtocolMethodAsync(
            "Fetch.continueRequest",
            JsonSerializer.Serialize(new { requestId }));
    }

    private static async Task FailRequest(CoreWebView2 webView, string requestId, string errorReason = "BlockedByClient")
    {
        await webView.CallDevToolsProtocolMethodAsync(
            "Fetch.failRequest",
            JsonSerializer.Serialize(new { requestId, errorReason }));
    }

    private static async Task ContinueWithModifiedHeaders(
        CoreWebView2 webView, string requestId, JsonElement request, InterceptionRule rule)
    {
        await webView.CallDevToolsProtocolMethodAsync(
            "Fetch.continueRequest", BuildRuleHeadersParams(requestId, request, rule));
    }

    /// <summary>Fetch.continueRequest parameters for a ModifyHeaders rule.</summary>
    internal static string BuildRuleHeadersParams(string requestId, JsonElement request, InterceptionRule rule)
    {
        // The header list is rebuilt in full because Fetch.continueRequest replaces all headers
        // when it is given any.
        var headers = new List<object>();

        // Add existing headers (except removed ones)
        if (request.TryGetProperty("headers", out var existingHeaders))
        {
            foreach (var header in existingHeaders.EnumerateObject())
            {
                // Skip headers in the remove list
                if (rule.RemoveHeaders != null && rule.RemoveHeaders.Any(h => 
                    string.Equals(h, header.Name, StringComparison.OrdinalIgnoreCase)))
                    continue;
                headers.Add(new { name = header.Name, value = header.Value.GetString() });
            }
        }

        // Add new headers from the rule
        if (rule.AddHeaders != null)
        {
            // Added headers are appended after the kept ones without merging. For example {Accept:
            // a, Cookie: c}, removing cookie and adding X-A: 1, gives [Accept a, X-A 1].
            foreach (var (key, value) in rule.AddHeaders)
            {
                headers.Add(new { name = key, value });
            }
        }

        return JsonSerializer.Serialize(new
        {
            requestId,
            headers
        });
    }

    private static async Task ContinueWithDecisionMods(
        CoreWebView2 webView, string requestId,
        Dictionary<string, string> originalHeaders, InterceptDecision decision)
    {
        await webView.CallDevToolsProtocolMethodAsync(
            "Fetch.continueRequest",
            BuildContinueParams(requestId, originalHeaders, decision.ModifiedHeaders, decision.ModifiedUrl));
    }

    /// <summary>Fetch.continueRequest parameters for a Continue decision that changes headers or the URL.</summary>
    internal static string BuildContinueParams(string requestId,
        Dictionary<string, string> originalHeaders, Dictionary<string, string>? modifiedHeaders, string? modifiedUrl)
    {
        var headers = new List<object>();

        // Copying into a case-insensitive map lets a modified header replace the original whatever
        // its case. Original accept=x plus modified Accept=y gives one entry, named accept, with
        // value y.
        var merged = new Dictionary<string, string>(originalHeaders, StringComparer.OrdinalIgnoreCase);
        if (modifiedHeaders != null)
            foreach (var (k, v) in modifiedHeaders)
                merged[k] = v;

        foreach (var (k, v) in merged)
            headers.Add(new { name = k, value = v });

        // When there is no modified URL the url property is left out, so CDP keeps the original
        // address.
        return modifiedUrl != null
            ? JsonSerializer.Serialize(new { requestId, url = modifiedUrl, headers })
            : JsonSerializer.Serialize(new { requestId, headers });
    }

    private static async Task FulfillRequestFromDecision(CoreWebView2 webView,
        string requestId, InterceptDecision decision)
    {
        // Used for Respond decisions from scripts or the UI, at either stage.
        await webView.CallDevToolsProtocolMethodAsync(
            "Fetch.fulfillRequest",
            BuildFulfillParams(requestId, decision.StatusCode, decision.ResponseHeaders, decision.ResponseBody));
    }

    private static async Task FulfillRequest(CoreWebView2 webView, string requestId, InterceptionRule rule)
    {
        // Used for Mock rules, which answer from the rule's fields without contacting the server.
        await webView.CallDevToolsProtocolMethodAsync(
            "Fetch.fulfillRequest",
            BuildFulfillParams(requestId, rule.MockStatusCode, rule.MockHeaders, rule.MockBody));
    }

    /// <summary>Fetch.fulfillRequest parameters: a reply made here instead of by the server.</summary>
    internal static string BuildFulfillParams(string requestId, int statusCode,
        Dictionary<string, string>? responseHeaders, string? responseBody)
    {
        var headers = new List<object>();

        // Null headers get a single text/plain Content-Type. An empty but non-null dictionary
        // sends no headers at all.
        if (responseHeaders != null)
        {
            foreach (var (k, v) in responseHeaders)
                headers.Add(new { name = k, value = v });
        }
        else
        {
            headers.Add(new { name = "Content-Type", value = "text/plain" });
        }

        // CDP expects the body in base64, so the text is encoded as UTF-8 first: "hi" becomes
        // "aGk=". A null body becomes an empty string.
        var body = responseBody != null
            ? Convert.ToBase64String(Encoding.UTF8.GetBytes(responseBody))
            : "";

        return JsonSerializer.Serialize(new
        {
            requestId,
            responseCode = statusCode,
            responseHeaders = headers,
            body
        });
    }

    private InterceptionRule? FindMatchingRule(string url, string method)
    {
        lock (_rulesLock)
        {
            // Rules are checked in insertion order, and a rule with a null Method matches any
            // method, compared ignoring case.
            return _rules.FirstOrDefault(rule =>
                MatchesGlob(url, rule.UrlPattern) &&
                (rule.Method == null || string.Equals(rule.Method, method, StringComparison.OrdinalIgnoreCase)));
        }
    }

    private static bool MatchesGlob(string url, string pattern)
    {
        // The common catch-all skips building a regex.
        if (pattern == "*")
            return true;
        var regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
            .Replace("\\*", ".*")
            .Replace("\\?", ".") + "$";
        return System.Text.RegularExpressions.Regex.IsMatch(url, regex,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    public void Dispose()
    {
        // Repeated calls return here.
        if (_disposed) return;
        _disposed = true;
        // Release all pending UI requests by continuing them
        foreach (var (_, pending) in _uiPendingRequests)
            pending.Tcs.TrySetResult(new InterceptDecision { Kind = InterceptDecisionKind.Continue });
        _uiPendingRequests.Clear();
        // Handlers are unsubscribed without sending Fetch.disable. The dictionaries are cleared
        // afterwards, so later Detach or Disable calls find nothing to remove.
        foreach (var (webView, receiver) in _receivers)
        {
            if (_handlers.TryGetValue(webView, out var handler))
                receiver.DevToolsProtocolEventReceived -= handler;
        }
        _handlers.Clear();
        _receivers.Clear();
        _attachedTabs.Clear();
    }
}
