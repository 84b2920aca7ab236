/*
 * Runs Janet scripts through the shared engine registry and checks what the g.* bindings do: HTTP,
 * the workspace store and queue, workflow items and runs, error handling, and a shadow-DOM wait
 * routed to a browser proxy. Each test builds a ScriptContext that holds only the services its
 * script touches. The engine then runs with a 30-second limit, and the test checks both the
 * script's return values and the repositories afterwards. The collection attribute serialises
 * these tests with ScriptRuntimeTests, because both open LiteDB stores.
 */
using System.Reflection;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Services;
using Xunit;

namespace Talletix.Tests.Scripting;

// One collection: LiteDB maps StoreDocument on first use, and two stores opened at once race on it.
[Collection("Script stores")]
public class JanetRuntimeTests
{
    /// <summary>
    /// Internal so that ScriptIntegrationCallTests can reuse it. It registers the Janet factory,
    /// unlike ScriptRuntimeTests' registry, where creating a Janet engine throws
    /// NotSupportedException.
    /// </summary>
    internal static ScriptLanguageEngineRegistry Registry() =>
        ScriptLanguageEngineRegistry.CreateDefault([new LuaScriptLanguageEngineFactory(), new JanetScriptLanguageEngineFactory()], new DefaultScriptEngineAvailabilityPolicy());

    [Fact]
    public async Task Janet_script_uses_store_queue_and_http()
    {
        using var temp = new TempFolder();
        // Every request gets status 201 and a body echoing its method and body, so the script's
        // POST of "hi" reads back "echo:POST:hi".
        using var server = new LocalHttpServer((request, body) => (201, $"echo:{request.HttpMethod}:{body}"), "text/plain");
        using var store = new ScriptStoreRepository(temp.File("store.db"));
        using var queue = new ScriptQueueRepository(temp.File("queue.db"));
        var context = new ScriptContext { ScriptExecutor = new RecordingHost(), Store = store, Queue = queue };

        using var engine = Registry().Create(ScriptLanguage.Janet, context, TimeSpan.FromSeconds(30), CancellationToken.None);
        // Three dollar signs make {{{...}}} the interpolation, so the closing }} of the nested
        // Janet maps stay literal text. The script reaches the queue both as g.queue.enqueue and
        // as ((g :queue) :enqueue), so both access forms must resolve.
        var result = await engine.ExecuteAsync($$$"""
            (def r (g.http.makeHttpRequest {:url "{{{server.Url}}}" :method "POST" :body "hi"}))
            (g.store.put "home" {:collection "pages" :data {:status (r "status") :body (r "body")}})
            (((g :queue) :enqueue) {:queue "jobs" :item {:n 7}})
            (def item (g.queue.dequeue {:queue "jobs"}))
            (g.queue.commit item)
            [(r "body") ((item "data") "n") (g.queue.count {:queue "jobs"})]
            """);

        Assert.True(result.Success, result.Error);
        // The final tuple arrives as three separate return values, with Janet numbers as doubles.
        // The count is 0.0 because the only dequeued item was committed.
        Assert.Equal(new object[] { "echo:POST:hi", 7.0, 0.0 }, result.ReturnValues.ToArray());
        // The HTTP status 201 was stored inside the document's data under collection "pages", key
        // "home".
        Assert.Contains("201", StoreDocumentData.ToJson(store.GetByKey("pages", "home").BsonData));
    }

    [Fact]
    public async Task Janet_enqueues_workflow_items_and_finishes_runs_with_the_status_it_names()
    {
        using var temp = new TempFolder();
        using var ledger = new WorkflowLedgerRepository(temp.File("ledger.db"));
        using var queue = new ScriptQueueRepository(temp.File("queue.db"));
        using var engine = Registry().Create(ScriptLanguage.Janet, new ScriptContext { WorkflowLedger = ledger, Queue = queue }, TimeSpan.FromSeconds(30), CancellationToken.None);

        // finish with only an id gives "completed"; the second call names the status "failed" and
        // a lastError.
        var result = await engine.ExecuteAsync("""
            (g.workflow.items.enqueue {:queueName "pages" :payload {:url "https://a.test/"} :item {:workflowName "crawl" :itemKey "a" :stage "fetch" :state "queued"}})
            (def done (g.workflow.runs.start {:workflowName "crawl"}))
            (def broken (g.workflow.runs.start {:workflowName "crawl"}))
            (g.workflow.runs.finish (done "id"))
            (g.workflow.runs.finish (broken "id") {:status "failed" :lastError "site down"})
            """);

        Assert.True(result.Success, result.Error);
        // Ordering by status puts "completed" before "failed", so the comparison does not depend
        // on start order.
        Assert.Equal([("completed", null), ("failed", "site down")],
            ledger.ListRuns("crawl").OrderBy(run => run.Status).Select(run => (run.Status, run.LastError)).ToArray());
        // The enqueued item keeps its queue work, so recovery can requeue it.
        var requeue = WorkflowLedgerQueueRecoveryHelper.BuildRequeuePreview(ledger, queue, [ledger.GetItem("crawl", "a")!]).Items.Single();
        // The queue name comes from the :queueName given at enqueue time, not from the item's
        // workflow fields.
        Assert.Equal("pages", requeue.Linkage.QueueName);
    }

    [Fact]
    public async Task Janet_errors_fail_the_run_unless_caught()
    {
        using var engine = Registry().Create(ScriptLanguage.Janet, new ScriptContext(), TimeSpan.FromSeconds(30), CancellationToken.None);

        // An empty ScriptContext has no store, so g.store raises an error; try catches it and the
        // handler's string becomes the single return value.
        var caught = await engine.ExecuteAsync("""(try (g.store.count "x") ([err] (string "caught: " err)))""");
        Assert.Equal("caught: g.store requires an open workspace", Assert.Single(caught.ReturnValues));

        // An uncaught error makes the run fail, and Error carries the message exactly as raised,
        // with no prefix.
        var failed = await engine.ExecuteAsync("""(defn check [n] (if (> n 2) (error "too big") n)) (check 5)""");
        Assert.False(failed.Success);
        Assert.Equal("too big", failed.Error);
    }

    [Fact]
    public async Task Janet_waits_for_shadow_ready_through_one_hop()
    {
        // DispatchProxy builds an IBrowserAutomationService whose every call lands in
        // ShadowPathBrowser.Invoke.
        var browser = DispatchProxy.Create<IBrowserAutomationService, ShadowPathBrowser>();
        using var engine = Registry().Create(ScriptLanguage.Janet, new ScriptContext { Browser = browser }, TimeSpan.FromSeconds(30), CancellationToken.None);

        // The document selector "app-root", an empty shadowRootPath and the extra hop "x-panel"
        // must combine into one path ending at the target selector "button".
        var result = await engine.ExecuteAsync("""
            (g.dom.waitForShadowReady @{:selector "button" :document @{:selector "app-root" :frameUrl ""} :shadowRootPath [] :actionable true} "x-panel")
            """);

        Assert.True(result.Success, result.Error);
        // The proxy is typed as the interface, so it is cast through object to reach the recorded
        // Path.
        Assert.Equal(["app-root", "x-panel", "button"], ((ShadowPathBrowser)(object)browser).Path);
    }

    public class ShadowPathBrowser : DispatchProxy
    {
        public IReadOnlyList<string>? Path { get; private set; }

        /// <summary>
        /// For any method, the first argument is taken as the path list and the reply is a
        /// completed task holding (true, null). A later call overwrites Path.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            Path = (IReadOnlyList<string>)args![0]!;
            return Task.FromResult((true, (string)null!));
        }
    }
}
