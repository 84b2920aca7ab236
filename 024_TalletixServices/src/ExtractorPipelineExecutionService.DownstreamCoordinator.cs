/*
 * Runs a background loop that starts downstream worker tasks for one pipeline run in bounded
 * batches, checks each finished task against the workflow ledger, and saves a status document
 * after every batch. StartDownstreamCoordinator registers a cancellation source per action id,
 * then on each pass checks the run lifecycle, asks PreviewDownstream for readiness, claims queue
 * items up to the concurrency, awaits the whole batch and tallies outcomes through
 * ClassifyDownstreamAttempt. Status records and idempotency reservations share the
 * "pipeline-execution-actions" collection, with status records under "downstream:" plus the action
 * id. BuildDownstreamQueueSummaries and ComputeDownstreamPreviewHash supply the grouped queue view
 * and a stable hash used when describing a preview.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Talletix.Data;
using Talletix.Scripting;

namespace Talletix.Services;

/// <summary>
/// Explicit run-scoped raw-to-declared-downstream publication execution. Enumeration is deterministic
/// and descriptor-backed; no producer completion implicitly starts consumers.
/// </summary>
public sealed partial class ExtractorPipelineExecutionService : IExtractorPipelineExecutionService
{
    /// <summary>
    /// Fire-and-forget: the caller gets nothing back, and progress is visible only through the
    /// status document written by WriteDownstreamStatus.
    /// </summary>
    private void StartDownstreamCoordinator(string actionId, int concurrency, PipelineDownstreamStatusResult initialStatus)
    {
        var cancellation = new CancellationTokenSource();
        // A second start for an action id that is already registered leaves the first loop
        // running; the new source is never used, so it is disposed here.
        if (!_activeDownstreamActions.TryAdd(actionId, cancellation))
        {
            cancellation.Dispose();
            return;
        }

        _ = Task.Run(async () =>
        {
            // The status record is immutable; each step replaces this local with a `with` copy,
            // and the finally block saves whatever the last copy is.
            var status = initialStatus;
            try
            {
                while (status.StartedItems < status.RequestedItems && !cancellation.IsCancellationRequested)
                {
                    var lifecycle = GetLifecycle(status.RunId);
                    if (lifecycle.Terminal)
                    {
                        status = status with { Status = "completed", FinishedAt = DateTimeOffset.UtcNow, Lifecycle = lifecycle };
                        break;
                    }
                    if (lifecycle.Paused)
                    {
                        // Pausing polls every 250 ms; the token makes the delay throw
                        // OperationCanceledException on cancellation, which the catch turns into a
                        // "cancelled" status.
                        await Task.Delay(250, cancellation.Token);
                        continue;
                    }

                    // Only the remaining budget is previewed, e.g. requested 10 and started 6
                    // previews 4 items.
                    var preview = PreviewDownstream(new PipelineDownstreamPreviewRequest(status.RunId, status.RequestedItems - status.StartedItems, concurrency));
                    if (!preview.Ready)
                    {
                        // A preview that is not ready ends the action instead of retrying; the
                        // status becomes "reconciliation_required" only when the lifecycle state
                        // says so, else "waiting", with the first blocker as the error.
                        status = status with
                        {
                            Status = lifecycle.State == "reconciliation_required" ? "reconciliation_required" : "waiting",
                            FinishedAt = DateTimeOffset.UtcNow,
                            Error = preview.Blockers.FirstOrDefault(),
                            Lifecycle = lifecycle
                        };
                        break;
                    }
                    var starts = new List<(WorkerRunOneResult Start, Task<WorkerRunOneCompletion> Completion)>();
                    foreach (var queue in preview.Queues.Where(item => item.PendingQueueItems > 0))
                    {
                        // Fills one batch across queues: e.g. concurrency 3, requested 10 and
                        // started 8 stops after 2 starts; a claim that does not start moves on to
                        // the next queue.
                        while (starts.Count < preview.Concurrency && starts.Count + status.StartedItems < status.RequestedItems)
                        {
                            var start = _workers.RunOneForWorkflowRunDetailed(queue.QueueName, lifecycle.WorkflowRunId, false);
                            if (!start.Started || start.TaskId is null)
                                break;
                            // The completion task is created right after each claim so all claimed
                            // items run while the batch is still being filled.
                            starts.Add((start, _workers.WaitForRunOneCompletionAsync(start.TaskId, cancellation.Token)));
                        }
                        if (starts.Count >= preview.Concurrency)
                            break;
                    }
                    // Claiming nothing ends the action as "waiting" rather than looping with no
                    // progress.
                    if (starts.Count == 0)
                    {
                        status = status with { Status = "waiting", FinishedAt = DateTimeOffset.UtcNow, Error = "No exact-run queue item could be claimed.", Lifecycle = lifecycle };
                        break;
                    }
                    // Started counts and task ids are saved before awaiting, so the status shows
                    // in-flight tasks while the batch runs.
                    status = status with { StartedItems = status.StartedItems + starts.Count, TaskIds = status.TaskIds.Concat(starts.Select(item => item.Start.TaskId!)).ToArray(), Lifecycle = lifecycle };
                    WriteDownstreamStatus(status);
                    // The next batch starts only after the slowest task in this one finishes; if
                    // any completion task throws, Task.WhenAll rethrows and the catch blocks
                    // record it.
                    var completions = await Task.WhenAll(starts.Select(item => item.Completion));
                    // Task.WhenAll keeps input order, so completions[index] matches starts[index].
                    var outcomes = starts.Select((start, index) => ClassifyDownstreamAttempt(start.Start, completions[index])).ToArray();
                    var completed = outcomes.Count(item => item.Completed);
                    var failed = outcomes.Length - completed;
                    // Error holds only this batch's distinct failure messages and is cleared when
                    // the batch has no failures.
                    status = status with
                    {
                        CompletedItems = status.CompletedItems + completed,
                        FailedItems = status.FailedItems + failed,
                        Error = failed == 0 ? null : string.Join(" ", outcomes.Where(item => !item.Completed && item.Error is not null).Select(item => item.Error).Distinct(StringComparer.Ordinal))
                    };
                    WriteDownstreamStatus(status);
                }
                // FinishedAt is still null when the loop ran out its budget or saw cancellation at
                // the loop condition; the lifecycle is read again to choose "completed" or
                // "bounded_complete".
                if (status.FinishedAt is null)
                {
                    var finalLifecycle = GetLifecycle(status.RunId);
                    status = status with { Status = finalLifecycle.Terminal ? "completed" : "bounded_complete", FinishedAt = DateTimeOffset.UtcNow, Lifecycle = finalLifecycle };
                }
            }
            catch (OperationCanceledException)
            {
                status = status with { Status = "cancelled", FinishedAt = DateTimeOffset.UtcNow, Error = "Downstream action was cancelled.", Lifecycle = GetLifecycle(status.RunId) };
            }
            catch (Exception error)
            {
                status = status with { Status = "failed", FinishedAt = DateTimeOffset.UtcNow, Error = error.Message, Lifecycle = GetLifecycle(status.RunId) };
            }
            finally
            {
                // Removing the registration lets a later start with the same action id run a new
                // loop.
                WriteDownstreamStatus(status);
                _activeDownstreamActions.TryRemove(actionId, out _);
                cancellation.Dispose();
            }
        });
    }

    /// <summary>
    /// An attempt counts as completed only if the worker reported exactly "completed", the start
    /// kept its item id and stage, the ledger item still exists in the same run, and the item
    /// either left its start stage or is in state "completed" or "skipped".
    /// </summary>
    private DownstreamAttemptOutcome ClassifyDownstreamAttempt(WorkerRunOneResult start, WorkerRunOneCompletion completion)
    {
        if (!string.Equals(completion.Status, "completed", StringComparison.Ordinal))
            return new DownstreamAttemptOutcome(false, completion.Error ?? $"Downstream task '{completion.TaskId}' ended as '{completion.Status}'.");
        if (string.IsNullOrWhiteSpace(start.WorkflowItemId) || string.IsNullOrWhiteSpace(start.WorkflowStage))
            return new DownstreamAttemptOutcome(false, $"Downstream task '{completion.TaskId}' did not preserve its workflow item and stage identity.");

        var item = _workspaceServices.WorkflowLedger?.GetItemById(start.WorkflowItemId);
        if (item is null)
            return new DownstreamAttemptOutcome(false, $"Downstream task '{completion.TaskId}' references missing workflow item '{start.WorkflowItemId}'.");
        if (!string.Equals(item.RunId, completion.WorkflowRunId, StringComparison.Ordinal))
            return new DownstreamAttemptOutcome(false, $"Downstream task '{completion.TaskId}' workflow item no longer belongs to exact run '{completion.WorkflowRunId}'.");
        // A stage that differs from the one recorded at start counts as progress even when the
        // state is not terminal.
        var advancedByFailure = !string.Equals(item.Stage, start.WorkflowStage, StringComparison.Ordinal);
        var durableTerminal = item.State is "completed" or "skipped";
        return advancedByFailure || durableTerminal
            ? new DownstreamAttemptOutcome(true, null)
            : new DownstreamAttemptOutcome(false, $"Downstream task '{completion.TaskId}' returned normally but ledger item '{item.Id}' remains '{item.Stage}/{item.State}'.");
    }

    /// <summary>
    /// Groups active ledger items of the run by their linked queue and stage; it returns an empty
    /// list when the ledger, the queue or the workflow run id is missing.
    /// </summary>
    private IReadOnlyList<PipelineDownstreamQueueSummary> BuildDownstreamQueueSummaries(
        PipelineWorkflowLifecycleSummary lifecycle,
        int maxItems,
        List<string> warnings)
    {
        var ledger = _workspaceServices.WorkflowLedger;
        var queue = _workspaceServices.Queue;
        if (ledger is null || queue is null || string.IsNullOrWhiteSpace(lifecycle.WorkflowRunId))
            return Array.Empty<PipelineDownstreamQueueSummary>();

        var page = ledger.QueryItemsPage(new WorkflowItemPageQuery
        {
            WorkflowName = lifecycle.WorkflowName,
            RunId = lifecycle.WorkflowRunId,
            Skip = 0,
            Take = Math.Min(MaxTake, Math.Max(maxItems * 4, maxItems))
        });
        if (page.HasMore)
            warnings.Add("Run-scoped queue planning inspected a bounded item page; execution remains capped by maxItems.");
        // Only pending, queued and retry_ready items are kept, at most maxItems; ToArray builds
        // each linkage once, from up to 200 events per item, before grouping.
        return page.Items
            .Where(item => item.State is "pending" or "queued" or "retry_ready")
            .Take(maxItems)
            .Select(item => new { Item = item, Linkage = WorkflowLedgerQueueRecoveryHelper.BuildLinkage(item, ledger.GetEventsForItem(item.Id, 0, 200), queue) })
            .ToArray()
            .GroupBy(item => new { QueueName = TrimToNull(item.Linkage.QueueName), item.Item.Stage })
            .Where(group => group.Key.QueueName is not null)
            .Select(group =>
            {
                var queueName = group.Key.QueueName!;
                // A missing worker service counts the same as a queue with no definition.
                var hasDefinition = _workers?.GetDefinition(queueName) is not null;
                var inspectedRunCount = queue.CountWorkflowRun(queueName, lifecycle.WorkflowRunId);
                // Readiness is always "not_checked"; the note reports a missing definition first,
                // then a queue with no envelope for this run, and otherwise a general note.
                return new PipelineDownstreamQueueSummary(
                    queueName,
                    group.Key.Stage,
                    group.Count(),
                    inspectedRunCount,
                    hasDefinition,
                    "not_checked",
                    !hasDefinition
                        ? $"Queue '{queueName}' has no loaded worker definition."
                        : inspectedRunCount == 0
                            ? $"Ledger stage '{group.Key.Stage}' has active items but queue '{queueName}' has no matching workflow-run envelope."
                            : "External dependency readiness is not checked until the worker runs.");
            })
            .OrderBy(item => item.Stage, StringComparer.Ordinal)
            .ThenBy(item => item.QueueName, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Only the listed fields go into the hash, so changing other preview fields or JsonOptions
    /// alters whether two previews hash the same.
    /// </summary>
    private static string ComputeDownstreamPreviewHash(PipelineDownstreamPreview preview) =>
        Hash(JsonSerializer.Serialize(new
        {
            preview.RunId, preview.Ready, preview.MaxItems, preview.Concurrency, preview.Lifecycle.WorkflowRunId,
            preview.Lifecycle.State, preview.Lifecycle.TotalItems, preview.Queues, preview.Blockers
        }, JsonOptions));

    /// <summary>
    /// Returns null when there is no operations repository or no reservation; a stored binding hash
    /// that differs throws Conflict, and absent counts default to 10 requested items and
    /// concurrency 1.
    /// </summary>
    private DownstreamStartReservation? TryGetDownstreamIdempotency(string recordKey, string bindingHash)
    {
        var document = _workspaceServices.Operations?.GetDocument("pipeline-execution-actions", recordKey);
        if (document is null)
            return null;
        using var json = JsonDocument.Parse(document.DataJson);
        var reserved = GetString(json.RootElement, "bindingHash");
        if (!string.Equals(reserved, bindingHash, StringComparison.Ordinal))
            throw new PipelineExecutionException(PipelineExecutionErrorKind.Conflict, "Downstream idempotencyKey was already used with different execution semantics.", new { bindingHash = reserved, requestedBindingHash = bindingHash });
        var actionId = GetString(json.RootElement, "actionId") ?? throw new PipelineExecutionException(PipelineExecutionErrorKind.Conflict, "Downstream idempotency reservation is malformed.");
        var runId = GetString(json.RootElement, "runId") ?? throw new PipelineExecutionException(PipelineExecutionErrorKind.Conflict, "Downstream idempotency reservation is malformed.");
        return new DownstreamStartReservation(actionId, runId, GetInt(json.RootElement, "requestedItems") ?? 10, GetInt(json.RootElement, "concurrency") ?? 1, GetDate(json.RootElement, "startedAt") ?? document.CreatedAt);
    }

    /// <summary>
    /// If a reservation exists but its status record was never written, a "running" status with
    /// zero counts is made and saved so later reads find it.
    /// </summary>
    private PipelineDownstreamStatusResult ReadOrRecoverDownstreamStatus(DownstreamStartReservation reservation)
    {
        var document = RequireOperations().GetDocument("pipeline-execution-actions", "downstream:" + reservation.ActionId);
        if (document is not null)
            return JsonSerializer.Deserialize<PipelineDownstreamStatusResult>(document.DataJson, JsonOptions)
                ?? throw new PipelineExecutionException(PipelineExecutionErrorKind.Conflict, $"Downstream action '{reservation.ActionId}' is malformed.");
        var recovered = new PipelineDownstreamStatusResult(
            reservation.ActionId,
            reservation.RunId,
            "running",
            reservation.RequestedItems,
            0,
            0,
            0,
            Array.Empty<string>(),
            reservation.StartedAt,
            null,
            "Recovered downstream action after an interrupted reservation write.",
            GetLifecycle(reservation.RunId));
        WriteDownstreamStatus(recovered);
        return recovered;
    }

    /// <summary>
    /// Upserts under the same "downstream:" key that ReadOrRecoverDownstreamStatus reads, replacing
    /// the previous status completely.
    /// </summary>
    private void WriteDownstreamStatus(PipelineDownstreamStatusResult status) =>
        RequireOperations().UpsertDocument("pipeline-execution-actions", "downstream:" + status.ActionId, JsonSerializer.Serialize(status, JsonOptions));
    private IOperationsRepository RequireOperations() => _workspaceServices.Operations
        ?? throw new PipelineExecutionException(PipelineExecutionErrorKind.UnsupportedState, "Workspace operations repository is not open.");

    /// <summary>
    /// Trims the id and throws UnsupportedState when it is null or blank.
    /// </summary>
    private static string RequirePipelineRunId(string? runId) => TrimToNull(runId)
        ?? throw new PipelineExecutionException(PipelineExecutionErrorKind.UnsupportedState, "Pipeline run id is required.");
}
