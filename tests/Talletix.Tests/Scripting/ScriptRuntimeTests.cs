/*
 * Runs the same HTTP, store and queue scenario in JavaScript and Lua, checks script errors and
 * language detection, and drives ScriptTaskManager through completion, stop and timeout. Its
 * registry adds only the Lua factory. JavaScript still runs, while creating a Janet engine is
 * refused. The task-manager test chains three runs, waiting on each through WaitForEnd. It then
 * checks that the result recorder saw every finish in order.
 */
using Talletix.Data;
using Talletix.Scripting;
using Xunit;

namespace Talletix.Tests.Scripting;

// One collection: LiteDB maps StoreDocument on first use, and two stores opened at once race on it.
[Collection("Script stores")]
public class ScriptRuntimeTests
{
    /// <summary>
    /// Only Lua is added here, yet JavaScript engines are still created below, while Janet throws
    /// NotSupportedException.
    /// </summary>
    private static ScriptLanguageEngineRegistry Registry() =>
        ScriptLanguageEngineRegistry.CreateDefault([new LuaScriptLanguageEngineFactory()], new DefaultScriptEngineAvailabilityPolicy());

    /// <summary>
    /// InlineData needs constants, so the server address is written as {URL} and replaced before
    /// execution.
    /// </summary>
    [Theory]
    [InlineData(ScriptLanguage.JavaScript, """
        const r = g.http.makeHttpRequest({ url: '{URL}', method: 'POST', body: 'hi' });
        g.store.put('pages', 'home', { status: r.status, body: r.body });
        g.queue.enqueue('jobs', { n: 7 });
        const item = g.queue.dequeue('jobs');
        g.queue.commit(item.checkoutId);
        [g.store.get('pages', 'home').body, item.data.n, g.queue.count('jobs')]
        """)]
    [InlineData(ScriptLanguage.Lua, """
        local r = g.http.makeHttpRequest({ url = '{URL}', method = 'POST', body = 'hi' })
        g.store.put('pages', 'home', { status = r.status, body = r.body })
        g.queue.enqueue('jobs', { n = 7 })
        local item = g.queue.dequeue('jobs')
        g.queue.commit(item.checkoutId)
        return { g.store.get('pages', 'home').body, item.data.n, g.queue.count('jobs') }
        """)]
    public async Task Script_uses_store_queue_and_http(ScriptLanguage language, string script)
    {
        using var temp = new TempFolder();
        using var server = new LocalHttpServer((request, body) => (201, $"echo:{request.HttpMethod}:{body}"), "text/plain");
        using var store = new ScriptStoreRepository(temp.File("store.db"));
        using var queue = new ScriptQueueRepository(temp.File("queue.db"));
        var context = new ScriptContext { ScriptExecutor = new RecordingHost(), Store = store, Queue = queue };

        using var engine = Registry().Create(language, context, TimeSpan.FromSeconds(30), CancellationToken.None);
        var result = await engine.ExecuteAsync(script.Replace("{URL}", server.Url));

        Assert.True(result.Success, result.Error);
        // Both languages return one list as the single value; Janet instead returns three separate
        // values.
        var values = Assert.IsType<List<object?>>(Assert.Single(result.ReturnValues));
        Assert.Equal(new object?[] { "echo:POST:hi", 7.0, 0.0 }, values.ToArray());
        Assert.Contains("201", StoreDocumentData.ToJson(store.GetByKey("pages", "home").BsonData));
    }

    [Fact]
    public async Task Script_errors_come_back_as_failed_results_and_unknown_languages_are_refused()
    {
        var registry = Registry();
        using var engine = registry.Create(ScriptLanguage.Lua, new ScriptContext(), TimeSpan.FromSeconds(5), CancellationToken.None);
        // The context has no store, so the put fails, and the failure comes back as a result
        // rather than an exception.
        var result = await engine.ExecuteAsync("g.store.put('a', 'b', {})");
        Assert.False(result.Success);
        Assert.Contains("No workspace store", result.Error);

        // Extension matching ignores case, and an unrecognised extension falls back to JavaScript.
        Assert.Equal(ScriptLanguage.Lua, registry.DetectLanguage("job.LUA"));
        Assert.Equal(ScriptLanguage.JavaScript, registry.DetectLanguage("job.txt"));
        Assert.Throws<NotSupportedException>(() => registry.Create(ScriptLanguage.Janet, new ScriptContext(), TimeSpan.Zero, CancellationToken.None));
    }

