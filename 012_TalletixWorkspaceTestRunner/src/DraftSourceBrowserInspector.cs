/*
 * Loads one saved source in a WebView2 control placed in a WPF ContentControl, answers every page
 * request through the resources object, and returns evidence built from a bounded outline of the
 * rendered page. InspectAsync checks the selection, lets only one inspection run at a time, adds a
 * 40-second deadline and moves the work onto the host's dispatcher. The UI-thread method sets up a
 * private profile, refuses permissions, popups, downloads, frame navigation and authentication,
 * and injects Guard before navigating. It then polls Guard's state probe until the page stops
 * changing and runs Capture. The captured HTML is projected to visible text and combined with
 * request counters into an evidence record. The finally block waits for in-flight request handlers
 * before it disposes the response streams they use.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Talletix.Workspace.Authoring;
using Talletix.Workspace.Authoring.Http;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Talletix.Workspace.TestRunner;
/// <summary>A one-source dedicated WebView outline. The Studio app performs no DOM semantic extraction.</summary>
public sealed class DraftSourceBrowserInspector(ContentControl host,
    Func<Task<CoreWebView2Environment>> environment, WorkspaceSourceInspectionOptions options,
    Action? show = null) : IWorkspaceSourceBrowserInspector {
    /// <summary>
    /// Registered to run in each new document before page scripts. It counts DOM mutations modulo
    /// 1,000,000 and blocked events up to 1000. It replaces the listed constructors with
    /// non-configurable functions that throw, so page code cannot restore them. It also exposes
    /// __talletixInspectionState, which the settle loop and Capture both read.
    /// </summary>
    private const string Guard = """
(() => {
  let mutations = 0, blocked = 0;
  const observer = new MutationObserver(() => { mutations = (mutations + 1) % 1000000; });
  observer.observe(document, { subtree: true, childList: true, characterData: true, attributes: true });
  document.addEventListener('securitypolicyviolation', () => { blocked = Math.min(1000, blocked + 1); });
  for (const name of ['WebSocket', 'WebTransport', 'RTCPeerConnection', 'webkitRTCPeerConnection', 'Worker', 'SharedWorker']) {
    Object.defineProperty(globalThis, name, { value: function () { blocked = Math.min(1000, blocked + 1); throw new Error('Unavailable during source inspection'); }, writable: false, configurable: false });
  }
  Object.defineProperty(globalThis, '__talletixInspectionState', {
    value: () => ({ mutations, blocked, readyState: document.readyState }), writable: false, configurable: false
  });
})();
""";
    /// <summary>
    /// Walks the body depth-first with an explicit stack. Each element's closing tag is pushed
    /// before its children, and the children are pushed in reverse order. For &lt;p&gt;hi&lt;/p&gt;
    /// the script emits "&lt;p&gt;", then pushes "&lt;/p&gt;" and then "hi"; "hi" pops first, then
    /// "&lt;/p&gt;". Output stops at 120,000 characters, 4096 visited nodes or depth 32, and any of
    /// these limits sets truncated. Only id, class, role and href attributes of up to 2048
    /// characters are kept, escaped.
    /// </summary>
    private const string Capture = """
(() => {
  const output = [], pending = [[document.body, 0]];
  let size = 0, visited = 0, truncated = false;
  const escape = value => value.replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/"/g, '&quot;');
  const append = value => { if (size + value.length > 120000) { truncated = true; return false; } output.push(value); size += value.length; return true; };
  while (pending.length) {
    const [node, depth] = pending.pop(); if (!node) continue;
    if (typeof node === 'string') { if (!append(node)) break; continue; }
    if (++visited > 4096 || depth > 32) { truncated = true; break; }
    if (node.nodeType === 3) {
      const text = node.textContent; if (text.length > 120000) truncated = true;
      if (!append(escape(text.slice(0, 120000)))) break; continue;
    }
    if (node.nodeType !== 1 || /^(script|style|template|iframe|object|embed|form|input|textarea|select|button)$/i.test(node.localName)
        || node.hidden || node.getAttribute('aria-hidden') === 'true') continue;
    const style = getComputedStyle(node); if (style.display === 'none' || style.visibility === 'hidden' || style.visibility === 'collapse') continue;
    let tag = '<' + node.localName;
    for (const name of ['id', 'class', 'role', 'href']) {
      const value = node.getAttribute(name); if (value && value.length <= 2048) tag += ' ' + name + '="' + escape(value) + '"';
    }
    if (!append(tag + '>')) break;
    pending.push(['</' + node.localName + '>', depth]);
    // Breadth is bounded before queuing children; a huge DOM cannot grow the pending stack without limit.
    for (let i = Math.min(node.childNodes.length, 4096) - 1; i >= 0; i--) {
      if (pending.length >= 4096) { truncated = true; break; } pending.push([node.childNodes[i], depth + 1]);
    }
    if (node.childNodes.length > 4096) truncated = true;
  }
  const state = globalThis.__talletixInspectionState();
  return { html: '<body>' + output.join('') + '</body>', readyState: state.readyState, blocked: state.blocked,
    viewportWidth: innerWidth, viewportHeight: innerHeight, truncated };
})();
""";
    /// <summary>
    /// Has a single slot; callers take it with a zero wait, so a concurrent call fails at once
    /// instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _slot = new(1, 1);
    public async ValueTask<WorkspaceSourceEvidence> InspectAsync(WorkspaceSourceInspectionSelection selection,
        CancellationToken token = default) {
        selection.Validate(selection.Scope, selection.Request);
        if (selection.Request.Mode != "browser")
            throw new WorkspaceSourceInspectionException("source-type", "Choose rendered browser inspection.");
        // A zero timeout returns false immediately when another inspection holds the slot; a
        // cancelled token throws instead.
        if (!await _slot.WaitAsync(0, token))
            throw new WorkspaceSourceInspectionException("source-busy",
                "A rendered inspection is already active. Wait for it to finish.");
        // Cancels when the caller cancels or when 40 seconds have passed, whichever comes first.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(40));
        // InvokeAsync yields an operation that wraps the inspection task, so the first await gets
        // the task and the second awaits its result.
        try { return await await host.Dispatcher.InvokeAsync(() => InspectOnUiAsync(selection, deadline.Token)); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) {
            throw new WorkspaceSourceInspectionException("source-timeout",
                "Rendered inspection exceeded 40 seconds. No extractor was executed.");
        }
        finally { _slot.Release(); }
    }
    // Every Dispatcher item receives a completion await; a discarded child task would acknowledge the item before WebView2 finished.
    private async Task<WorkspaceSourceEvidence> InspectOnUiAsync(WorkspaceSourceInspectionSelection selection,
        CancellationToken token) {
        using WorkspaceSourceBrowserResources resources = new(selection, options);
        // Cancelled in the finally block so that reads still running for page requests stop.
        using var requests = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Response bodies must stay open until their handlers finish; they are disposed last.
        var streams = new List<MemoryStream>();
        var active = new List<Task>();
        // Renders at a fixed 1600×900 logical size, which the Viewbox scales to the host.
        // IsHitTestVisible=false keeps the user from clicking or scrolling the page.
        using var browser = new WebView2 { Width = 1600, Height = 900, IsHitTestVisible = false };
        Viewbox view = new() { Child = browser, Stretch = Stretch.Uniform };
        host.Content = view;
        show?.Invoke();
        CoreWebView2? core = null;
        bool closed = false;
        try {
            CoreWebView2Environment env = await environment().WaitAsync(token);
            CoreWebView2ControllerOptions coreOptions = env.CreateCoreWebView2ControllerOptions();
            // A new GUID-named private profile per run keeps cookies and cache separate between
            // runs; the finally block deletes it.
            coreOptions.ProfileName = "StudioInspection_" + Guid.NewGuid().ToString("N");
            coreOptions.IsInPrivateModeEnabled = true;
            await browser.EnsureCoreWebView2Async(env, coreOptions).WaitAsync(token);
            core = browser.CoreWebView2;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.Profile.IsGeneralAutofillEnabled = false;
            core.Profile.IsPasswordAutosaveEnabled = false;
            // Each refusal calls resources.Block, which feeds resources.BlockedRequests in the
            // observation. Certificate errors are cancelled without counting.
            core.PermissionRequested += (_, e) => { e.State = CoreWebView2PermissionState.Deny; resources.Block(); };
            core.NewWindowRequested += (_, e) => { e.Handled = true; resources.Block(); };
            core.DownloadStarting += (_, e) => { e.Cancel = true; resources.Block(); };
            core.FrameNavigationStarting += (_, e) => { e.Cancel = true; resources.Block(); };
            core.ServerCertificateErrorDetected += (_, e) => e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
            core.BasicAuthenticationRequested += (_, e) => { e.Cancel = true; resources.Block(); };
            // The wildcard filter over all contexts and source kinds sends every request to the
            // handler below, which supplies the response.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
            core.WebResourceRequested += (_, e) => {
                // The deferral lets ServeAsync set the response later; its finally block completes
                // it.
                Microsoft.Web.WebView2.Core.CoreWebView2Deferral deferral = e.GetDeferral();
                // Completed tasks are pruned first so the list holds only handlers still in
                // flight.
                active.RemoveAll(pending => pending.IsCompleted); active.Add(ServeAsync(e, deferral));
            };
            TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>
                navigated = new(TaskCreationOptions.RunContinuationsAsynchronously);
            ulong? navigation = null;
            int navigations = 0;
            core.NavigationStarting += (_, e) => {
                // Cancels a navigation whose URL is not allowed, the fifth and any later
                // navigation, and any navigation after the result is set. Otherwise it records the
                // id of the navigation to wait for.
                if (!resources.Allows(e.Uri) || ++navigations > 4 || navigated.Task.IsCompleted) {
                    e.Cancel = true; resources.Block();
                    navigated.TrySetException(new WorkspaceSourceInspectionException("source-redirect",
                        "The page left its saved origin or exceeded its navigation limit."));
                } else { navigation = e.NavigationId; }
            };
            core.NavigationCompleted += (_, e) => {
                // Only the most recently accepted navigation completes the task; completions of
                // earlier, redirected navigations are ignored.
                if (e.NavigationId == navigation) navigated.TrySetResult(e);
            };
            // Awaited before Navigate so Guard is already present in the first document.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(Guard).WaitAsync(token);
            core.Navigate(selection.Url);
            CoreWebView2NavigationCompletedEventArgs completed =
                await navigated.Task.WaitAsync(token);
            // Requires a successful navigation, a status of 200–299, and a final URL still allowed
            // by resources.
            if (!completed.IsSuccess || completed.HttpStatusCode is < 200 or > 299 ||
                !resources.Allows(core.Source))
                throw new WorkspaceSourceInspectionException("source-http",
                    "The rendered source did not complete a successful HTML navigation. It may need resources that this bounded inspection blocks.");
            string finalUrl = core.Source;
            string? lastProbe = null;
            int quiet = 0;
            string probe = "";
            // Polls up to 20 times, 250 ms apart, and stops after three identical probes in a row.
            // For probes A,B,B,B,B, quiet goes 0,0,1,2,3, so the loop ends after five polls. Any
            // mutation changes the serialized probe and resets quiet to 0.
            for (int attempt = 0; attempt < 20 && quiet < 3; attempt++) {
                await Task.Delay(250, token);
                probe = await core.ExecuteScriptAsync("globalThis.__talletixInspectionState()").WaitAsync(token);
                if (probe.Length > 2048) throw new WorkspaceSourceInspectionException("source-unavailable",
                    "The browser observation exceeded its bounds.");
                quiet = probe == lastProbe ? quiet + 1 : 0; lastProbe = probe;
            }
            string json = await core.ExecuteScriptAsync(Capture).WaitAsync(token);
            // The URL must still equal the one recorded after navigation, so navigation during
            // settling rejects the capture.
            if (json.Length > 1_048_576 || core.Source != finalUrl || !resources.Allows(core.Source))
                throw new WorkspaceSourceInspectionException("source-redirect",
                    "The rendered document changed during inspection. Inspect the saved source again.");
            // Web defaults match camelCase properties such as html and readyState
            // case-insensitively; MaxDepth limits nesting.
            CaptureResult? captured = JsonSerializer.Deserialize<CaptureResult>(json,
                new JsonSerializerOptions(JsonSerializerDefaults.Web) { MaxDepth = 8 });
            // 131,072 leaves room above the script's 120,000-character limit for the body wrapper.
            if (captured is null || captured.Html is null || captured.Html.Length > 131_072 ||
                captured.Blocked is < 0 or > 1000)
                throw new WorkspaceSourceInspectionException("source-unavailable",
                    "The browser did not return a bounded document outline.");
            (string fingerprint, string visibleText, bool sanitizerTruncated) =
                WorkspaceSourceEvidenceHttpFetcher.Project(captured.Html, "text/html",
                    new Uri(finalUrl), captured.Truncated);
            // The second argument is true when the loop ran out of attempts before three quiet
            // probes. The blocked total from both sides is capped at 1000. The last value counts
            // handlers still running.
            WorkspaceSourceBrowserObservation observation = new(captured.ReadyState, quiet < 3,
                Math.Min(1000, resources.BlockedRequests + captured.Blocked),
                captured.ViewportWidth, captured.ViewportHeight, active.Count(task => !task.IsCompleted));
            // The evidence is marked truncated for any cut, an unsettled page, a blocked request
            // or a pending request.
            WorkspaceSourceEvidence evidence = new(selection, DateTimeOffset.UtcNow, finalUrl,
                completed.HttpStatusCode, "text/html", "rendered-outline", visibleText,
                captured.Truncated || sanitizerTruncated || observation.SettleTimedOut ||
                    observation.BlockedRequests > 0 || observation.PendingRequests > 0, Browser: observation);
            evidence.Validate(selection.Scope, selection.Request);
            return evidence;

            // Runs once per intercepted request. It checks closed after the read so that no
            // response is set once teardown has begun. An empty body passes a null stream.
            async Task ServeAsync(CoreWebView2WebResourceRequestedEventArgs request,
                Microsoft.Web.WebView2.Core.CoreWebView2Deferral deferral) {
                try {
                    WorkspaceSourceBrowserResource item = await resources.ReadAsync(request.Request.Uri,
                        request.Request.Method, request.ResourceContext == CoreWebView2WebResourceContext.Document,
                            requests.Token);
                    if (closed) return;
                    MemoryStream? value = item.Body.Length == 0 ? null : new MemoryStream(item.Body, writable: false);
                    if (value is not null) streams.Add(value);
                    request.Response = env.CreateWebResourceResponse(value, item.StatusCode,
                        item.StatusCode == 403 ? "Blocked" : "Source", item.Headers);
                } catch {
                    // Any failure, including cancellation by teardown, is counted as blocked and
                    // answered with an uncacheable 403.
                    resources.Block();
                    if (!closed)
                        request.Response = env.CreateWebResourceResponse(null, 403, "Blocked", "Cache-Control: no-store\r\n");
                } finally { try { deferral.Complete(); } catch { } }
            }
        }
        finally {
            // Set first so request handlers stop touching the WebView. Reads are then cancelled
            // and the profile deleted. The placeholder text replaces the host content only if the
            // content is still this view. Active handlers are awaited before the response streams
            // are disposed.
            closed = true;
            requests.Cancel();
            if (core is not null)
                try { core.Stop(); core.Profile.Delete(); } catch { }
            browser.Dispose();
            if (ReferenceEquals(host.Content, view))
                host.Content = new TextBlock { Text = "Source inspection finished.", Margin = new Thickness(16) };
            try { await Task.WhenAll(active); } catch { }
            foreach (MemoryStream streamed in streams) streamed.Dispose();
        }
    }
    /// <summary>
    /// Mirrors the object that Capture returns.
    /// </summary>
    private sealed record CaptureResult(string? Html, string? ReadyState, bool Truncated, int Blocked,
        int ViewportWidth, int ViewportHeight);
}
