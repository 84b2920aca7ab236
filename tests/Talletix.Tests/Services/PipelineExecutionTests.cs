/*
 * Builds the whole runtime container from AddTalletixRuntimeServices with app data under a temp
 * root, then writes a workspace in which the "jobs" extractor feeds the "jobs-queue" destination
 * of the "hiring" workflow. Most facts go through IExtractorPipelineExecutionService in a fixed
 * order: Preview yields a hash, Start needs that hash with confirm and an idempotency key, and
 * WaitHandedOff polls until the items reach the queue and ledger. Downstream, control and results
 * calls then act on that run. The provider and workspace belong to one test class instance, and
 * each fact starts its own run.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Services;
using Xunit;

namespace Talletix.Tests.Services;

using Workspace = Talletix.Data.Workspace;

/// <summary>
/// Pipeline execution (ExtractorPipelineExecutionService) and pipeline authoring as
/// TalletixRuntimeServiceRegistration registers them, over a temporary workspace whose
/// pipelines.json hands a JavaScript extractor's items to a queue destination of the "hiring"
/// workflow, worked downstream by a browserless Janet pool.
/// </summary>
[Collection("WorkspaceStores")]
public sealed class PipelineExecutionTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new directory with a unique name; both the app data and the
    /// workspace live under it, so one recursive delete removes both.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("talletix-pipe-").FullName;
    private readonly ServiceProvider _provider;
    private readonly Workspace _workspace;

    public PipelineExecutionTests()
    {
        var services = new ServiceCollection();
        // An empty argument list is parsed for launch options, and the services are registered for
        // the node host mode.
        services.AddTalletixRuntimeServices(Path.Combine(_root, "appdata"), TalletixLaunchOptions.Parse([]), TalletixHostMode.Node);
        // Registered after the runtime services, so GetRequiredService<IDispatcher> resolves to
        // this later registration.
        services.AddSingleton<IDispatcher, InlineDispatcher>();
        _provider = services.BuildServiceProvider();
        // The workspace uses the container's IFileSystem, so it and the services read the same
        // files.
        _workspace = new Workspace(Path.Combine(_root, "ws"), _provider.GetRequiredService<IFileSystem>());
        // EnsureStructure runs before Write, which resolves paths through the workspace.
        _workspace.EnsureStructure();
        Write("extractors.json", """
            {"version": 1, "extractors": [{"id": "jobs", "certifiable": true, "implementationPath": "extractors/jobs.js"}]}
            """);
        // The script evaluates to an object with two items, and each has a url; the count of 2
        // asserted for extracted, enqueued and ledger-linked items comes from these two entries.
        Write("extractors/jobs.js", """
            ({ items: [{ url: "https://jobs.test/1", title: "Engineer" }, { url: "https://jobs.test/2", title: "Designer" }],
               evidence: { resultCount: 2 }, traversalComplete: true, truncated: false })
            """);
        // Enqueue mutation: items go to queue "jobs" at workflow stage "fetch" and are keyed in
        // the ledger by their "url" field.
        Write("destinations.json", """
            {"version": 1, "destinations": [{"id": "jobs-queue", "kind": "queue", "workflowName": "hiring", "target": "jobs", "input": {"type": "job"},
              "mutation": {"kind": "enqueue", "workflowStage": "fetch", "itemKey": "url"}}]}
            """);
        Write("pipelines.json", """
            {"version": 1, "pipelines": [{"id": "jobs-pipeline", "workflow": "hiring", "stages": [
              {"id": "extract", "kind": "extractor", "extractorId": "jobs"},
              {"id": "deliver", "kind": "queue", "destinationId": "jobs-queue"}]}]}
            """);
        // Run completion counts "completed" as success and "dead" or "failed" as failure;
        // emptyRunSucceeds is true and failOnAnyFailure is false.
        Write("workflows/hiring/workflow-ledger.schema.json", """
            {"transitions": [{"toStage": "fetch"}], "runCompletion": {"successStates": ["completed"], "failureStates": ["dead", "failed"], "emptyRunSucceeds": true, "failOnAnyFailure": false}}
            """);
        // A single pool works queue "jobs" with fetch.janet, needs no browser and expects items
        // wrapped in a workflow envelope.
        Write("workflows/hiring/queues.json", """
            {"pools": [{"queue": "jobs", "script": "fetch.janet", "requiresBrowser": false, "requiresWorkflowEnvelope": true}]}
            """);
        // The downstream fact expects both items to end completed with this one-call script.
        Write("workflows/hiring/fetch.janet", "(g.worker.workflow.complete)");
        // Switched in only after every file is written, so the services first read the finished
        // manifests.
        _provider.GetRequiredService<WorkspaceServiceManager>().OnWorkspaceChanged(_workspace);
        // As the node host does at startup: worker scripts reach their pool through the context factory.
        var workers = _provider.GetRequiredService<QueueWorkerService>();
        _provider.GetRequiredService<ScriptContextFactory>().SetWorkerService(workers);
        workers.SetWorkspace(_workspace);
        // Loaded after SetWorkspace; the downstream preview later expects a worker to be available
        // for queue "jobs".
        workers.LoadWorkflowConfig(Path.Combine(_workspace.WorkflowsPath, "hiring"), _workspace);
    }

    public void Dispose()
    {
        // The provider is disposed first so its services let go of workspace stores, then SQLite
        // pools are cleared, and only then is the directory deleted.
        _provider.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private void Write(string relativePath, string content)
    {
        // The path is resolved against the workspace root, and missing parent directories are
        // created so nested paths such as workflows/hiring/queues.json can be written.
        var path = _workspace.GetAbsolutePath(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    private IExtractorPipelineExecutionService Pipelines => _provider.GetRequiredService<IExtractorPipelineExecutionService>();

    /// <summary>
    /// The extractor id is null and only the pipeline id is set; a null strategy leaves no
    /// workflow-run strategy, which Preview reports as a blocker.
    /// </summary>
    private static ExtractorPipelineExecutionPreviewRequest PreviewRequest(string? strategy = "isolated") =>
        new("jobs-pipeline", null!, WorkflowRunStrategy: strategy);

    /// <summary>
    /// Keys take the form v1:&lt;Unix seconds&gt;:&lt;32 hex digits&gt;. A key without this form,
    /// such as "plain-key", is expected to be refused as InvalidInput.
    /// </summary>
    private static string Key() => $"v1:{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}:{Guid.NewGuid():N}";

    /// <summary>
    /// A fresh preview is taken on every call so Start always gets the current hash; confirm is
    /// true and the strategy matches the preview.
    /// </summary>
    private ExtractorPipelineExecutionStartResult Start(string? key = null)
    {
        var preview = Pipelines.Preview(PreviewRequest());
        return Pipelines.Start(new ExtractorPipelineExecutionStartRequest("jobs-pipeline", null!, preview.PreviewHash, true,
            WorkflowRunStrategy: "isolated", IdempotencyKey: key ?? Key()));
    }

    /// <summary>
    /// Polls every 50 ms for up to 30 seconds.
    /// </summary>
    private ExtractorPipelineExecutionStatusResult WaitHandedOff(string runId)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var status = Pipelines.GetStatus(runId);
            // Both conditions must hold: the run has left "extracting" and the handoff reports
            // Complete.
            if (status.Phase != "extracting" && status.Handoff?.Complete == true) return status;
            // The timeout message carries the last phase and state to show where the run stopped.
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Run {runId} stayed {status.Phase}/{status.State}.");
            Thread.Sleep(50);
        }
    }

    [Fact]
    public void Preview_ReportsTheQueueHandoffAndItsBlockers()
    {
        var preview = Pipelines.Preview(PreviewRequest());
        // The blockers are joined into the assertion message so a failure shows why the preview is
        // not ready.
        Assert.True(preview.ExecutionReady, string.Join(" | ", preview.Blockers));
        Assert.Equal(("jobs", "jobs", "hiring", "fetch"), (preview.ExtractorId, preview.Queue!.QueueName, preview.Queue.WorkflowName, preview.Queue.WorkflowStage));
        Assert.Contains("queue.enqueue:jobs", preview.ExpectedMutations);
        Assert.Contains("workflow-ledger.run.start:hiring", preview.ExpectedMutations);
        // The hash is 64 lowercase hex characters, and a second preview of the same request gives
        // the same value.
        Assert.Matches("^[0-9a-f]{64}$", preview.PreviewHash);
        Assert.Equal(preview.PreviewHash, Pipelines.Preview(PreviewRequest()).PreviewHash);

        var unselected = Pipelines.Preview(PreviewRequest(strategy: null));
        Assert.False(unselected.ExecutionReady);
        Assert.Contains(unselected.Blockers, b => b.Contains("workflowRunStrategy"));
        // An unknown pipeline is reported as a blocker, not thrown.
        Assert.Contains("Pipeline 'nope' was not found.", Pipelines.Preview(new("nope", null!)).Blockers);
    }

    [Fact]
    public void Start_ExtractsAndHandsItemsToTheQueueAndLedgerOncePerIdempotencyKey()
    {
        var key = Key();
        var started = Start(key);
        Assert.True(started.Created);
        var status = WaitHandedOff(started.RunId);
        // After handoff the pipeline run waits on downstream work, so its state is still
        // "running".
        Assert.Equal(("awaiting_downstream", "running"), (status.Phase, status.State));
        Assert.Equal((2, 2, 2), (status.Counts!.Extracted, status.Counts.Enqueued, status.Counts.LedgerLinked));
        var workspaces = _provider.GetRequiredService<WorkspaceServiceManager>();
        Assert.Equal(2, workspaces.Queue!.CountWorkflowRun("jobs", status.WorkflowRunId!));
        var items = workspaces.WorkflowLedger!.QueryItemsPage(new WorkflowItemPageQuery { WorkflowName = "hiring", RunId = status.WorkflowRunId }).Items;
        // Ledger item keys are the urls, as the destination's itemKey names; Order removes any
        // dependence on insertion order.
        Assert.Equal(["https://jobs.test/1", "https://jobs.test/2"], items.Select(item => item.ItemKey).Order());
        Assert.All(items, item => Assert.Equal(("fetch", "queued"), (item.Stage, item.State)));

        // The same key joins the same run; the key with another request, or a stale preview, is refused.
        var again = Start(key);
        // Reusing the key returns the first run id, and the queue still holds 2 items, so nothing
        // was enqueued twice.
        Assert.Equal((started.RunId, false, true), (again.RunId, again.Created, again.Reused));
        Assert.Equal(2, workspaces.Queue.CountWorkflowRun("jobs", status.WorkflowRunId!));
        // A known key with a different hash is a Conflict. The next call, with the same wrong hash
        // but a new key, is PreviewStale, so the key is checked before the hash.
        var conflict = Assert.Throws<PipelineExecutionException>(() => Pipelines.Start(new ExtractorPipelineExecutionStartRequest(
            "jobs-pipeline", null!, "other-hash", true, WorkflowRunStrategy: "isolated", IdempotencyKey: key)));
        Assert.Equal(PipelineExecutionErrorKind.Conflict, conflict.Kind);
        Assert.Equal(PipelineExecutionErrorKind.PreviewStale, Assert.Throws<PipelineExecutionException>(() => Pipelines.Start(new ExtractorPipelineExecutionStartRequest(
            "jobs-pipeline", null!, "other-hash", true, WorkflowRunStrategy: "isolated", IdempotencyKey: Key()))).Kind);
        // Confirm set to false is a Validation error.
        Assert.Equal(PipelineExecutionErrorKind.Validation, Assert.Throws<PipelineExecutionException>(() => Pipelines.Start(new ExtractorPipelineExecutionStartRequest(
            "jobs-pipeline", null!, "h", false, IdempotencyKey: Key()))).Kind);
        Assert.Equal(PipelineExecutionErrorKind.InvalidInput, Assert.Throws<PipelineExecutionException>(() => Pipelines.Start(new ExtractorPipelineExecutionStartRequest(
            "jobs-pipeline", null!, "h", true, IdempotencyKey: "plain-key"))).Kind);
    }

    [Fact]
    public void Start_WithoutAPipelineRecordsTheExtractorResultInHistoryOnly()
    {
        // With only an extractor id the destination defaults to the "pipeline-execution-results"
        // store and no queue is involved.
        var preview = Pipelines.Preview(new(null!, "jobs"));
        Assert.True(preview.ExecutionReady, string.Join(" | ", preview.Blockers));
        Assert.Equal(("store", "pipeline-execution-results", null), (preview.Destination.Kind, preview.Destination.Collection, preview.Queue));
        Assert.Contains("Workflow-run selection is supported only for queue destination execution.", Pipelines.Preview(new(null!, "jobs", WorkflowRunStrategy: "isolated")).Blockers);

        var started = Pipelines.Start(new ExtractorPipelineExecutionStartRequest(null!, "jobs", preview.PreviewHash, true, IdempotencyKey: Key()));
        // Without a queue the run is expected to go straight to terminal, with no workflow run and
        // nothing on queue "jobs".
        var status = WaitHandedOff(started.RunId);
        Assert.Equal(("terminal", "completed", "succeeded", true), (status.Phase, status.State, status.Status, status.DestinationWrite.Written));
        Assert.Null(status.WorkflowRunId);
        Assert.Equal(0, _provider.GetRequiredService<WorkspaceServiceManager>().Queue!.Count("jobs"));
    }

    [Fact]
    public void StatusAndResults_ReadTheRunBackFromOperationsHistory()
    {
        var runId = Start().RunId;
        WaitHandedOff(runId);

        var status = Pipelines.GetStatus(runId);
        // The result id is the run id plus ":" plus the extractor id.
        Assert.Equal(runId + ":jobs", status.ResultId);
        Assert.Equal(("queue", "jobs-queue", "jobs"), (status.DestinationWrite.Kind, status.DestinationWrite.DestinationId, status.DestinationWrite.QueueName));
        // GetStatus throws NotFound for an unknown run, whereas GetResult below returns Found
        // false.
        Assert.Equal(PipelineExecutionErrorKind.NotFound, Assert.Throws<PipelineExecutionException>(() => Pipelines.GetStatus("pipe-missing")).Kind);

        var page = Pipelines.ListResults(new PipelineExecutionListResultsRequest(RunId: runId));
        var result = Assert.Single(page.Items);
        // The stored result reflects the handoff state: awaiting downstream, certification
        // "qualified", and 2 items enqueued.
        Assert.Equal(("awaiting_downstream", "qualified", 2), (result.Status, result.CertificationStatus, result.Counts!.Enqueued));
        Assert.Empty(Pipelines.ListResults(new PipelineExecutionListResultsRequest(Status: "failed")).Items);
        var detail = Pipelines.GetResult(result.ResultId)!;
        Assert.True(detail.Found);
        // Each extracted item is recorded separately, and both carry status "enqueued".
        Assert.Equal(2, detail.Item.Items!.Count(item => item.Status == "enqueued"));
        Assert.False(Pipelines.GetResult("pipe-missing:jobs")!.Found);
    }

    [Fact]
    public async Task Downstream_WorksTheRunsQueueItemsAndClosesTheRun()
    {
        var runId = Start().RunId;
        WaitHandedOff(runId);

        // The same two numbers are repeated in the start request along with the preview hash.
        var preview = Pipelines.PreviewDownstream(new PipelineDownstreamPreviewRequest(runId, 10, 2));
        Assert.True(preview.Ready, string.Join(" | ", preview.Blockers));
        var queue = Assert.Single(preview.Queues);
        Assert.Equal(("jobs", "fetch", 2, true), (queue.QueueName, queue.Stage, queue.PendingQueueItems, queue.WorkerAvailable));
        // A hash that does not match the preview is refused as StaleSource.
        Assert.Equal(PipelineExecutionErrorKind.StaleSource, Assert.Throws<PipelineExecutionException>(() =>
            Pipelines.StartDownstream(new PipelineDownstreamStartRequest(runId, "stale", Key(), true, 10, 2))).Kind);

        var started = Pipelines.StartDownstream(new PipelineDownstreamStartRequest(runId, preview.PreviewHash, Key(), true, 10, 2));
        Assert.True(started.Created);
        var deadline = DateTime.UtcNow.AddSeconds(30);
        PipelineDownstreamStatusResult action;
        // Polls until the action reports FinishedAt or 30 seconds pass; the assertions then show
        // which of the two ended the loop.
        while ((action = Pipelines.GetDownstreamStatus(started.ActionId)).FinishedAt is null && DateTime.UtcNow < deadline)
            await Task.Delay(50);
        // Both queued items ran through the worker script with no failures and no error.
        Assert.Equal(("completed", 2, 2, 0, null), (action.Status, action.StartedItems, action.CompletedItems, action.FailedItems, action.Error));
        Assert.Equal(("completed", "succeeded", true), (action.Lifecycle.State, action.Lifecycle.Outcome, action.Lifecycle.Terminal));
        var status = Pipelines.GetStatus(runId);
        // Once downstream work finishes, the pipeline run itself closes as terminal and succeeded.
        Assert.Equal(("terminal", "completed", "succeeded"), (status.Phase, status.State, status.Status));
    }

    [Fact]
    public void Control_PausesResumesAndCancelsThePipelineOwnedRun()
    {
        var runId = Start().RunId;
        WaitHandedOff(runId);
        // Each control request needs a ready preview, whose hash it carries, and a fresh
        // idempotency key.
        PipelineExecutionControlRequest Confirmed(string action)
        {
            var preview = Pipelines.PreviewControl(new PipelineExecutionControlPreviewRequest(runId, action));
            Assert.True(preview.Ready, string.Join(" | ", preview.Blockers));
            return new PipelineExecutionControlRequest(runId, action, preview.PreviewHash, Key(), true);
        }

        var pause = Confirmed("pause");
        var paused = Pipelines.ExecuteControl(pause);
        // Changed is 2, one for each of the run's queued items.
        Assert.Equal(("completed", 2), (paused.Status, paused.Changed));
        Assert.True(Pipelines.GetLifecycle(runId).Paused);
        // A paused run blocks the downstream preview, and pausing it again gives exactly one
        // blocker.
        Assert.Contains(Pipelines.PreviewDownstream(new PipelineDownstreamPreviewRequest(runId)).Blockers, b => b.Contains("paused"));
        Assert.Contains("already paused", Assert.Single(Pipelines.PreviewControl(new PipelineExecutionControlPreviewRequest(runId, "pause")).Blockers));
        // A replayed key returns its receipt without acting again.
        var replay = Pipelines.ExecuteControl(pause);
        Assert.Equal((paused.ActionId, false, true), (replay.ActionId, replay.Created, replay.Reused));
        // The same key with another action is a Conflict, not a new action.
        Assert.Equal(PipelineExecutionErrorKind.Conflict, Assert.Throws<PipelineExecutionException>(() => Pipelines.ExecuteControl(pause with { Action = "resume" })).Kind);

        Pipelines.ExecuteControl(Confirmed("resume"));
        Assert.False(Pipelines.GetLifecycle(runId).Paused);
        // A stale hash on execute is StaleSource; an unknown action is already refused at preview
        // as InvalidRequest.
        Assert.Equal(PipelineExecutionErrorKind.StaleSource, Assert.Throws<PipelineExecutionException>(() =>
            Pipelines.ExecuteControl(new PipelineExecutionControlRequest(runId, "cancel", "stale", Key(), true))).Kind);
        Assert.Equal(PipelineExecutionErrorKind.InvalidRequest, Assert.Throws<PipelineExecutionException>(() =>
            Pipelines.PreviewControl(new PipelineExecutionControlPreviewRequest(runId, "explode"))).Kind);

        var cancelled = Pipelines.ExecuteControl(Confirmed("cancel"));
        // Cancelling changes both items and leaves the lifecycle terminal.
        Assert.Equal(("completed", 2, 0), (cancelled.Status, cancelled.Changed, cancelled.Failed));
        Assert.Equal(("cancelled", true), (cancelled.Lifecycle!.State, cancelled.Lifecycle.Terminal));
        Assert.Equal(("terminal", "cancelled"), (Pipelines.GetStatus(runId).Phase, Pipelines.GetStatus(runId).State));
        // Once the run is terminal, retry is blocked.
        Assert.Contains(Pipelines.PreviewControl(new PipelineExecutionControlPreviewRequest(runId, "retry")).Blockers, b => b.Contains("already terminal"));
    }

    [Fact]
    public void Control_RetriesDeadItemsAndPutsTheirQueueWorkBack()
    {
        var runId = Start().RunId;
        var workflowRunId = WaitHandedOff(runId).WorkflowRunId!;
        var workspaces = _provider.GetRequiredService<WorkspaceServiceManager>();
        // A consumer took one item off the queue and gave up on it in the ledger.
        var (checkoutId, taken) = workspaces.Queue!.DequeueWorkflowRun("jobs", workflowRunId)!.Value;
        workspaces.Queue.Commit(checkoutId);
        // The ledger item id is read from the queue payload's workflow envelope before the item is
        // dead-lettered.
        var itemId = QueueLedgerConsistencyHelper.ExtractWorkflowItemId(taken.JsonData)!;
        workspaces.WorkflowLedger!.DeadLetterItem(itemId, "gave up");
        // A dead-lettered item alone does not make reconcile available.
        Assert.Contains("No handoff of this run requires reconciliation.", Pipelines.PreviewControl(new PipelineExecutionControlPreviewRequest(runId, "reconcile")).Blockers);

        var preview = Pipelines.PreviewControl(new PipelineExecutionControlPreviewRequest(runId, "retry"));
        // Exactly one item, the dead-lettered one, is eligible for retry.
        Assert.Equal((true, 1), (preview.Ready, preview.EligibleItems));
        var retried = Pipelines.ExecuteControl(new PipelineExecutionControlRequest(runId, "retry", preview.PreviewHash, Key(), true));
        Assert.Equal(("completed", 1, 0), (retried.Status, retried.Changed, retried.Unresolved));
        // Retry sets the ledger item back to "pending" and enqueues it again, so the run's queue
        // count returns to 2: the remaining item plus the retried one.
        Assert.Equal("pending", workspaces.WorkflowLedger.GetItemById(itemId).State);
        Assert.Equal(2, workspaces.Queue.CountWorkflowRun("jobs", workflowRunId));
    }

    [Fact]
    public void Authoring_DraftsDiffsWritesAndDeletesPipelinesUnderTheFileHash()
    {
        var authoring = _provider.GetRequiredService<IPipelineAuthoringService>();
        var request = new PipelineAuthoringDraftRequest(ExtractorId: "jobs", DestinationId: "jobs-queue", Label: "Jobs again");

        var draft = authoring.Draft(request);
        Assert.Empty(draft.Blockers);
        // The id comes out as extractor id, "-to-", destination id. PipelineCount is 2 because the
        // draft joins the existing jobs-pipeline, and ManifestExists is true because
        // pipelines.json is already present.
        Assert.Equal(("jobs-to-jobs-queue", 2, true), (draft.PipelineId, draft.Manifest.PipelineCount, draft.ManifestExists));
        Assert.Equal(["extractor", "queue"], draft.Pipeline.Stages!.Select(stage => stage.Kind));
        Assert.Equal(["ready", "ready"], draft.Components.Select(component => component.Status));
        // A missing extractor appears as a blocker in the draft and is not thrown.
        Assert.Contains("Extractor 'nope' was not found.", authoring.Draft(request with { ExtractorId = "nope" }).Blockers);

        var diff = authoring.Diff(new PipelineAuthoringDiffRequest(request));
        Assert.True(diff.Changed && !diff.Conflict);
        Assert.Contains("+ ", diff.Diff);
        // A mismatched expected hash marks the diff as a conflict.
        Assert.True(authoring.Diff(new PipelineAuthoringDiffRequest(request with { ExpectedHash = "sha256:old" })).Conflict);

        // Without confirm the write is InvalidParams; with confirm but no expected hash it is
        // Conflict.
        Assert.Equal(PipelineAuthoringErrorKind.InvalidParams, Assert.Throws<PipelineAuthoringException>(() => authoring.Upsert(new PipelineAuthoringUpsertRequest(request, draft.ExpectedHash))).Kind);
        Assert.Equal(PipelineAuthoringErrorKind.Conflict, Assert.Throws<PipelineAuthoringException>(() => authoring.Upsert(new PipelineAuthoringUpsertRequest(request, Confirm: true))).Kind);
        var written = authoring.Upsert(new PipelineAuthoringUpsertRequest(request, draft.ExpectedHash, Confirm: true));
        // The write creates a new entry, so the manifest then holds 2 pipelines.
        Assert.Equal((true, false, 2), (written.Created, written.Replaced, written.Validation.PipelineCount));
        Assert.True(written.Preflight.Found);
        // The newly written pipeline is previewed as ready to run with the isolated strategy.
        Assert.True(Pipelines.Preview(new("jobs-to-jobs-queue", null!, WorkflowRunStrategy: "isolated")).ExecutionReady);
        // The old hash no longer matches the file, and an existing id needs replace=true.
        Assert.Equal(PipelineAuthoringErrorKind.Conflict, Assert.Throws<PipelineAuthoringException>(() => authoring.Upsert(new PipelineAuthoringUpsertRequest(request, written.NewHash, Confirm: true))).Kind);
        Assert.Equal(PipelineAuthoringErrorKind.Conflict, Assert.Throws<PipelineAuthoringException>(() => authoring.Upsert(new PipelineAuthoringUpsertRequest(request, draft.ExpectedHash, Confirm: true, Replace: true))).Kind);

        var deleted = authoring.Delete(new PipelineAuthoringDeleteRequest("jobs-to-jobs-queue", written.NewHash, Confirm: true));
        // The delete uses the hash of the written file and leaves 1 pipeline in the manifest.
        Assert.Equal((true, 1), (deleted.Deleted, deleted.Validation.PipelineCount));
        // Deleting the same id again, even with the current hash, is InvalidParams.
        Assert.Equal(PipelineAuthoringErrorKind.InvalidParams, Assert.Throws<PipelineAuthoringException>(() => authoring.Delete(new PipelineAuthoringDeleteRequest("jobs-to-jobs-queue", deleted.NewHash, Confirm: true))).Kind);
    }
}