    [Fact]
    public async Task Task_manager_starts_stops_reports_status_and_keeps_logs()
    {
        var registry = Registry();
        var host = new RecordingHost();
        var results = new RecordedResults();
        // The manager creates engines through registry.Create and picks a language from the source
        // path; each finished task is reported to the recorder.
        var manager = new ScriptTaskManager(new ScriptRuntimeEngineFactory(registry.Create), language: registry.DetectLanguage, capturedResults: results);
        // With Tasks set, logs that carry a task id reach the manager, which the RecentLogs check
        // relies on.
        host.Tasks = manager;

        // The waiter subscribes before the task starts, so a fast finish cannot be missed.
        var done = WaitForEnd(manager);
        // "hello.js" selects JavaScript; the last expression, 40 + 2, becomes the return value.
        var id = manager.StartAsync("hello", "g.log('info', 'hi from task'); 40 + 2", new ScriptContext { ScriptExecutor = host },
            sourceFilePath: "hello.js");
        var finished = await done;
        Assert.Equal(id, finished.Id);
        Assert.Equal(ScriptTaskStatus.Completed, finished.Status);
        // Convert.ToInt32 accepts whatever numeric type the engine returns for 42.
        Assert.Equal(42, Convert.ToInt32(Assert.Single(finished.ReturnValues)));
        Assert.Contains(finished.RecentLogs, l => l.Message == "hi from task");

        done = WaitForEnd(manager);
        var loopId = manager.StartAsync("loop", "while (true) {}", new ScriptContext { ScriptExecutor = host });
        // The pause lets the endless loop reach the Running state before Stop is called.
        await Task.Delay(300);
        Assert.Equal(ScriptTaskStatus.Running, manager.GetTask(loopId)!.Status);
        Assert.True(manager.Stop(loopId));
        Assert.Equal(ScriptTaskStatus.Stopped, (await done).Status);
        // Stop returns false once the task has already finished.
        Assert.False(manager.Stop(loopId));

        done = WaitForEnd(manager);
        // With a 200 ms timeout, the endless loop ends as Failed with a "timed out" error rather
        // than as Stopped.
        manager.StartAsync("slow", "while (true) {}", new ScriptContext { ScriptExecutor = host }, timeoutMs: 200);
        var timedOut = await done;
        Assert.Equal(ScriptTaskStatus.Failed, timedOut.Status);
        Assert.Contains("timed out", timedOut.Error);

        // One status per task, in finish order: completed, stopped, timed out.
        Assert.Equal([ScriptTaskStatus.Completed, ScriptTaskStatus.Stopped, ScriptTaskStatus.Failed], results.Statuses);
        manager.ClearCompleted();
        // All three tasks have finished, so ClearCompleted leaves the list empty.
        Assert.Empty(manager.GetTasks());
    }

    private sealed class RecordedResults : ICapturedResultRecorder
    {
        public List<ScriptTaskStatus> Statuses { get; } = [];
        /// <summary>
        /// Tasks finish on other threads, so additions are locked.
        /// </summary>
        public void RecordTaskFinished(ScriptTask task) { lock (Statuses) Statuses.Add(task.Status); }
    }

    private static Task<ScriptTask> WaitForEnd(ScriptTaskManager manager)
    {
        // RunContinuationsAsynchronously keeps the awaiting test from running inline on the
        // manager's event thread.
        var tcs = new TaskCompletionSource<ScriptTask>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<ScriptTask>? handler = null;
        handler = (_, task) =>
        {
            // Status changes before the end, such as Running, are ignored. The handler
            // unsubscribes after the first finish, so it completes the task once.
            if (!task.IsFinished) return;
            manager.TaskStatusChanged -= handler;
            tcs.TrySetResult(task);
        };
        manager.TaskStatusChanged += handler;
        // If no finish arrives within 30 seconds, WaitAsync throws TimeoutException instead of
        // hanging the test.
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }
}
