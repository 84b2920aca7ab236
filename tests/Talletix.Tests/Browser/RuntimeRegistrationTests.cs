/*
 * Builds the runtime service collection the way the hosts do and checks that it resolves fully and
 * that its parts cooperate without a browser page. Each test builds its own provider under a
 * temporary root. Dispose clears the SQLite pools and then deletes that root. The tests cover
 * interface forwarding and the "No browser tab" failures. They also cover DOM mutation triggers, a
 * JavaScript worker pool, Lua calls to Elasticsearch, captured-result metadata, tool trust
 * manifests and workspace backups.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Talletix.Data;
using Talletix.Input;
using Talletix.Scripting;
using Talletix.Services;
using Xunit;

namespace Talletix.Tests.Browser;

public sealed class RuntimeRegistrationTests : IDisposable
{
    /// <summary>
    /// Each test instance has its own temporary root; the app data, the workspace and the backups
    /// all live below it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("talletix-runtime-").FullName;

    private ServiceCollection Register()
    {
        var services = new ServiceCollection();
        // Empty launch options and node host mode.
        services.AddTalletixRuntimeServices(Path.Combine(_root, "appdata"), TalletixLaunchOptions.Parse([]), TalletixHostMode.Node);
        // As the hosts do when no WPF application runs.
        services.AddSingleton<IDispatcher, InlineDispatcher>();
        return services;
    }

    private global::Talletix.Data.Workspace OpenWorkspace(ServiceProvider provider)
    {
        // The structure is created first and the manager is notified after, and the tests reach
        // workspace services only after both steps.
        var workspace = new global::Talletix.Data.Workspace(Path.Combine(_root, "ws"), provider.GetRequiredService<IFileSystem>());
        workspace.EnsureStructure();
        provider.GetRequiredService<WorkspaceServiceManager>().OnWorkspaceChanged(workspace);
        return workspace;
    }

    public void Dispose()
    {
        // Pooled SQLite connections keep database files open, so the pools are cleared before the
        // delete. Leftover IO or access errors are swallowed so cleanup never fails a test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    [Fact]
    public void Registration_ResolvesEveryServiceAndForwardsInterfacesToOneInstance()
    {
        var services = Register();
        using var provider = services.BuildServiceProvider();

        var failures = new List<string>();
        // Resolves each distinct registered type and collects the failures instead of stopping at
        // the first one, so a single run reports every broken registration.
        foreach (var type in services.Select(d => d.ServiceType).Distinct())
        {
            try { Assert.NotNull(provider.GetRequiredService(type)); }
            catch (Exception ex) { failures.Add($"{type.Name}: {ex.GetBaseException().Message}"); }
        }
        Assert.Empty(failures);

        // Each pair must be the same instance, so state set through the concrete type is seen
        // through the interface.
        Assert.Same(provider.GetRequiredService<CdpInputService>(), provider.GetRequiredService<IInputService>());
        Assert.Same(provider.GetRequiredService<BrowserTabManager>(), provider.GetRequiredService<IWebView2TabAccessor>());
        Assert.Same(provider.GetRequiredService<ScriptExecutorService>(), provider.GetRequiredService<IScriptHost>());
        Assert.Same(provider.GetRequiredService<WorkspaceCapturedResultRecorder>(), provider.GetRequiredService<ICapturedResultRecorder>());
    }

    [Fact]
    public async Task Without_a_browser_page_calls_fail_and_automation_reports_the_failure()
    {
        using var provider = Register().BuildServiceProvider();
        var executor = provider.GetRequiredService<ScriptExecutorService>();

        // With no tab open, running a script throws and the message names the missing tab.
        // ShowPane also throws, while logging still reaches the console logger.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => executor.ExecuteScriptAsync("1"));
        Assert.Contains("No browser tab", error.Message);
        Assert.Throws<InvalidOperationException>(() => executor.ShowPane("console"));
        executor.LogToConsole("INFO", "hello from a script");
        Assert.Contains(provider.GetRequiredService<IConsoleLogger>().GetRecentLogs(), e => e.Message == "hello from a script");

        // The script-facing browser API reports the same condition as a (false, message) result
        // instead of throwing. URL validation fails before any tab is needed.
        var browser = provider.GetRequiredService<IScriptContextFactory>().Create().Browser;
        Assert.Equal((false, "No browser tab is open."), await browser.ClickAsync("#go"));
        var navigation = await browser.NavigateToUrlAsync("not a url");
        Assert.False(navigation.Success);
        Assert.Contains("Invalid URL", navigation.Error);
    }

    [Fact]
    public async Task Dom_mutation_runs_the_trigger_script_through_the_registered_chain_and_records_its_result()
    {
        using var provider = Register().BuildServiceProvider();
        var workspace = OpenWorkspace(provider);
        // The trigger script prefixes the mutation's new value, so the task's return value shows
        // which mutation ran it.
        File.WriteAllText(Path.Combine(workspace.ScriptsPath, "on_change.lua"), "return 'changed:' .. g.trigger.getContext().newValue");

        var mutations = provider.GetRequiredService<DomMutationService>();
        var tasks = provider.GetRequiredService<ScriptTaskManager>();
        mutations.ConfigureTriggers([new EventTrigger { Event = "dom-mutation", Selector = "#price", Script = "on_change.lua" }], workspace);
        // This mutation hits a selector with no trigger and must start no task; SingleOrDefault
        // below would throw if two event tasks existed.
        mutations.HandleMutation("tab_1", new MutationEvent("#other", "", "1", "", "childList", "", "", "tab_1", "t0"));
        mutations.HandleMutation("tab_1", new MutationEvent("#price", "1", "2", "", "characterData", "price", "", "tab_1", "t1"));

        ScriptTask? task = null;
        // Polls up to 100 times at 50 ms, about five seconds, until the event-origin task exists
        // and reads as finished.
        for (var i = 0; i < 100 && task is not { IsFinished: true }; i++)
        {
            await Task.Delay(50);
            task = tasks.GetTasks().SingleOrDefault(t => t.Origin == ScriptTaskOrigin.Event);
        }
        mutations.DisposeAll();
        Assert.NotNull(task);
        Assert.Equal(ScriptTaskStatus.Completed, task.Status);
        // 'changed:' joined with the newValue '2' from the matching mutation gives changed:2.
        Assert.Equal("changed:2", Assert.Single(task.ReturnValues)?.ToString());

        // The task manager records the result just after the task reads as finished.
        var results = provider.GetRequiredService<IMcpWorkspaceServices>().CapturedResults;
        CapturedResult? row = null;
        // Up to 40 polls of 50 ms for the row. Its payload is the return value as a JSON string,
        // quotes included.
        for (var i = 0; i < 40 && (row = results.GetByTaskId(task.Id)) is null; i++) await Task.Delay(50);
        Assert.NotNull(row);
        Assert.Equal(("completed", "event", "\"changed:2\""), (row.Status, row.SourceKind, row.PayloadJson));
    }

    /// <summary>
    /// Polls every 50 ms for up to 200 tries, about ten seconds, and then returns the task in
    /// whatever state it is in. Callers check Status themselves.
    /// </summary>
    private static async Task<ScriptTask> RunToEndAsync(ScriptTaskManager tasks, string id)
    {
        for (var i = 0; i < 200 && tasks.GetTask(id) is not { IsFinished: true }; i++) await Task.Delay(50);
        return tasks.GetTask(id)!;
    }

    [Fact]
    public async Task JavaScript_starts_a_worker_pool_whose_script_commits_its_item_and_page_calls_fail_with_the_hosts_error()
    {
        using var provider = Register().BuildServiceProvider();
        var workspace = OpenWorkspace(provider);
        // The worker reads its item from the context and writes a store document keyed by the
        // queue name. It then commits the item so the queue drains.
        File.WriteAllText(Path.Combine(workspace.ScriptsPath, "worker.js"), """
            const ctx = g.worker.getContext();
            g.store.put('done', ctx.queueName, { n: ctx.item.data.n });
            g.queue.commit(ctx.item.id);
            """);
        // As the node host does at startup: worker scripts reach their pool through the context factory.
        var workers = provider.GetRequiredService<QueueWorkerService>();
        provider.GetRequiredService<ScriptContextFactory>().SetWorkerService(workers);
        workers.SetWorkspace(workspace);
        var tasks = provider.GetRequiredService<ScriptTaskManager>();
        // The main script enqueues one item and starts a one-worker pool that needs no browser. It
        // then tries a DOM click, and the caught error message is the final expression, which
        // becomes the single return value.
        var id = tasks.StartAsync("main", """
            g.queue.enqueue('jobs', { n: 7 });
            await g.workers.start({ queue: 'jobs', script: 'scripts/worker.js', concurrency: 1, requiresBrowser: false });
            let error = '';
            try { await g.dom.click('#go'); } catch (e) { error = e.message; }
            error
            """, provider.GetRequiredService<IScriptContextFactory>().Create(), sourceFilePath: "main.js");

        var main = await RunToEndAsync(tasks, id);
        Assert.True(main.Status == ScriptTaskStatus.Completed, main.Error);
        Assert.Contains("No browser tab is open.", Assert.Single(main.ReturnValues)?.ToString());
        var store = provider.GetRequiredService<IMcpWorkspaceServices>().Store!;
        // The worker runs on its own, so the test waits up to about ten seconds for its store
        // document before stopping the pool.
        for (var i = 0; i < 200 && store.GetByKey("done", "jobs") is null; i++) await Task.Delay(50);
        workers.Stop();
        Assert.Contains("\"n\":7", StoreDocumentData.ToJson(store.GetByKey("done", "jobs")!.BsonData));
        // A committed item no longer counts in the queue.
        Assert.Equal(0, provider.GetRequiredService<IMcpWorkspaceServices>().Queue!.Count("jobs"));
    }

    [Fact]
    public async Task Lua_indexes_and_reads_back_through_elasticsearch_and_page_calls_raise_the_hosts_error()
    {
        // The integrations as the desktop registers them after the runtime services.
        using var provider = Register().AddTalletixFullScriptIntegrations().BuildServiceProvider();
        var tasks = provider.GetRequiredService<ScriptTaskManager>();
        // A unique index name keeps runs apart on the shared server, and the script deletes the
        // index before returning.
        var index = Integrations.IntegrationServers.Unique("lua-");
        // The $$ raw string leaves single braces as Lua table syntax and uses double braces for
        // interpolation. pcall turns the page call's error into false plus the message, so
        // doc.title, ok and err come back as three return values.
        var id = tasks.StartAsync("es", $$"""
            local url = '{{Integrations.IntegrationServers.Elasticsearch}}'
            g.elasticsearch.createIndex(url, '{{index}}')
            g.elasticsearch.index(url, '{{index}}', { title = 'Kettle' }, nil, nil, 'k1')
            local doc = g.elasticsearch.get(url, '{{index}}', 'k1')
            local ok, err = pcall(g.page.getPageSource)
            g.elasticsearch.deleteIndex(url, '{{index}}')
            return doc.title, ok, err
            """, provider.GetRequiredService<IScriptContextFactory>().Create(), sourceFilePath: "es.lua");

        var task = await RunToEndAsync(tasks, id);
        Assert.True(task.Status == ScriptTaskStatus.Completed, task.Error);
        Assert.Equal("Kettle", task.ReturnValues[0]);
        Assert.Equal(false, task.ReturnValues[1]);
        Assert.Contains("No browser tab is open.", task.ReturnValues[2]?.ToString());
    }

    [Fact]
    public void Captured_result_of_a_worker_task_keeps_its_workflow_run_and_ledger_item()
    {
        using var provider = Register().BuildServiceProvider();
        OpenWorkspace(provider);
        var tasks = provider.GetRequiredService<ScriptTaskManager>();
        // Workflow run and ledger item are set before completion. The row is read right after
        // CompleteExternalTask with no polling, so it has to be written during that call.
        var task = tasks.RegisterExternalTask("worker", new CancellationTokenSource(), ScriptTaskOrigin.QueueProcessor);
        (task.WorkflowName, task.RunId, task.LedgerItemId) = ("orders", "run-1", "item-1");
        tasks.CompleteExternalTask(task.Id, ScriptTaskStatus.Completed);

        var row = provider.GetRequiredService<IMcpWorkspaceServices>().CapturedResults.GetByTaskId(task.Id);
        Assert.Equal(("worker", "run-1", "item-1"), (row!.SourceKind, row.RunId, row.LedgerItemId));
    }

    [Fact]
    public void Tool_trust_is_required_once_a_manifest_exists_and_holds_only_for_the_trusted_source()
    {
        using var provider = Register().BuildServiceProvider();
        var workspace = OpenWorkspace(provider);
        var trust = provider.GetRequiredService<IRemoteOpsToolTrustService>();
        // Builds a trust input for the tool fetch at scripts/fetch.lua; only the source text
        // changes between calls.
        RemoteOpsToolTrustEvaluation Evaluate(string source) => trust.Evaluate(
            new RemoteOpsToolTrustInput("fetch", "global", "", "fetch.lua", "scripts/fetch.lua", source, null, [], "{}"));

        // With no manifest in the workspace, trust is not required.
        var open = Evaluate("return 1");
        Assert.Equal((false, false, "not-required"), (open.Required, open.Trusted, open.Status));

        var manifest = Path.Combine(workspace.RootPath, WorkspaceToolTrustService.ManifestFileName);
        // The fingerprint is "sha256:" plus the lowercase hex SHA-256 of the UTF-8 source, so it
        // matches only the exact text "return 1".
        var fingerprint = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("return 1")));
        File.WriteAllText(manifest, $$"""{ "entries": [ { "id": "t1", "toolName": "fetch", "fingerprint": "{{fingerprint}}", "trustedBy": "ops" } ] }""");
        var trusted = Evaluate("return 1");
        Assert.Equal((true, true, "trusted", "ops"), (trusted.Required, trusted.Trusted, trusted.Status, trusted.TrustedBy));
        Assert.Equal(fingerprint, trusted.Fingerprint);
        Assert.Equal(1, trust.GetPosture().TrustedEntryCount);
        // Changed source under an existing entry is required but untrusted, with status changed.
        Assert.Equal((true, false, "changed"), (Evaluate("return 2").Required, Evaluate("return 2").Trusted, Evaluate("return 2").Status));

        // An entry whose expiry is in the past gives expired even though the fingerprint matches.
        File.WriteAllText(manifest, $$"""{ "entries": [ { "toolName": "fetch", "fingerprint": "{{fingerprint}}", "expiresAt": "2020-01-01T00:00:00Z" } ] }""");
        Assert.Equal("expired", Evaluate("return 1").Status);
        // An unparsable manifest still requires trust, trusts nothing and reports exactly one
        // error.
        File.WriteAllText(manifest, "{ not json");
        var broken = Evaluate("return 1");
        Assert.Equal((true, false, "manifest-invalid"), (broken.Required, broken.Trusted, broken.Status));
        Assert.Single(broken.Errors);
    }

    [Fact]
    public void Workspace_backup_archives_everything_or_only_the_managed_files()
    {
        // Builds the workspace by hand with a script, a tools file, database files and a
        // search-index folder; no service provider is involved.
        var workspace = Path.Combine(_root, "ws");
        Directory.CreateDirectory(Path.Combine(workspace, "scripts"));
        Directory.CreateDirectory(Path.Combine(workspace, "search-index"));
        File.WriteAllText(Path.Combine(workspace, "scripts", "a.lua"), "return 1");
        File.WriteAllText(Path.Combine(workspace, "tools.json"), "[]");
        File.WriteAllText(Path.Combine(workspace, "store.db"), "db");
        File.WriteAllText(Path.Combine(workspace, "queue.db-wal"), "wal");
        File.WriteAllText(Path.Combine(workspace, "search-index", "segments"), "ix");
        var backups = new WorkspaceBackupService(Path.Combine(_root, "backups"));

        var full = backups.CreateBackup(workspace, WorkspaceBackupScope.FullWorkspace);
        // The full scope takes all five files.
        Assert.Equal(5, full.Included.Count);
        var managed = backups.CreateBackup(workspace, WorkspaceBackupScope.ManagedFiles);
        // The managed scope includes only scripts/a.lua and tools.json as forward-slash relative
        // paths and lists nothing as skipped.
        Assert.Equal(["scripts/a.lua", "tools.json"], managed.Included);
        Assert.Empty(managed.Skipped);
        using var archive = ZipFile.OpenRead(managed.ArchivePath);
        // The archived entry holds the file's content unchanged.
        Assert.Equal("return 1", new StreamReader(archive.GetEntry("scripts/a.lua")!.Open()).ReadToEnd());
    }
}
