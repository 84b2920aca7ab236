/*
 * Runs a leased discovery extractor in V8 and carries its output into a spool. ExecuteAsync checks
 * the stage and schema files against the exact closure, then builds the engine, guard, tab scope
 * and browser service, and installs two host objects. Scripts reach DiscoveryHostApi through the g
 * surface that HostSurface builds, and every call crosses as a JSON string into call, which
 * dispatches on namespace and method name. DiscoveryOutput is reached only through the __discovery
 * hooks; it needs begin before any record and a header before SealAsync, and after abort, sealing
 * throws.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.ClearScript;
using Microsoft.ClearScript.JavaScript;
using Microsoft.ClearScript.V8;
using Talletix.Enterprise.DiscoveryProcessing;
using Talletix.Enterprise.DiscoveryWorker;
using Talletix.Enterprise.NodeClient;
using Talletix.Scripting;
using Talletix.Semantics.Execution;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Enterprise.Node;

internal sealed partial class NodeEnterpriseDiscoveryExecutor
{
    /// <summary>
    /// Runs the leased discovery extractor once in a fresh, resource-bounded V8 engine. Only the
    /// verified closure's modules can load; browser calls go through tabs owned by this invocation,
    /// under its guard (lease authority, target domain, deadline, response budget). Records stream
    /// into the spool as the extractor returns them, and the stream is sealed with its header. The
    /// result reports completion, the record count, time and peak working set; failures carry a
    /// code and never throw, except when the lease or caller cancels.
    /// </summary>
    public async Task<DiscoveryInvocationResult> ExecuteAsync(string directory, WorkspaceRevisionExactClosure closure, EnterpriseLeaseGrant grant,
        IDiscoveryInvocationAuthority authority, DiscoveryResultSpool spool, CancellationToken token)
    {
        // The clock starts first, so the elapsed time in every result includes reading and
        // checking the closure files.
        var clock = Stopwatch.StartNew();
        // A grant without discovery work throws instead of returning a failure result.
        var work = grant.Discovery ?? throw Invalid();
        // The stage and both schemas are read from the verified closure files, never from elsewhere.
        var stageEntry = closure.Entries.SingleOrDefault(entry => entry.Path == WorkspaceDiscoveryRevisionStageContract.EntryPath(work.ExtractorId))
            ?? throw Invalid();
        // The stage contract is read against the path, kind, hash and length the closure records,
        // not against anything on disk.
        var projected = new WorkspaceRevisionProjectedEntry(stageEntry.Path, stageEntry.DeployableKind, stageEntry.ContentSha256, stageEntry.ContentLength);
        var stage = new WorkspaceDiscoveryRevisionStageRecord(projected,
            WorkspaceDiscoveryRevisionStageContract.Read(projected, (ReadOnlyMemory<byte>)await ReadClosureFileAsync(directory, closure, stageEntry.Path, token).ConfigureAwait(false)));
        var catalog = stage.Stage.Definition.CatalogEntry;
        // Schema creation, an input the schema rejects, and a missing module or export all give
        // "discovery-contract-invalid" with zero records, before any engine exists.
        if (!EnterpriseDiscoverySchemaValidator.TryCreate(work, stage, closure,
                await ReadClosureFileAsync(directory, closure, catalog.InputSchemaPath, token).ConfigureAwait(false),
                await ReadClosureFileAsync(directory, closure, catalog.OutputSchemaPath, token).ConfigureAwait(false), out var schema)
            || !schema.ValidateInput(work) || catalog.ImplementationPath is not { } module || catalog.ImplementationExport is not { } export)
            return Result(false, "discovery-contract-invalid", 0, clock);
        var loader = await NodeEnterpriseDiscoveryModuleLoader.CreateAsync(directory, closure, token).ConfigureAwait(false);
        // The engine is declared first so it is disposed last, after the guard that may interrupt it.
        using var engine = new V8ScriptEngine(new V8RuntimeConstraints
        {
            MaxOldSpaceSize = _runtime.MaximumHeapMiB,
            MaxArrayBufferAllocation = (ulong)_runtime.MaximumArrayBufferMiB * 1024 * 1024
        }, V8ScriptEngineFlags.EnableTaskPromiseConversion);
        // The guard is bound to the work input hash, lease, attempt and target domain and receives
        // the caller's token, so its own token covers both the caller and the limits.
        await using var guard = new NodeEnterpriseDiscoveryInvocationGuard(authority, schema.WorkInputSha256, grant.LeaseId, grant.AttemptNumber,
            work.TargetDomain, _runtime.MaximumSeconds, _runtime.MaximumTabs, _runtime.MaximumResponseBytes, token);
        var tabs = new NodeEnterpriseBrowserTabScope(_browserTabs, guard, guard);
        var browser = new NodeEnterpriseBrowserAutomationService(_browser, tabs, guard);
        // The host objects are nested in this internal type, so script access is granted from here.
        engine.AccessContext = typeof(NodeEnterpriseDiscoveryExecutor);
        // Module imports made by the entry document resolve through the closure loader.
        engine.DocumentSettings.Loader = loader;
        // No document access flags are granted through the engine's document settings.
        engine.DocumentSettings.AccessFlags = DocumentAccessFlags.None;
        // An interrupt from the guard stops running script and surfaces as
        // ScriptInterruptedException, which the catch below turns into a failure result.
        guard.SetInterrupt(engine.Interrupt);
        // Each record the extractor returns is held to the same response byte limit that the guard
        // applies.
        var output = new DiscoveryOutput(spool, schema, work, grant.AttemptNumber, guard, _runtime.MaximumResponseBytes);
        engine.AddHostObject("__talletixHostApi", new DiscoveryHostApi(browser, tabs, guard));
        engine.AddHostObject("__discoveryHost", output);
        // HostSurface runs after both host objects are added, because it captures __discoveryHost
        // into the hooks and deletes the global name.
        engine.Execute(HostSurface);
        engine.Execute(RestrictedApi);
        try
        {
            // The invocation text is evaluated as the loader's entry document so its imports
            // resolve through the closure; its final statement parks main on globalThis for the
            // host to fetch.
            engine.Evaluate(loader.EntryDocument, Invocation(module, export, work) + "\nglobalThis.__discoveryMain = main;");
            var main = (ScriptObject)engine.Evaluate("globalThis.__discoveryMain");
            // The parked function is removed again, so it does not stay on the global object while
            // the extractor runs.
            engine.Execute("delete globalThis.__discoveryMain;");
            // With task-promise conversion, a returned promise arrives as a Task; waiting on the
            // guard's token ends the wait once the guard cancels, and a non-Task result is not
            // awaited.
            if (main.InvokeAsFunction() is Task running) await running.WaitAsync(guard.Token).ConfigureAwait(false);
            // Sealing uses the caller's token, not the guard's, and passes whether the guard
            // observed a source.
            var transition = await output.SealAsync(guard.SourceObserved, token).ConfigureAwait(false);
            return transition.Accepted
                ? Result(true, "", output.RecordCount, clock)
                : Result(false, "discovery-result-rejected", output.RecordCount, clock);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested || guard.AuthorityLost)
        {
            // This filter is tested before the broader clause below, so caller cancellation or
            // lost authority escapes as an exception instead of becoming a result.
            throw;
        }
        catch (Exception error) when (error is ScriptEngineException or ScriptInterruptedException or InvalidDataException
            or InvalidOperationException or OperationCanceledException or TimeoutException)
        {
            // A failure while the guard's token is cancelled counts as the deadline; for example a
            // ScriptInterruptedException after the time limit gives "discovery-deadline". Records
            // already appended are still counted.
            return Result(false, guard.Token.IsCancellationRequested ? "discovery-deadline" : "discovery-invocation-failed", output.RecordCount, clock);
        }
        finally
        {
            // The invocation's tabs are closed with it; none outlives the attempt.
            tabs.Dispose();
        }
    }

    private static async Task<byte[]> ReadClosureFileAsync(string directory, WorkspaceRevisionExactClosure closure, string path, CancellationToken token)
    {
        // The path must name exactly one closure entry, and a second entry with that path makes
        // SingleOrDefault throw.
        var entry = closure.Entries.SingleOrDefault(item => item.Path == path) ?? throw Invalid();
        byte[] bytes = await File.ReadAllBytesAsync(EnterpriseExactClosureMaterializer.ResolveContainedFile(directory, path), token).ConfigureAwait(false);
        // The bytes are returned only when both their length and SHA-256 equal the closure
        // entry's.
        return bytes.Length == entry.ContentLength && WorkspaceRevisionHash.Sha256(bytes) == entry.ContentSha256 ? bytes : throw Invalid();
    }

    /// <summary>
    /// Peak working set is that of the whole process, not only the engine.
    /// </summary>
    private static DiscoveryInvocationResult Result(bool complete, string failureCode, long records, Stopwatch clock) =>
        new(complete, failureCode, records, clock.ElapsedMilliseconds, Process.GetCurrentProcess().PeakWorkingSet64);

    /// <summary>Builds the g surface from the host object; every call crosses as JSON and returns a promise.</summary>
    private const string HostSurface = """
        globalThis.g = (() => {
          const h = __talletixHostApi, call = (ns, m) => (...a) => h.call(ns, m, JSON.stringify(a)).then(r => JSON.parse(r));
          const space = (ns, names) => Object.fromEntries(names.map(m => [m, call(ns, m)]));
          return {
            nav: space('nav', ['navigateToUrl', 'blockRedirects', 'allowRedirects']),
            page: space('page', ['getUrl', 'getDom', 'getPageSource', 'getPageElements', 'executeJS']),
            dom: space('dom', ['click', 'enterText', 'selectOption', 'extractContent', 'waitForElement', 'waitForDomStable', 'waitForReady',
              'waitForShadowReady', 'scrollTo', 'pressKey', 'countElements', 'getElementXPaths', 'getElements']),
            tabs: space('tabs', ['newBrowserTab', 'closeBrowserTab', 'getBrowserTabs', 'setActiveBrowserTab', 'getActiveBrowserTab', 'setBrowserTabName',
              'getBrowserTabInfo', 'closeTab', 'closeAllTabs', 'closeOtherTabs', 'getTabs']),
            viewport: space('viewport', ['setViewport', 'getViewport', 'getViewportPresets']),
            wait: ms => h.wait(ms | 0),
            log: () => {}
          };
        })();
        (() => {
          // The output host is reachable only through these hooks, which the invocation module takes and deletes.
          const d = __discoveryHost;
          delete globalThis.__discoveryHost;
          globalThis.__discoveryBegin = () => d.begin();
          globalThis.__discoveryRecord = json => d.record(json);
          globalThis.__discoveryHeader = json => d.header(json);
          globalThis.__discoveryStop = () => d.stopped();
          globalThis.__discoverySettleStop = () => d.settleStop();
          globalThis.__discoveryAbort = () => d.abort();
        })();
        """;

    /// <summary>The browser calls an extractor may make, each through the invocation's owned tabs and guard.</summary>
    public sealed class DiscoveryHostApi(NodeEnterpriseBrowserAutomationService browser, NodeEnterpriseBrowserTabScope tabs, NodeEnterpriseDiscoveryInvocationGuard guard)
    {
        /// <summary>
        /// The delay is clamped to 0..60,000 ms: wait(90000) sleeps 60 seconds, wait(-5) returns at
        /// once, and the guard's token ends it early.
        /// </summary>
        public Task wait(int ms) => guard.RunAsync(() => Task.Delay(Math.Clamp(ms, 0, 60_000), guard.Token));

        public async Task<string> call(string ns, string method, string argumentsJson)
        {
            // The arguments must be a JSON array; EnumerateArray throws for any other root.
            using var document = JsonDocument.Parse(argumentsJson);
            var a = document.RootElement.EnumerateArray().ToArray();
            string? S(int i) => i < a.Length && a[i].ValueKind == JsonValueKind.String ? a[i].GetString() : null;
            int I(int i, int fallback) => i < a.Length && a[i].TryGetInt32(out int value) ? value : fallback;
            // The key is "namespace.method"; any pair not listed throws.
            object? value = (ns + "." + method) switch
            {
                "nav.navigateToUrl" => await Navigate(S(0) ?? throw Invalid()).ConfigureAwait(false),
                "nav.blockRedirects" => tabs.RedirectsBlocked = true,
                "nav.allowRedirects" => tabs.RedirectsBlocked = false,
                "page.getUrl" => await browser.GetUrlAsync(S(0)).ConfigureAwait(false),
                "page.getDom" => await browser.GetDomAsync(S(0)).ConfigureAwait(false),
                "page.getPageSource" => await browser.GetPageSourceAsync(S(0)).ConfigureAwait(false),
                "page.getPageElements" => await browser.GetPageElementsAsync(S(0)).ConfigureAwait(false),
                "page.executeJS" => await browser.ExecuteJsAsync(S(0) ?? "", S(1)).ConfigureAwait(false),
                "dom.click" => Pair(await browser.ClickAsync(S(0) ?? "", S(1) ?? "css", S(2), guard.Token).ConfigureAwait(false)),
                "dom.enterText" => Pair(await browser.EnterTextAsync(S(0) ?? "", S(1) ?? "", S(2) ?? "css", S(3)).ConfigureAwait(false)),
                "dom.selectOption" => Pair(await browser.SelectOptionAsync(S(0) ?? "", S(1), S(2), a.Length > 3 && a[3].TryGetInt32(out int index) ? index : null, S(4) ?? "css", S(5)).ConfigureAwait(false)),
                "dom.extractContent" => await browser.ExtractContentAsync(S(0) ?? "", S(1) ?? "css", S(2)).ConfigureAwait(false) is var (ok, error, content)
                    ? new { success = ok, error, content } : null,
                "dom.waitForElement" => Pair(await browser.WaitForElementAsync(S(0) ?? "", I(1, 10_000), a.Length > 2 && a[2].ValueKind == JsonValueKind.True, S(3) ?? "css", S(4)).ConfigureAwait(false)),
                "dom.waitForDomStable" => Pair(await browser.WaitForDomStableAsync(I(0, 15_000), I(1, 500), S(2)).ConfigureAwait(false)),
                "dom.waitForReady" => Pair(await browser.WaitForReadyAsync(S(0) ?? "", I(1, 15_000), I(2, 500), S(3) ?? "css", S(4)).ConfigureAwait(false)),
                "dom.waitForShadowReady" => Pair(await browser.WaitForShadowReadyAsync(a.Length > 0 && a[0].ValueKind == JsonValueKind.Array
                    ? a[0].EnumerateArray().Select(static item => item.GetString() ?? "").ToArray() : [], I(1, 15_000), I(2, 500), S(3)).ConfigureAwait(false)),
                "dom.scrollTo" => Pair(await browser.ScrollToAsync(S(0) ?? "", S(1) ?? "css", S(2)).ConfigureAwait(false)),
                "dom.pressKey" => Pair(await browser.PressKeyAsync(S(0) ?? "", S(1), S(2) ?? "css", S(3)).ConfigureAwait(false)),
                "dom.countElements" => await browser.CountElementsAsync(S(0) ?? "", S(1) ?? "css", S(2)).ConfigureAwait(false),
                "dom.getElementXPaths" => await browser.GetElementXPathsAsync(S(0) ?? "", S(1) ?? "css", S(2)).ConfigureAwait(false),
                "dom.getElements" => await browser.GetElementsAsync(S(0) ?? "", S(1) ?? "css",
                    a.Length > 2 && a[2].ValueKind == JsonValueKind.Array ? a[2].EnumerateArray().Select(static item => item.GetString() ?? "").ToArray() : [], S(3)).ConfigureAwait(false),
                "tabs.newBrowserTab" => Tab(await tabs.CreateTabAsync(a.Length > 0 && a[0].ValueKind == JsonValueKind.Object && a[0].TryGetProperty("name", out var name)
                    ? name.GetString() : null, TabOrigin.Script).ConfigureAwait(false)),
                "tabs.closeBrowserTab" or "tabs.closeTab" => Do(() => tabs.CloseTab(S(0) ?? throw Invalid())),
                "tabs.closeAllTabs" => Do(tabs.CloseAllTabsNoCreate),
                "tabs.closeOtherTabs" => Do(() => { foreach (string id in tabs.GetAllTabIds().Where(id => id != tabs.ActiveTabId).ToArray()) tabs.CloseTab(id); }),
                "tabs.getBrowserTabs" or "tabs.getTabs" => tabs.GetAllTabs().Select(Tab).ToArray(),
                "tabs.setActiveBrowserTab" => Do(() => tabs.SetActiveTab(S(0))),
                "tabs.getActiveBrowserTab" => tabs.GetActiveTab() is { } active ? Tab(active) : null,
                "tabs.setBrowserTabName" => Do(() => { (tabs.GetTab(S(0)) ?? throw Invalid()).Name = S(1) ?? ""; }),
                "tabs.getBrowserTabInfo" => tabs.GetTab(S(0)) is { } tab ? Tab(tab) : null,
                "viewport.setViewport" => Do(() =>
                {
                    // A string second argument selects a preset by name; otherwise arguments 1 and
                    // 2 are taken as dimensions, each 0 when missing, and a missing tab id is
                    // passed through ResolveOwnedTabId(null).
                    if (S(1) is { } preset) tabs.SetViewportByName(S(0) ?? tabs.ResolveOwnedTabId(null), preset);
                    else tabs.SetViewportByDimensions(S(0) ?? tabs.ResolveOwnedTabId(null), I(1, 0), I(2, 0));
                }),
                "viewport.getViewport" => tabs.GetViewport(S(0)),
                "viewport.getViewportPresets" => new Talletix.Services.ViewportRuntimeService().GetPresetNames(),
                _ => throw Invalid()
            };
            // Web serializer defaults give camelCase names; a null value from Do serializes as
            // "null", and an assigned RedirectsBlocked flag returns as true or false.
            return JsonSerializer.Serialize(value, JsonSerializerOptions.Web);
        }

        private async Task<NavigationOperationResult> Navigate(string url)
        {
            // The guard is told of every navigation made through g.nav together with its result.
            var result = await browser.NavigateToUrlAsync(url, cancellationToken: guard.Token).ConfigureAwait(false);
            guard.ObserveNavigation(url, result);
            return result;
        }

        /// <summary>
        /// Pair, Tab and Do shape the values the script sees: {success, error}, a tab with id,
        /// name, url, title and active, and null for actions without a result.
        /// </summary>
        private static object Pair((bool success, string error) result) => new { result.success, result.error };
        private static object Tab(BrowserTabInfo tab) => new { id = tab.Id, name = tab.Name, url = tab.Url, title = tab.PageTitle, active = tab.IsActive };
        private static object? Do(Action action) { action(); return null; }
    }

    /// <summary>
    /// The host side of the invocation module's hooks: output begins once source I/O has settled,
    /// every record is bounded and validated as it is appended, and the header seals the stream.
    /// </summary>
    public sealed class DiscoveryOutput(DiscoveryResultSpool spool, EnterpriseDiscoverySchemaValidator schema, EnterpriseDiscoveryWorkBinding work,
        int attempt, NodeEnterpriseDiscoveryInvocationGuard guard, int maximumResponseBytes)
    {
        /// <summary>
        /// Continuations run asynchronously, so completing this from the token callback or
        /// settleStop does not run script continuations inline.
        /// </summary>
        private readonly TaskCompletionSource _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Null until begin, so a record before begin throws and RecordCount stays 0.
        /// </summary>
        private DiscoveryResultStreamWriter? _writer;
        private byte[]? _header;
        private bool _aborted;

        public long RecordCount => _writer?.RecordCount ?? 0;

        public async Task begin()
        {
            await guard.BeginOutputAsync().ConfigureAwait(false);
            _writer = await DiscoveryResultStreamWriter.CreateAsync(spool, schema, work, attempt, guard.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Each record is bounded by the response limit and appended under the guard's token.
        /// </summary>
        public Task record(string json) => (_writer ?? throw Invalid()).AppendAsync(BoundedJson(json, maximumResponseBytes), guard.Token);

        /// <summary>
        /// A later header replaces an earlier one; only the last is sealed.
        /// </summary>
        public void header(string json) => _header = BoundedJson(json, 65_536);

        /// <summary>Completes when the invocation is cancelled, or quietly once settled.</summary>
        public Task stopped()
        {
            // Registering on an already-cancelled token runs the callback at once, so stopped
            // faults immediately after cancellation; repeated calls add callbacks, but
            // TrySetException completes the task only once.
            guard.Token.Register(() => _stopped.TrySetException(new OperationCanceledException(guard.Token)));
            return _stopped.Task;
        }

        /// <summary>
        /// If cancellation already faulted the task, this has no effect.
        /// </summary>
        public void settleStop() => _stopped.TrySetResult();

        /// <summary>
        /// Abort only marks the output; the next SealAsync then throws instead of sealing.
        /// </summary>
        public void abort() => _aborted = true;

        /// <summary>
        /// Sealing requires that begin ran, a header was given and abort was not called; otherwise
        /// it throws before the writer finishes.
        /// </summary>
        internal Task<EnterpriseDiscoveryResultTransition> SealAsync(bool sourceObserved, CancellationToken token) =>
            _aborted || _writer is null || _header is null ? throw Invalid() : _writer.FinishAsync(_header, sourceObserved, token);
    }
}
