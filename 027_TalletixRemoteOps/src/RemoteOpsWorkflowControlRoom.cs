/*
 * Two immutable records carry read-only snapshots of a remote-operations control room. The first
 * holds aggregate counts across operations, queues, workers and ledger items, plus three
 * preformatted text blocks. The second describes one operation: its text fields, a start flag and
 * lists of related names. Neither record computes, validates or reads anything. Values go in
 * through the positional constructor or an object initializer, and come out through properties or
 * a matching Deconstruct.
 */
using System.Collections.Generic;
using Talletix.RemoteOps;

namespace Talletix.RemoteOps;

/// <summary>
/// Every count is a plain int stored exactly as the caller computed it, so nothing here keeps
/// totals consistent with each other, such as pending plus checked-out items against a queue total.
/// </summary>
public sealed record RemoteOpsWorkflowControlRoomSummary
{
    /// <summary>
    /// Each parameter shares its property's name, so the this. prefix is what separates the
    /// property from the argument. Arguments are assigned unchanged, with no check for negative
    /// counts or null strings.
    /// </summary>
    public RemoteOpsWorkflowControlRoomSummary(int OperationCount, int QueueCount, int PendingQueueItems, int CheckedOutQueueItems, int DeadLetterQueueItems, int ActiveWorkerCount, int InFlightWorkerItems, int FailedWorkerCount, int RetryReadyCount, int ProblemLedgerItems, int LedgerAttentionCount, string SummaryText, string RunText, string ResultsText)
    {
        this.OperationCount = OperationCount;
        this.QueueCount = QueueCount;
        this.PendingQueueItems = PendingQueueItems;
        this.CheckedOutQueueItems = CheckedOutQueueItems;
        this.DeadLetterQueueItems = DeadLetterQueueItems;
        this.ActiveWorkerCount = ActiveWorkerCount;
        this.InFlightWorkerItems = InFlightWorkerItems;
        this.FailedWorkerCount = FailedWorkerCount;
        this.RetryReadyCount = RetryReadyCount;
        this.ProblemLedgerItems = ProblemLedgerItems;
        this.LedgerAttentionCount = LedgerAttentionCount;
        this.SummaryText = SummaryText;
        this.RunText = RunText;
        this.ResultsText = ResultsText;
    }

    /// <summary>
    /// Init-only setters allow a with expression to copy a summary and replace single values, for
    /// example summary with { FailedWorkerCount = 0 }, while leaving the original untouched.
    /// </summary>
    public int OperationCount { get; init; }

    public int QueueCount { get; init; }

    public int PendingQueueItems { get; init; }

    public int CheckedOutQueueItems { get; init; }

    public int DeadLetterQueueItems { get; init; }

    public int ActiveWorkerCount { get; init; }

    public int InFlightWorkerItems { get; init; }

    public int FailedWorkerCount { get; init; }

    public int RetryReadyCount { get; init; }

    public int ProblemLedgerItems { get; init; }

    public int LedgerAttentionCount { get; init; }

    /// <summary>
    /// These three strings have no default and no null check. Readers should allow for null if a
    /// caller passes it.
    /// </summary>
    public string SummaryText { get; init; }

    public string RunText { get; init; }

    public string ResultsText { get; init; }

    /// <summary>
    /// Out parameters follow the constructor's order exactly, so var (ops, queues, ...) = summary
    /// binds positionally. A reordering or addition must be made in both places, or deconstructing
    /// callers will silently swap values of the same type.
    /// </summary>
    public void Deconstruct(out int OperationCount, out int QueueCount, out int PendingQueueItems, out int CheckedOutQueueItems, out int DeadLetterQueueItems, out int ActiveWorkerCount, out int InFlightWorkerItems, out int FailedWorkerCount, out int RetryReadyCount, out int ProblemLedgerItems, out int LedgerAttentionCount, out string SummaryText, out string RunText, out string ResultsText)
    {
        OperationCount = this.OperationCount;
        QueueCount = this.QueueCount;
        PendingQueueItems = this.PendingQueueItems;
        CheckedOutQueueItems = this.CheckedOutQueueItems;
        DeadLetterQueueItems = this.DeadLetterQueueItems;
        ActiveWorkerCount = this.ActiveWorkerCount;
        InFlightWorkerItems = this.InFlightWorkerItems;
        FailedWorkerCount = this.FailedWorkerCount;
        RetryReadyCount = this.RetryReadyCount;
        ProblemLedgerItems = this.ProblemLedgerItems;
        LedgerAttentionCount = this.LedgerAttentionCount;
        SummaryText = this.SummaryText;
        RunText = this.RunText;
        ResultsText = this.ResultsText;
    }

}

