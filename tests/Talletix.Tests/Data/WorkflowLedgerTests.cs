/*
 * Checks the workflow ledger repository, a SQLite store of runs, items, events and artifacts,
 * together with its transition schema and display configuration. The main test is an ordered
 * script: items are claimed, completed, failed and retried, then read through overview, page,
 * reconciliation, graph, module and evidence models, then pruned, exported, and imported into the
 * same file reopened. Later assertions depend on the exact state left earlier, so a step cannot be
 * moved without rechecking the counts after it. The other tests build a schema and a display
 * config from JSON and check how valid and invalid entries are treated.
 */
using System.IO;
using Talletix.Data;
using Xunit;

namespace Talletix.Tests.Data;

public sealed class WorkflowLedgerTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talletix-ledger-" + Guid.NewGuid().ToString("N"));

    public WorkflowLedgerTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Every item starts pending in stage fetch with two attempts allowed; its metadata queue name
    /// "pages" and reason "timeout" are what the module-progress and reconciliation reads find
    /// later.
    /// </summary>
    private static WorkflowItem Upsert(IWorkflowLedgerRepository ledger, string runId, string key, string stage = "fetch", int? maxAttempts = 2)
        => ledger.UpsertItem(new WorkflowItemUpsert
        {
            WorkflowName = "crawl", ItemKey = key, RunId = runId, Stage = stage, State = "pending", MaxAttempts = maxAttempts,
            MetadataJson = """{"queueName":"pages","reason":"timeout"}"""
        });

    [Fact]
    public void Ledger_RunsItemsClaimsBulkRetentionExportAndReadModels()
    {
        var path = Path.Combine(_dir, "workflow-ledger.db");
        // Declared outside the first using so the export outlives that repository and can be
        // imported after the store is reopened.
        WorkflowLedgerExport export;
        using (IWorkflowLedgerRepository ledger = new WorkflowLedgerRepository(path))
        {
            var run = ledger.StartRun("crawl", new WorkflowRunOptions { Source = "test" });
            Assert.Equal("running", run.Status);
            var a = Upsert(ledger, run.Id, "a");
            var b = Upsert(ledger, run.Id, "b");
            Upsert(ledger, run.Id, "c");
            Assert.Equal(a.Id, Upsert(ledger, run.Id, "a").Id);          // same key keeps its id

            // Claims: highest priority first, one lease per item; only the holder can complete.
            var claimed = ledger.ClaimNext(new WorkflowItemQuery { WorkflowName = "crawl" },
                new WorkflowClaimOptions { LeaseOwner = "w1", LeaseDuration = TimeSpan.FromMinutes(5), Take = 2 });
            // No priorities are set, so the two claimed are a and b, which the complete and fail
            // steps below rely on; c stays pending.
            Assert.Equal(2, claimed.Count);
            // A claim moves the item to running, records the lease owner and raises the attempt
            // count from 0 to 1.
            Assert.All(claimed, item => Assert.Equal(("running", "w1", 1), (item.State, item.LeaseOwner, item.AttemptCount)));
            // w2 does not hold a's lease, so completion is refused.
            Assert.Throws<InvalidOperationException>(() => ledger.CompleteItem(a.Id, "w2"));
            var done = ledger.CompleteItem(a.Id, "w1");
            // Completing releases the lease, so the owner reads null.
            Assert.Equal(("completed", (string?)null), (done.State, done.LeaseOwner));

            // Failures: retry_ready until MaxAttempts is reached, then dead.
            var failed = ledger.FailItem(b.Id, new WorkflowFailureOptions { Error = "timeout", LeaseOwner = "w1" });
            // b has used 1 of its 2 attempts, so it can still be retried.
            Assert.Equal("retry_ready", failed.State);
            // The second claim raises b's attempt count to 2.
            ledger.ClaimItem(b.Id, new WorkflowClaimOptions { LeaseOwner = "w1" });
            // With attempts now equal to MaxAttempts 2, this failure leaves b dead; no lease owner
            // is passed here.
            Assert.Equal("dead", ledger.FailItem(b.Id, new WorkflowFailureOptions { Error = "timeout again" }).State);
            // Retry puts b back to pending; the bulk dead-letter below makes it dead again before
            // the read models run.
            Assert.Equal("pending", ledger.RetryItem(b.Id).State);

            // Events, idempotency and artifacts.
            var evt = ledger.AppendEvent(a.Id, new WorkflowEventAppend { EventType = "note", IdempotencyKey = "k1", MetadataJson = """{"queueName":"pages"}""" });
            // The repeated idempotency key returns the first event instead of appending a second.
            Assert.Equal(evt.Id, ledger.AppendEvent(a.Id, new WorkflowEventAppend { EventType = "note", IdempotencyKey = "k1" }).Id);
            ledger.AttachArtifact(a.Id, new WorkflowArtifactAttach { ArtifactKind = "page", ArtifactRef = "res-1", EventId = evt.Id });
            ledger.AttachArtifact(a.Id, new WorkflowArtifactAttach { ArtifactKind = "page", ArtifactRef = "res-1" });
            // The same kind and reference attached twice is stored once, although only the first
            // call named an event.
            Assert.Single(ledger.GetArtifactsForItem(a.Id));
            // Claiming and completing wrote their own events before the note.
            Assert.Equal(new[] { "claimed", "completed", "note" }, ledger.GetEventsForItem(a.Id).Select(e => e.EventType));

            // Bulk: a missing id becomes a per-item error; the rest are mutated.
            var bulk = ledger.BulkDeadLetterItems(new WorkflowBulkMutationRequest { ItemIds = [b.Id, " missing "], Reason = "manual" });
            // Two ids requested; b matches and is dead-lettered, the unknown one fails on its own
            // without stopping the batch.
            Assert.Equal((2, 1, 1, 1), (bulk.Requested, bulk.Matched, bulk.Succeeded, bulk.Failed));
            // The id is trimmed before it is reported.
            Assert.Equal("missing", bulk.Errors.Single().ItemId);
            // A request with no ids throws instead of returning an empty result.
            Assert.Throws<ArgumentException>(() => ledger.BulkCancelItems(new WorkflowBulkMutationRequest()));

            // Read models over the same data.
            var overview = ledger.GetOverview(new WorkflowLedgerOverviewQuery { WorkflowName = "crawl" });
            // Items now stand as a completed, b dead and c pending.
            Assert.Equal((1, 3, 1), (overview.TotalRuns, overview.TotalItems, overview.ItemCountsByState["dead"]));
            Assert.Contains(overview.AttentionItems, item => item.Kind == "dead_item" && item.ItemId == b.Id);
            var page = ledger.QueryItemsPage(new WorkflowItemPageQuery { RunId = run.Id, Problems = true, Take = 10 });
            // Three items in the run, one (b) with a problem; one result under Take 10 means no
            // more pages.
            Assert.Equal((3, 1, false), (page.TotalCount, page.FilteredCount, page.HasMore));
            Assert.Equal(b.Id, page.Items.Single().Id);
            // The reason path reads metadata.reason, which is "timeout" on every item.
            var reconciliation = ledger.ReconcileRun(new WorkflowRunReconciliationQuery { RunId = run.Id, ReasonPaths = ["metadata.reason"] });
            // In the fetch stage one item counts as processed and one as dead.
            Assert.Equal((3, 1, 1), (reconciliation.TotalItems, reconciliation.FetchProcessedCount, reconciliation.FetchDeadCount));
            // The outcome buckets together cover all three items.
            Assert.Equal(3, reconciliation.OutcomeSummary.SucceededCount + reconciliation.OutcomeSummary.FailedCount + reconciliation.OutcomeSummary.InFlightCount
                             + reconciliation.OutcomeSummary.PendingCount);
            Assert.All(reconciliation.OutcomeGroups, group => Assert.Equal("timeout", group.Reason));
            var graph = ledger.GetTransitionGraph(new WorkflowTransitionGraphQuery { WorkflowName = "crawl" });
            // a's completion is the single running to completed move.
            Assert.Contains(graph.Edges, edge => edge.FromState == "running" && edge.ToState == "completed" && edge.Count == 1);
            // No schema was passed to this repository.
            Assert.Equal("no_schema", graph.SchemaStatus);
            var modules = ledger.CountModuleProgress(new WorkflowModuleProgressQuery { WorkflowName = "crawl", ModuleNames = ["pages", "other"] });
            // All three items carry queue name "pages", none "other".
            Assert.Equal((3, 0), (modules[0].AttemptedCount, modules[1].AttemptedCount));
            Assert.Equal(3, ledger.GetFlowEvidence(new WorkflowFlowEvidenceQuery { WorkflowName = "crawl" }).TotalItems);

            // Retention: nothing while the run is open; the preview matches the prune.
            Assert.Equal(0, ledger.PreviewRetention(new WorkflowLedgerRetentionOptions { OlderThanUtc = DateTime.UtcNow.AddDays(1) }).ItemsDeleted);
            ledger.FinishRun(run.Id);
            // A finished run can no longer be cancelled.
            Assert.Throws<InvalidOperationException>(() => ledger.CancelRun(run.Id));
            // The export is taken before pruning so the import below has data to restore.
            export = ledger.ExportHistory(new WorkflowLedgerExportOptions { WorkflowName = "crawl", IncludeEvents = true, IncludeArtifacts = true });
            var options = new WorkflowLedgerRetentionOptions { OlderThanUtc = DateTime.UtcNow.AddDays(1), Vacuum = true };
            var preview = ledger.PreviewRetention(options);
            // The preview matches the prune except for the dry-run and vacuum flags.
            Assert.Equal(preview with { Vacuumed = true, DryRun = false }, ledger.PruneRetention(options));
            Assert.Equal((1, 3), (preview.RunsDeleted, preview.ItemsDeleted));
            // Pruning removed the items, so a is gone.
            Assert.Null(ledger.GetItemById(a.Id));
        }

        // Export and import round-trip into the same (now empty) store; a second import skips all.
        using (var ledger = new WorkflowLedgerRepository(path))
        {
            var imported = ledger.ImportHistory(export);
            // One artifact, because the duplicate attach was stored once.
            Assert.Equal((1, 3, export.Events.Count, 1), (imported.RunsInserted, imported.ItemsInserted, imported.EventsInserted, imported.ArtifactsInserted));
            // Rows already present are skipped, so a second import adds nothing.
            Assert.Equal(0, ledger.ImportHistory(export).ItemsInserted);
            var again = ledger.ExportHistory(new WorkflowLedgerExportOptions { WorkflowName = "crawl", IncludeEvents = true, IncludeArtifacts = true });
            Assert.Equal(export.Items, again.Items);
            // An export with an unsupported schema version is rejected.
            Assert.Throws<ArgumentException>(() => ledger.ImportHistory(export with { SchemaVersion = 2 }));
        }
    }

    [Fact]
    public void Ledger_FlowEvidenceSkipsEventMetadataThatIsNotAnObject()
    {
        using var ledger = new WorkflowLedgerRepository(Path.Combine(_dir, "evidence.db"));
        var run = ledger.StartRun("crawl", new WorkflowRunOptions { Source = "test" });
        var item = Upsert(ledger, run.Id, "a");
        // The metadata is a JSON array, not an object.
        ledger.AppendEvent(item.Id, new WorkflowEventAppend { EventType = "note", MetadataJson = "[1,2]" });

        // The item is still counted; the array metadata is skipped without an error.
        Assert.Equal(1, ledger.GetFlowEvidence(new WorkflowFlowEvidenceQuery { WorkflowName = "crawl" }).TotalItems);
    }

    [Fact]
    public void Ledger_SchemaRejectsUndeclaredMovesAndSuppliesCompletionPolicy()
    {
        // The "broken" entry, with transitions as a number, does not stop loading; its error is
        // kept and reported at the check below.
        var schema = WorkflowLedgerSchemaValidator.FromJsonByWorkflow(new Dictionary<string, string>
        {
            ["crawl"] = """
                { "initial": [ { "stage": "fetch", "state": "pending" } ],
                  "transitions": [ { "fromState": "pending", "toState": "running" }, { "fromState": "running", "toState": "completed" } ],
                  "runCompletion": { "successStates": ["completed"], "failOnAnyFailure": true } }
                """,
            ["broken"] = """{ "transitions": 3 }"""
        });
        using var ledger = new WorkflowLedgerRepository(Path.Combine(_dir, "schema.db"), schema);
        // Running is not a declared initial state, so creating an item in it is refused.
        Assert.Throws<WorkflowLedgerValidationException>(() =>
            ledger.UpsertItem(new WorkflowItemUpsert { WorkflowName = "crawl", ItemKey = "x", Stage = "fetch", State = "running" }));
        // Pending in fetch is the declared initial state; the item belongs to no run.
        var item = Upsert(ledger, null!, "y");
        // Pending to dead is not a declared transition.
        Assert.Throws<WorkflowLedgerValidationException>(() => ledger.DeadLetterItem(item.Id, "no"));
        // Pending to running and then running to completed are both declared, so these moves pass.
        ledger.ClaimItem(item.Id, new WorkflowClaimOptions { LeaseOwner = "w" });
        Assert.Equal("completed", ledger.CompleteItem(item.Id, "w").State);

        var policy = ledger.GetRunCompletionPolicy("crawl")!;
        // Success comes from the declared states; dead still counts as failure, and an empty run
        // does not succeed since the JSON does not say so.
        Assert.True(policy.IsSuccess("completed") && policy.IsFailure("dead") && policy.FailOnAnyFailure && !policy.EmptyRunSucceeds);
        Assert.True(schema.TryGetInvalidSchemaError("broken", out _));
        var graph = ledger.GetTransitionGraph(new WorkflowTransitionGraphQuery { WorkflowName = "crawl" });
        // The graph reports the schema active and no moves outside it.
        Assert.Equal(("active_schema", 1, 0), (graph.SchemaStatus, graph.AllowedTransitionCount, graph.UnexpectedTransitionCount));
    }

    [Fact]
    public void Ledger_DisplayConfigSuppliesOutcomePathsAndReportsInvalidFiles()
    {
        // The key is "Crawl" while the lookups use "crawl", so workflow names match regardless of
        // case.
        var provider = WorkflowLedgerDisplayConfigProvider.FromJsonByWorkflow(new Dictionary<string, string>
        {
            ["Crawl"] = """{ "outcome": { "reasonPaths": ["lastErrorType", "metadata.reason"], "cohortPaths": ["itemType"] } }""",
            ["bad"] = """{ "outcome": { "reasonPaths": "x" } }"""
        });
        var query = WorkflowRunReconciliationQuery.Create("run-1", "crawl", provider, 25);
        Assert.Equal(["lastErrorType", "metadata.reason"], query.ReasonPaths);
        Assert.Equal(("run-1", 25, "itemType"), (query.RunId, query.MaxOutcomeGroups, query.CohortPaths.Single()));
        // An invalid config gives no reason paths rather than throwing.
        Assert.Empty(WorkflowRunReconciliationQuery.Create("run-1", "bad", provider, 25).ReasonPaths);
        Assert.True(provider.TryGetInvalidConfigError("bad", out _));
        // The valid entry, looked up as "crawl", reports no error.
        Assert.False(provider.TryGetInvalidConfigError("crawl", out _));
    }
}
