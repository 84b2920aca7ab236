using Talletix.Data;
using Talletix.Panels;
using Xunit;

namespace Talletix.Tests.App;

/// <summary>
/// The workflow ledger console's non-UI rules (part 004 Panels): item rows, diagnosis, filters and
/// the bulk-action feedback.
/// </summary>
public sealed class WorkflowLedgerDisplayTests
{
    /// <summary>
    /// Every item shows attempts as 3/5 in the row and diagnosis texts.
    /// </summary>
    private static WorkflowItem Item(string state, string? error = null, string? metadata = null) => new()
    {
        Id = "item-0123456789abcdef",
        WorkflowName = "crawl",
        ItemKey = "jobs/ingest/batch-42",
        ItemType = "listing",
        Stage = "fetch",
        State = state,
        AttemptCount = 3,
        MaxAttempts = 5,
        LastError = error,
        MetadataJson = metadata,
    };

    [Fact]
    public void ItemDisplay_ShowsRowTextsAndDiagnosis()
    {
        // The lease ended a minute ago, so the diagnosis reports it as expired rather than held.
        var item = Item("running", "timeout") with { LeaseOwner = "worker-1", LeaseExpiresAt = DateTime.UtcNow.AddMinutes(-1) };
        var display = WorkflowLedgerDisplayModelFactory.CreateItemDisplay(item);

        Assert.Equal("jobs/ingest/batch-42", display.DisplayTitle);
        // The exact text is fixed, including the two spaces on each side of every "|".
        Assert.Equal("listing  |  attempts 3/5  |  lease worker-1", display.OperationalDetailText);
        Assert.Equal("timeout", display.ProblemText);

        var diagnosis = WorkflowLedgerDisplayModelFactory.CreateDiagnosisDisplay(item, DateTime.UtcNow);
        Assert.Equal("Running in fetch", diagnosis.StatusText);
        Assert.StartsWith("Attempts 3/5  |  Lease expired: worker-1 until", diagnosis.OperationalText);

        // A metadata title wins over the item key, which then moves to the subtitle.
        var titled = WorkflowLedgerDisplayModelFactory.CreateItemDisplay(Item("completed", metadata: """{"title":"Flat in Berlin"}"""));
        Assert.Equal(("Flat in Berlin", "jobs/ingest/batch-42"), (titled.DisplayTitle, titled.DisplaySubtitle));
    }

    [Fact]
    public void ItemFilters_CombineStageStateSearchAndQuickFilters()
    {
        var dead = WorkflowLedgerDisplayModelFactory.CreateItemDisplay(Item("dead", "HTTP 500"));
        var running = WorkflowLedgerDisplayModelFactory.CreateItemDisplay(Item("running"));
        var quick = WorkflowLedgerItemQuickFilter.Problems | WorkflowLedgerItemQuickFilter.Leased;

        // Stage and search ignore case ("FETCH", "http 500"). Any selected quick flag is enough:
        // the dead item passes through Problems without holding a lease.
        Assert.True(WorkflowLedgerDisplayModelFactory.MatchesItemFilters(dead, "FETCH", "", "http 500", quick));
        Assert.False(WorkflowLedgerDisplayModelFactory.MatchesItemFilters(running, "fetch", "", "", quick));
        // With no stage, no search and no quick filters, only the state filter applies.
        Assert.True(WorkflowLedgerDisplayModelFactory.MatchesItemFilters(running, "", "running", "", WorkflowLedgerItemQuickFilter.None));
        Assert.False(WorkflowLedgerDisplayModelFactory.MatchesItemFilters(dead, "parse", "", "", WorkflowLedgerItemQuickFilter.None));
        // Retry-ready alone does not select running items.
        Assert.False(WorkflowLedgerDisplayModelFactory.MatchesQuickFilters(running.Item, WorkflowLedgerItemQuickFilter.RetryReady));
    }

    [Fact]
    public void BulkFeedback_ReportsMixedResultsAndFailedIds()
    {
        // The counts are requested 3, matched 3, succeeded 2 and failed 1, as the detail text
        // below repeats.
        var result = new WorkflowBulkMutationResult(3, 3, 2, 1, [Item("retry_ready")],
            [new WorkflowBulkMutationError("item-9", "key-9", "crawl", "Item item-9 was not found")]);

        var feedback = WorkflowLedgerMutationHelper.BuildBulkActionFeedback("Retried", "retried", result);

        Assert.Equal("Retried 2 item(s); 1 failed", feedback.Title);
        // The raw "Item item-9 was not found" is reworded before the counts are appended.
        Assert.StartsWith("This item was not found.", feedback.Detail);
        Assert.EndsWith("Requested 3; matched 3; succeeded 2; failed 1.", feedback.Detail);
        Assert.Equal(["item-9"], feedback.AffectedItemIds);
    }

    [Fact]
    public void FailureMessages_AreWordedForTheOperator()
    {
        // The 'stage/state' pairs are read. A cancelled target gives "does not allow", and a
        // cancelled source gives "already cancelled".
        Assert.Equal("This workflow does not allow cancelling this item.",
            WorkflowLedgerMutationHelper.NormalizeFailureMessage("Schema rejects transition from 'fetch/running' to 'fetch/cancelled'"));
        Assert.Equal("This item is already cancelled.",
            WorkflowLedgerMutationHelper.NormalizeFailureMessage("Transition from 'fetch/cancelled' to 'fetch/dead' is invalid"));
        // Unrecognised text passes through with a full stop added. Blank text gets the generic
        // message.
        Assert.Equal("Disk full.", WorkflowLedgerMutationHelper.NormalizeFailureMessage("Disk full"));
        Assert.Equal("The item could not be updated.", WorkflowLedgerMutationHelper.NormalizeFailureMessage(" "));
    }

    [Fact]
    public void AffectedItemSelector_ShowsOnlyForVisibleUnselectedItems()
    {
        // Ids are compared ignoring case. "a" counts as selected through "A", and "b" as visible
        // through "B", so "b" is visible and unselected.
        Assert.True(WorkflowLedgerMutationHelper.ShouldShowAffectedItemSelector(["A", "b"], ["a"], ["B"]));
        Assert.False(WorkflowLedgerMutationHelper.ShouldShowAffectedItemSelector(["a"], ["A"], ["a"]));
        Assert.False(WorkflowLedgerMutationHelper.ShouldShowAffectedItemSelector(["x"], [], ["y"]));
        Assert.False(WorkflowLedgerMutationHelper.ShouldShowAffectedItemSelector([], [], ["y"]));
    }
}