/// <summary>
/// Record equality compares all sixteen properties. The list properties compare through the list
/// type's own Equals, which for List&lt;string&gt; means reference identity, not element contents.
/// </summary>
public sealed record RemoteOpsWorkflowControlRoomOperation
{
    /// <summary>
    /// Only the list references are stored, not copies. A caller that keeps a mutable list and
    /// changes it later changes what this operation exposes.
    /// </summary>
    public RemoteOpsWorkflowControlRoomOperation(string Id, string Title, string Status, string CurrentRecommendation, string Description, string Summary, string EntryScript, string ResolvedEntryScriptPath, bool CanStart, IReadOnlyList<string> ExpectedQueues, IReadOnlyList<string> ExpectedWorkerPools, IReadOnlyList<string> RelatedWorkflows, IReadOnlyList<string> RelatedQueues, IReadOnlyList<string> RelatedLedgerStages, IReadOnlyList<string> RelatedConsoles, IReadOnlyList<string> Tags)
    {
        this.Id = Id;
        this.Title = Title;
        this.Status = Status;
        this.CurrentRecommendation = CurrentRecommendation;
        this.Description = Description;
        this.Summary = Summary;
        this.EntryScript = EntryScript;
        this.ResolvedEntryScriptPath = ResolvedEntryScriptPath;
        this.CanStart = CanStart;
        this.ExpectedQueues = ExpectedQueues;
        this.ExpectedWorkerPools = ExpectedWorkerPools;
        this.RelatedWorkflows = RelatedWorkflows;
        this.RelatedQueues = RelatedQueues;
        this.RelatedLedgerStages = RelatedLedgerStages;
        this.RelatedConsoles = RelatedConsoles;
        this.Tags = Tags;
    }

    public string Id { get; init; }

    public string Title { get; init; }

    public string Status { get; init; }

    public string CurrentRecommendation { get; init; }

    public string Description { get; init; }

    public string Summary { get; init; }

    public string EntryScript { get; init; }

    public string ResolvedEntryScriptPath { get; init; }

    /// <summary>
    /// CanStart is taken as given. Nothing here ties it to Status or to whether
    /// ResolvedEntryScriptPath is set.
    /// </summary>
    public bool CanStart { get; init; }

    /// <summary>
    /// The Expected lists and the Related lists are independent inputs. Nothing checks that a queue
    /// appearing in ExpectedQueues also appears in RelatedQueues.
    /// </summary>
    public IReadOnlyList<string> ExpectedQueues { get; init; }

    public IReadOnlyList<string> ExpectedWorkerPools { get; init; }

    public IReadOnlyList<string> RelatedWorkflows { get; init; }

    public IReadOnlyList<string> RelatedQueues { get; init; }

    public IReadOnlyList<string> RelatedLedgerStages { get; init; }

    public IReadOnlyList<string> RelatedConsoles { get; init; }

    public IReadOnlyList<string> Tags { get; init; }

    /// <summary>
    /// Positions mirror the constructor's sixteen parameters, so any change to one signature must
    /// be made in the other.
    /// </summary>
    public void Deconstruct(out string Id, out string Title, out string Status, out string CurrentRecommendation, out string Description, out string Summary, out string EntryScript, out string ResolvedEntryScriptPath, out bool CanStart, out IReadOnlyList<string> ExpectedQueues, out IReadOnlyList<string> ExpectedWorkerPools, out IReadOnlyList<string> RelatedWorkflows, out IReadOnlyList<string> RelatedQueues, out IReadOnlyList<string> RelatedLedgerStages, out IReadOnlyList<string> RelatedConsoles, out IReadOnlyList<string> Tags)
    {
        Id = this.Id;
        Title = this.Title;
        Status = this.Status;
        CurrentRecommendation = this.CurrentRecommendation;
        Description = this.Description;
        Summary = this.Summary;
        EntryScript = this.EntryScript;
        ResolvedEntryScriptPath = this.ResolvedEntryScriptPath;
        CanStart = this.CanStart;
        ExpectedQueues = this.ExpectedQueues;
        ExpectedWorkerPools = this.ExpectedWorkerPools;
        RelatedWorkflows = this.RelatedWorkflows;
        RelatedQueues = this.RelatedQueues;
        RelatedLedgerStages = this.RelatedLedgerStages;
        RelatedConsoles = this.RelatedConsoles;
        Tags = this.Tags;
    }

}
