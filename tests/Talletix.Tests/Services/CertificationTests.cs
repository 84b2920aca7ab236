/*
 * Runs extractor certification end to end through a service provider over a temporary workspace
 * whose extractors.json lists ten extractors backed by small JavaScript files. The constructor
 * builds the history database, workspace service manager, script engines, and the descriptor,
 * contract and certification services. OpenWorkspace writes the workspace, hands it to the
 * manager, and then resolves the certification service. Tests call Plan and Start, poll GetStatus
 * through WaitAsync until a terminal state, and read per-extractor results. WaitPersisted waits
 * for the operations store to mark the batch finished, then reads the run through a fresh service
 * instance.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Services;
using Xunit;

namespace Talletix.Tests.Services;

using Workspace = Talletix.Data.Workspace;

/// <summary>
/// Extractor certification (ExtractorCertificationService) as TalletixRuntimeServiceRegistration
/// registers it, on a runtime without browser automation (like the enterprise node's API runtime),
/// over a temporary workspace whose extractors.json names JavaScript extractors.
/// </summary>
[Collection("WorkspaceStores")]
public sealed class CertificationTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own uniquely named directory under the temp path, so test
    /// instances never share files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talletix-cert-" + Guid.NewGuid().ToString("N"));
    private readonly SqliteDatabase _historyDb;
    private readonly WorkspaceServiceManager _workspaceServices;
    private readonly ServiceProvider _provider;

    public CertificationTests()
    {
        Directory.CreateDirectory(_dir);
        _historyDb = new SqliteDatabase(Path.Combine(_dir, "history.sqlite"));
        // Task logs go into the same history database.
        var log = ConsoleLogger.CreateLazy(new TaskLogRepository(_historyDb), new ServiceCollection().BuildServiceProvider());
        _workspaceServices = new WorkspaceServiceManager(null, new WorkspaceServiceFactory(), null, log);
        var registry = ScriptLanguageEngineRegistry.CreateDefault();
        var services = new ServiceCollection();
        services.AddSingleton(_workspaceServices);
        services.AddSingleton<IFileSystem, PhysicalFileSystem>();
        // The default engine registry serves both to create script engines and to detect a
        // script's language.
        services.AddSingleton(new ScriptTaskManager(new ScriptRuntimeEngineFactory(registry.Create), null, registry.DetectLanguage));
        services.AddSingleton<IScriptContextFactory, PlainContextFactory>();
        services.AddSingleton<ExtractorDescriptorManifestRepository>();
        services.AddSingleton<ExtractorDescriptorService>();
        // Each interface forwards to the concrete singleton, so both registrations resolve to the
        // same instance.
        services.AddSingleton<IExtractorDescriptorService>(sp => sp.GetRequiredService<ExtractorDescriptorService>());
        services.AddSingleton<ExtractorContractService>();
        services.AddSingleton<IExtractorContractService>(sp => sp.GetRequiredService<ExtractorContractService>());
        services.AddSingleton<ExtractorCertificationService>();
        services.AddSingleton<IExtractorCertificationService>(sp => sp.GetRequiredService<ExtractorCertificationService>());
        _provider = services.BuildServiceProvider();
    }

    public void Dispose()
    {
        _provider.Dispose();
        _workspaceServices.Dispose();
        (_historyDb as IDisposable)?.Dispose();
        // Clearing SQLite pools closes pooled connections that could still hold the database file;
        // a failed directory delete is ignored.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private IExtractorCertificationService OpenWorkspace()
    {
        var workspace = new Workspace(Path.Combine(_dir, "ws"), new PhysicalFileSystem());
        workspace.EnsureStructure();
        // Every extractor is certifiable except off. page declares browser navigation, list links
        // a detail stage to complete, and several ids share complete.js.
        File.WriteAllText(workspace.GetAbsolutePath("extractors.json"), """
            {"version": 1, "extractors": [
              {"id": "jobs", "name": "Jobs API", "certifiable": true, "implementationPath": "extractors/jobs.js", "implementationExport": "run", "sideEffects": ["http.read"]},
              {"id": "slow", "certifiable": true, "implementationPath": "extractors/slow.js"},
              {"id": "empty", "certifiable": true, "implementationPath": "extractors/empty.js"},
              {"id": "emptyWithEvidence", "certifiable": true, "implementationPath": "extractors/empty-evidence.js"},
              {"id": "bug", "certifiable": true, "implementationPath": "extractors/bug.js"},
              {"id": "complete", "certifiable": true, "implementationPath": "extractors/complete.js"},
              {"id": "partial", "certifiable": true, "implementationPath": "extractors/partial.js"},
              {"id": "page", "certifiable": true, "implementationPath": "extractors/complete.js", "sideEffects": ["browser.navigate"]},
              {"id": "off", "certifiable": false, "implementationPath": "extractors/complete.js"},
              {"id": "list", "certifiable": true, "implementationPath": "extractors/complete.js", "documentTargets": [{"role": "detail", "extractorId": "complete"}]}
            ]}
            """);
        var scripts = Directory.CreateDirectory(workspace.GetAbsolutePath("extractors")).FullName;
        // jobs fetches input.url through g.http, parses the body as a JSON array, and returns it
        // as items along with a result count and the final URL.
        File.WriteAllText(Path.Combine(scripts, "jobs.js"), """
            function run(input) {
              const response = g.http.makeHttpRequest({ url: input.url });
              const jobs = JSON.parse(response.body);
              return { status: "ok", items: jobs, evidence: { resultCount: jobs.length }, finalUrl: input.url };
            }
            """);
        // slow never returns, so its run can only end by cancellation.
        File.WriteAllText(Path.Combine(scripts, "slow.js"), "while (true) { }");
        // empty returns no items and no evidence, while empty-evidence returns none with a
        // noResults flag.
        File.WriteAllText(Path.Combine(scripts, "empty.js"), "({ items: [] })");
        File.WriteAllText(Path.Combine(scripts, "empty-evidence.js"), """({ status: "empty", items: [], evidence: { noResults: true } })""");
        // bug throws, complete reports a finished, untruncated traversal, and partial returns two
        // items without traversal facts.
        File.WriteAllText(Path.Combine(scripts, "bug.js"), """throw new Error("listing selector is undefined");""");
        File.WriteAllText(Path.Combine(scripts, "complete.js"), "({ items: [{ id: 1 }], traversalComplete: true, truncated: false })");
        File.WriteAllText(Path.Combine(scripts, "partial.js"), "({ items: [{ id: 1 }, { id: 2 }] })");
        // The workspace is handed to the manager before the service is resolved, and the plan then
        // reports both workspace and store open.
        _workspaceServices.OnWorkspaceChanged(workspace);
        return _provider.GetRequiredService<IExtractorCertificationService>();
    }

    private static async Task<ExtractorCertificationRunStatusResult> WaitAsync(
        IExtractorCertificationService service, string runId, Func<ExtractorCertificationRunStatusResult, bool>? until = null)
    {
        // By default waiting stops at any of the three terminal states, and callers may pass
        // another condition, such as an active task being present.
        until ??= status => status.State is "completed" or "failed" or "cancelled";
        // Polls every 20 ms for up to 30 seconds, then throws TimeoutException naming the last
        // state seen.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var status = service.GetStatus(runId);
            if (until(status)) return status;
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Run {runId} stayed {status.State}.");
            await Task.Delay(20);
        }
    }

    private ExtractorCertificationRunStatusResult WaitPersisted(string runId)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // Waits up to 10 seconds for FinishedAt on the stored batch. If it never appears the loop
        // just ends and the fresh read still runs.
        while (_workspaceServices.Operations!.GetCertificationBatch(runId)?.FinishedAt is null && DateTime.UtcNow < deadline)
            Thread.Sleep(20);
        // A second service instance (a restarted program) reads the run back from the operations store.
        using var restarted = ActivatorUtilities.CreateInstance<ExtractorCertificationService>(_provider);
        return restarted.GetStatus(runId);
    }

    [Fact]
    public async Task Certification_PlansStartsReportsAndCancelsApiExtractorRuns()
    {
        // The local server answers every request with the same two-job JSON array, and Requests
        // counts the hits.
        using var api = new LocalHttpServer((_, _) => (200, """[{"title":"Engineer","url":"https://jobs.test/1"},{"title":"Designer","url":"https://jobs.test/2"}]"""));
        var jobsUrl = api.Url + "jobs";
        var service = OpenWorkspace();

        var plan = service.Plan(new ExtractorCertificationPlanRequest(["jobs"]));
        var planned = Assert.Single(plan.Items);
        Assert.True(plan.WorkspaceOpen && plan.StoreOpen);
        // The jobs plan is quick mode, API family and runnable. Its hash is a sha256-prefixed
        // lowercase digest, and an identical request gives the same hash.
        Assert.Equal(("quick", "api", true, "extractors/jobs.js"), (plan.Mode, planned.ExecutionFamily, planned.Runnable, planned.ImplementationPath));
        Assert.Matches("^sha256:[0-9a-f]{64}$", plan.PlanHash);
        Assert.Equal(plan.PlanHash, service.Plan(new ExtractorCertificationPlanRequest(["jobs"])).PlanHash);
        // Starting without Confirm is refused.
        Assert.Throws<InvalidOperationException>(() => service.Start(new ExtractorCertificationStartRequest(["jobs"])));

        // The run's input reaches the module's export through g.tool.getArgs().
        var started = service.Start(new ExtractorCertificationStartRequest(["jobs"], Confirm: true, Input: JsonSerializer.SerializeToElement(new { url = jobsUrl })));
        Assert.StartsWith("cert-", started.RunId);
        var status = await WaitAsync(service, started.RunId);
        // One extractor finishes as one completed, terminal item. The two array entries become two
        // items, and the API is called once.
        Assert.Equal(("completed", 1, 1), (status.State, status.CompletedCount, status.TerminalCount));
        Assert.Equal(1, status.CountsByStatus["qualified"]);
        Assert.Equal(2, Assert.Single(status.Items).ItemCount);
        Assert.Equal(1, api.Requests);

        var result = service.GetExecutionResult(started.RunId, "jobs")!;
        Assert.Equal(("qualified", "healthy", 2), (result.Status, result.HealthState, result.Items.Count));
        Assert.Equal("Engineer", result.Items[0].GetProperty("title").GetString());
        // The evidence summary records truncated as false, along with the script's final URL.
        Assert.False(result.EvidenceSummary!.Value.GetProperty("truncated").GetBoolean());
        Assert.Equal(jobsUrl, result.EvidenceSummary.Value.GetProperty("finalUrl").GetString());
        // An extractor id outside the run gives null, whereas an unknown run id given to GetStatus
        // throws.
        Assert.Null(service.GetExecutionResult(started.RunId, "other"));
        Assert.Equal("completed", WaitPersisted(started.RunId).State);

        var slow = service.Start(new ExtractorCertificationStartRequest(["slow"], Confirm: true));
        // Waits until the slow script is running as a task, so cancellation reaches a live task as
        // well as the run.
        await WaitAsync(service, slow.RunId, s => s.Resources.ActiveTaskIds.Count == 1);
        var cancel = service.Cancel(slow.RunId);
        Assert.True(cancel.Found && cancel.CancellationRequested && cancel.TaskCancellationRequested);
        var cancelled = await WaitAsync(service, slow.RunId);
        // The run ends cancelled with one cancelled item, and that item's status is cancelled too.
        Assert.Equal(("cancelled", 1), (cancelled.State, cancelled.CancelledCount));
        Assert.Equal("cancelled", service.GetExecutionResult(slow.RunId, "slow")!.Status);

        Assert.Throws<KeyNotFoundException>(() => service.GetStatus("cert-unknown"));
        Assert.False(service.Cancel("cert-unknown").Found);
    }

    [Fact]
    public void Plan_BlocksWhatThisRuntimeCannotRunAndRefusesUnrunnableStarts()
    {
        var service = OpenWorkspace();

        // missing appears only as a plan diagnostic, so three items remain in request order. page
        // and off are blocked, leaving jobs as the one runnable item.
        var plan = service.Plan(new ExtractorCertificationPlanRequest(["jobs", "missing", "page", "off"]));
        Assert.Equal(["jobs", "page", "off"], plan.Items.Select(item => item.ExtractorId));
        Assert.Equal((1, 2), (plan.RunnableCount, plan.BlockedCount));
        Assert.Contains(plan.Diagnostics, d => d.ExtractorId == "missing" && d.Message.Contains("not found"));
        Assert.Contains(plan.Items[1].Diagnostics, d => d.Message.Contains("browser automation"));   // browser family, no browser here
        Assert.Contains(plan.Items[2].Diagnostics, d => d.Message.Contains("not marked certifiable"));

        // Starting only blocked extractors throws an error that mentions runnable.
        var unrunnable = Assert.Throws<InvalidOperationException>(() => service.Start(new ExtractorCertificationStartRequest(["off"], Confirm: true)));
        Assert.Contains("runnable", unrunnable.Message);
        // deep is not an accepted mode.
        Assert.Throws<InvalidOperationException>(() => service.Plan(new ExtractorCertificationPlanRequest(["jobs"], Mode: "deep")));
        // With no ids given, the plan takes certifiable extractors up to MaxExtractors of 2, and a
        // 1 ms timeout becomes 1000 ms.
        var limited = service.Plan(new ExtractorCertificationPlanRequest(MaxExtractors: 2, TimeoutMs: 1));
        Assert.Equal((2, 1000), (limited.PlannedCount, limited.Limits.TimeoutMs));   // certifiable ones, clamped
    }

    [Fact]
    public async Task LinkedPlan_StartsOnlyWithTheReviewedPlanHash()
    {
        var service = OpenWorkspace();
        var plan = service.Plan(new ExtractorCertificationPlanRequest(["list"]));
        // list's single detail stage targets complete but is not runnable here.
        var stage = Assert.Single(plan.Items[0].LinkedStages!);
        Assert.Equal(("detail", "complete", false), (stage.Role, stage.TargetExtractorId, stage.Runnable));

        // A plan with linked stages must be started with the reviewed plan hash, and a quick
        // plan's hash does not match a coverage start.
        Assert.Contains("planHash", Assert.Throws<InvalidOperationException>(() =>
            service.Start(new ExtractorCertificationStartRequest(["list"], Confirm: true))).Message);
        Assert.Contains("does not match", Assert.Throws<InvalidOperationException>(() =>
            service.Start(new ExtractorCertificationStartRequest(["list"], Mode: "coverage", Confirm: true, PlanHash: plan.PlanHash))).Message);

        var run = service.Start(new ExtractorCertificationStartRequest(["list"], Confirm: true, PlanHash: plan.PlanHash));
        await WaitAsync(service, run.RunId);
        var result = service.GetExecutionResult(run.RunId, "list")!;
        // Discovery qualified, but the detail stage could not run without a browser.
        Assert.Equal(("qualified", "inconclusive", "linked_extractor_inconclusive"), (result.DiscoveryStage!.Status, result.HealthState, result.ErrorClass));
        WaitPersisted(run.RunId);
    }

    [Fact]
    public async Task Results_JudgeEmptyResultsScriptErrorsAndCoverageTraversal()
    {
        var service = OpenWorkspace();
        var quick = service.Start(new ExtractorCertificationStartRequest(["empty", "emptyWithEvidence", "bug"], Confirm: true));
        await WaitAsync(service, quick.RunId);
        var empty = service.GetExecutionResult(quick.RunId, "empty")!;
        // Empty items without evidence are inconclusive, while the same emptiness with noResults
        // evidence is qualified_empty and healthy.
        Assert.Equal(("inconclusive", "empty_without_evidence"), (empty.Status, empty.ErrorClass));
        Assert.Equal(("qualified_empty", "healthy"), (service.GetExecutionResult(quick.RunId, "emptyWithEvidence")!.Status, service.GetExecutionResult(quick.RunId, "emptyWithEvidence")!.HealthState));
        var bug = service.GetExecutionResult(quick.RunId, "bug")!;
        // A thrown error makes the item failed with status script_bug and health broken, and the
        // error text is kept.
        Assert.Equal(("failed", "script_bug", "broken"), (bug.State, bug.Status, bug.HealthState));
        Assert.Contains("listing selector is undefined", bug.ErrorMessage);
        WaitPersisted(quick.RunId);

        // In coverage mode only complete, which reports a finished traversal, counts as healthy.
        // partial, lacking traversal facts, is inconclusive with traversal_incomplete.
        var coverage = service.Start(new ExtractorCertificationStartRequest(["complete", "partial"], Mode: "coverage", Confirm: true));
        var status = await WaitAsync(service, coverage.RunId);
        Assert.Equal(1, status.CountsByHealthState["healthy"]);
        var partial = service.GetExecutionResult(coverage.RunId, "partial")!;
        Assert.Equal(("inconclusive", "traversal_incomplete"), (partial.Status, partial.ErrorClass));
        WaitPersisted(coverage.RunId);
    }

    /// <summary>
    /// Hands out a new default ScriptContext on each call.
    /// </summary>
    private sealed class PlainContextFactory : IScriptContextFactory
    {
        public ScriptContext Create() => new();
    }
}
