/*
 * Projects pipeline execution runs and results onto the workflow run they handed work to, and
 * writes those projections back into stored documents. AttachExistingStart either returns a stored
 * status once handoff is complete, or persists the reservation, registers a LiveRun in _liveRuns,
 * and finalizes it or hands it to background monitoring. Both ApplyWorkflowLifecycle overloads
 * build a handoff summary, then call EvaluateWorkflowLifecycle. That method reads stage counts and
 * the completion policy from the workflow ledger, may close the run once, then re-reads it. The
 * resulting summaries are patched into the "pipeline-execution-runs" and
 * "pipeline-execution-results" documents in the Operations store.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using Talletix.Data;

namespace Talletix.Services;

public sealed partial class ExtractorPipelineExecutionService : IExtractorPipelineExecutionService
{
    private static readonly string[] LedgerMetadataPayloadFields = ["title", "jobTitle", "linkText", "label", "companyName", "companyId", "slug", "url", "jobUrl", "sourceUrl", "sourcePortalUrl", "sourceWorker", "sourcePlatform", "location", "department", "team", "snapshotId"];
    /// <summary>
    /// Web defaults give camelCase property names, so serialized records produce keys such as
    /// "handoff" and "complete", which HasCompletedHandoff reads back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan IdempotencyKeyFutureSkew = TimeSpan.FromMinutes(5);

    private Talletix.Data.ExtractorPipelineExecutionStartResult AttachExistingStart(string recordKey, string bindingHash, string idempotencyKey,
        string runId, string certificationRunId, PipelineStartContext context, ExtractorPipelineExecutionStartRequest request, bool created, bool startedNow, ExtractorCertificationRunStatusResult? knownCertificationStatus = null)
    {
        // A reused (not newly created) start whose handoff already completed returns the stored
        // status with startedNow false and reattached true. It does not touch certification, the
        // reservation or the live-run map.
        if (!created && HasCompletedHandoff(runId))
        {
            var terminal = GetStatus(runId);
            return new ExtractorPipelineExecutionStartResult(runId, certificationRunId, false, terminal.State, terminal.Status, terminal.StartedAt, context.PreviewHash, context.Destination, terminal, false, true, idempotencyKey);
        }
        // A caller that already holds the certification status can pass it in to avoid a second
        // query.
        var certificationStatus = knownCertificationStatus ?? _certification.GetStatus(certificationRunId, 0, 100);
        // The reservation is persisted before the LiveRun is registered or monitored.
        PersistStartedPipelineReservation(recordKey, bindingHash, runId, certificationRunId, context, request);
        var provenance = ExtractorCertificationProvenance.PipelineExecution(runId, context.PipelineId, context.Target?.DestinationStageId);
        // An existing LiveRun for this runId is reused rather than replaced, so repeated attaches
        // share one instance.
        var live = _liveRuns.GetOrAdd(runId, _ => new LiveRun(runId, certificationRunId, provenance, context.PipelineId, context.ExtractorId, context.PreviewHash, context.Destination, context.Target, certificationStatus.StartedAt, context.WorkflowRun));
        // A certification that is already terminal is finalized at once. Otherwise a run record is
        // written and monitoring starts on a background task that this method does not await.
        if (IsTerminal(certificationStatus.State)) FinalizeLiveRun(live, certificationStatus);
        else { WriteRunRecord(live, certificationStatus, certificationStatus.FinishedAt); _ = System.Threading.Tasks.Task.Run(() => MonitorCertificationRunAsync(live)); }
        // Status is read after finalizing or writing so the result reflects the records just
        // stored.
        var current = GetStatus(runId);
        return new ExtractorPipelineExecutionStartResult(runId, certificationRunId, startedNow, current.State, current.Status, current.StartedAt, context.PreviewHash, context.Destination, current, created, !created, idempotencyKey);
    }

    /// <summary>
    /// Returns true only when the stored run has a "handoff" object with "complete" set to true and
    /// "requiresReconciliation" absent or not true. For example,
    /// {"handoff":{"complete":true,"requiresReconciliation":true}} yields false.
    /// </summary>
    private bool HasCompletedHandoff(string runId)
    {
        var document = _workspaceServices.Operations?.GetDocument("pipeline-execution-runs", runId);
        if (document is null) return false;
        using var json = JsonDocument.Parse(document.DataJson);
        return json.RootElement.TryGetProperty("handoff", out var handoff) && handoff.ValueKind == JsonValueKind.Object && handoff.TryGetProperty("complete", out var complete) && complete.ValueKind == JsonValueKind.True && (!handoff.TryGetProperty("requiresReconciliation", out var reconciliation) || reconciliation.ValueKind != JsonValueKind.True);
    }

    private sealed record HandoffReconciliationInspection(int Requested, int Eligible, int Unresolved);

    /// <summary>
    /// Patches the existing run document in place: keys not assigned below are kept. The write is
    /// skipped when there is no store, no document, or the JSON is unparseable or not an object.
    /// </summary>
    private void PersistLifecycleSnapshot(ExtractorPipelineExecutionStatusResult snapshot)
    {
        var operations = _workspaceServices.Operations;
        var document = operations?.GetDocument("pipeline-execution-runs", snapshot.RunId);
        if (operations is null || document is null) return;
        JsonObject? node;
        try { node = JsonNode.Parse(document.DataJson) as JsonObject; } catch (JsonException) { return; }
        if (node is null) return;
        node["schema"] = "pipeline-execution-run.v2";
        node["phase"] = snapshot.Phase;
        node["state"] = snapshot.State;
        node["status"] = snapshot.Status;
        // A null FinishedAt writes an explicit JSON null, which clears an earlier finish time when
        // the run moves back to a downstream phase.
        node["finishedAt"] = snapshot.FinishedAt.HasValue ? JsonValue.Create(snapshot.FinishedAt.Value) : null;
        node["durationMs"] = snapshot.DurationMs;
        node["handoff"] = JsonSerializer.SerializeToNode(snapshot.Handoff, JsonOptions);
        node["lifecycle"] = JsonSerializer.SerializeToNode(snapshot.Lifecycle, JsonOptions);
        node["workflowRun"] = JsonSerializer.SerializeToNode(snapshot.WorkflowRun, JsonOptions);
        node["updatedAt"] = JsonValue.Create(DateTimeOffset.UtcNow);
        operations.UpsertDocument("pipeline-execution-runs", snapshot.RunId, node.ToJsonString(JsonOptions));
    }

    /// <summary>
    /// There are three cases. A pipeline-owned terminal lifecycle takes its state and outcome. A
    /// pipeline-owned open lifecycle forces state "running" and maps its state to a phase.
    /// Otherwise state and status are kept, and phase becomes "handoff" only while handoff is
    /// incomplete. This overload returns without writing anything.
    /// </summary>
    private ExtractorPipelineExecutionStatusResult ApplyWorkflowLifecycle(ExtractorPipelineExecutionStatusResult snapshot, bool allowTerminalMutation)
    {
        // When no handoff was recorded, one is derived from the snapshot's result ids, counts and
        // errors.
        var handoff = snapshot.Handoff ?? CreateHandoffSummary(snapshot);
        var lifecycle = EvaluateWorkflowLifecycle(snapshot.RunId, snapshot.WorkflowRun, snapshot.WorkflowRunId ?? snapshot.WorkflowRun?.WorkflowRunId, handoff, allowTerminalMutation);
        var phase = "terminal";
        var state = snapshot.State;
        var status = snapshot.Status;
        var finishedAt = snapshot.FinishedAt;
        if (lifecycle?.PipelineOwned == true)
        {
            if (lifecycle.Terminal)
            {
                phase = "terminal";
                state = lifecycle.State;
                status = lifecycle.Outcome ?? snapshot.Status;
                // An existing finish time is kept; the ledger's finish time only fills a gap.
                finishedAt ??= GetWorkflowRunFinishedAt(lifecycle.WorkflowRunId);
            }
            else
            {
                // Maps "reconciliation_required" to itself and "running" to "downstream". Every
                // other open state, including "paused" and "awaiting_downstream", maps to
                // "awaiting_downstream".
                phase = lifecycle.State == "reconciliation_required" ? "reconciliation_required" : lifecycle.State == "running" ? "downstream" : "awaiting_downstream";
                state = "running";
                status = lifecycle.State;
                // Clearing the finish time lets the duration keep growing while downstream work
                // remains.
                finishedAt = null;
            }
        }
        else if (!handoff.Complete)
        {
            phase = "handoff";
        }

        var projected = snapshot with { Phase = phase, State = state, Status = status, FinishedAt = finishedAt };
        // Duration is measured from StartedAt to the finish time, or to now when the run is open,
        // and clamped at zero. For example, 10:00:00 to 10:00:02.5 gives 2500, and a finish time
        // earlier than the start gives 0.
        return projected with
        {
            DurationMs = Math.Max(0L, (long)((projected.FinishedAt ?? DateTimeOffset.UtcNow) - snapshot.StartedAt).TotalMilliseconds),
            Handoff = handoff,
            Lifecycle = lifecycle,
            WorkflowRun = RefreshWorkflowRunProjection(snapshot.WorkflowRun, snapshot.WorkflowRunId ?? lifecycle?.WorkflowRunId)
        };
    }

    /// <summary>
    /// Unlike the status overload, this one synthesizes a handoff that is always complete, prefers
    /// the ledger's finish time over the result's own, and persists the projected result before
    /// returning it.
    /// </summary>
    private PipelineExecutionResultSummary ApplyWorkflowLifecycle(PipelineExecutionResultSummary result, bool allowTerminalMutation)
    {
        var handoff = result.Handoff ?? new PipelineExecutionHandoffSummary(result.Status, true, HasHandoffFailures(result.Counts), result.FinishedAt, result.Counts, result.Error?.Message);
        var lifecycle = EvaluateWorkflowLifecycle(result.RunId, result.WorkflowRun, result.WorkflowRunId ?? result.WorkflowRun?.WorkflowRunId, handoff, allowTerminalMutation);
        var status = result.Status;
        var finishedAt = result.FinishedAt;
        if (lifecycle?.PipelineOwned == true)
        {
            // A terminal lifecycle without an outcome falls back to its state.
            status = lifecycle.Terminal ? lifecycle.Outcome ?? lifecycle.State : lifecycle.State;
            finishedAt = lifecycle.Terminal ? GetWorkflowRunFinishedAt(lifecycle.WorkflowRunId) ?? finishedAt : null;
        }

        var projected = result with { Status = status, FinishedAt = finishedAt, Handoff = handoff, Lifecycle = lifecycle };
        var canonical = projected with { WorkflowRun = RefreshWorkflowRunProjection(result.WorkflowRun, result.WorkflowRunId ?? lifecycle?.WorkflowRunId) };
        PersistResultLifecycleSnapshot(canonical);
        return canonical;
    }

    /// <summary>
    /// Overwrites name, id and status from the ledger and sets Exists. The selection is returned
    /// unchanged when it is null, the id is blank, no ledger exists, or the run is not found.
    /// </summary>
    private PipelineExecutionWorkflowRunPreview? RefreshWorkflowRunProjection(PipelineExecutionWorkflowRunPreview? selection, string? workflowRunId)
    {
        if (selection is null || string.IsNullOrWhiteSpace(workflowRunId)) return selection;
        var run = _workspaceServices.WorkflowLedger?.GetRun(workflowRunId);
        return run is null ? selection : selection with
        {
            WorkflowName = run.WorkflowName,
            WorkflowRunId = run.Id,
            Exists = true,
            Status = run.Status
        };
    }

    /// <summary>
    /// Uses the same patch-in-place pattern as the run snapshot, but on the results collection
    /// keyed by ResultId, and it leaves schema, phase, state and duration untouched.
    /// </summary>
    private void PersistResultLifecycleSnapshot(PipelineExecutionResultSummary snapshot)
    {
        var operations = _workspaceServices.Operations;
        var document = operations?.GetDocument("pipeline-execution-results", snapshot.ResultId);
        if (operations is null || document is null) return;
        JsonObject? node;
        try { node = JsonNode.Parse(document.DataJson) as JsonObject; } catch (JsonException) { return; }
        if (node is null) return;
        node["status"] = snapshot.Status;
        node["finishedAt"] = snapshot.FinishedAt.HasValue ? JsonValue.Create(snapshot.FinishedAt.Value) : null;
        node["workflowRun"] = JsonSerializer.SerializeToNode(snapshot.WorkflowRun, JsonOptions);
        node["handoff"] = JsonSerializer.SerializeToNode(snapshot.Handoff, JsonOptions);
        node["lifecycle"] = JsonSerializer.SerializeToNode(snapshot.Lifecycle, JsonOptions);
        node["updatedAt"] = JsonValue.Create(DateTimeOffset.UtcNow);
        operations.UpsertDocument("pipeline-execution-results", snapshot.ResultId, node.ToJsonString(JsonOptions));
    }

    /// <summary>
    /// Checks run in a fixed order: ownership, ledger availability, run existence, ownership
    /// metadata, ledger terminal status, policy presence, handoff reconciliation, and finally
    /// completion.
    /// </summary>
    private PipelineWorkflowLifecycleSummary? EvaluateWorkflowLifecycle(string pipelineRunId, PipelineExecutionWorkflowRunPreview? selection,
        string? workflowRunId, PipelineExecutionHandoffSummary handoff, bool allowTerminalMutation)
    {
        // With no selection there is no lifecycle, so callers keep their own state.
        if (selection is null) return null;
        var owned = string.Equals(selection.Ownership, "pipeline", StringComparison.Ordinal);
        var category = owned ? "pipeline" : "external";
        var now = DateTimeOffset.UtcNow;
        // An externally selected run gets a fixed summary without consulting the ledger.
        if (!owned)
            return new PipelineWorkflowLifecycleSummary(category, false, selection.WorkflowName, workflowRunId, "external", "external", false, false,
                false, 0, 0, 0, 0, 0, 0, 0, [], "not_checked", "The workflow run was selected explicitly and is not owned by this pipeline execution.", now);
        // A pipeline-owned selection with no run id also yields null, the same as having no
        // selection.
        if (string.IsNullOrWhiteSpace(workflowRunId)) return null;
        var ledger = _workspaceServices.WorkflowLedger;
        // A missing ledger, a missing run and mismatched ownership all give a non-terminal
        // reconciliation_required summary with zero counts.
        if (ledger is null)
            return CreateReconciliationRequiredLifecycle(selection.WorkflowName, workflowRunId, "The pipeline-owned workflow run is unavailable.", now);
        var run = ledger.GetRun(workflowRunId);
        if (run is null)
            return CreateReconciliationRequiredLifecycle(selection.WorkflowName, workflowRunId, "The pipeline-owned workflow run was not found.", now);
        if (!WorkflowRunBelongsToPipeline(run, pipelineRunId))
            return CreateReconciliationRequiredLifecycle(run.WorkflowName, run.Id, "Workflow-run ownership metadata does not match this pipeline execution.", now);
        var policy = ledger.GetRunCompletionPolicy(run.WorkflowName);
        var counts = ledger.CountStageStates(new WorkflowStageStateCountQuery { WorkflowName = run.WorkflowName, RunId = run.Id });
        var total = counts.Sum(item => item.Count);
        // Success and failure states are judged only by the policy. Without a policy both are 0,
        // so every counted item is active.
        var success = policy is null ? 0 : counts.Where(item => policy.IsSuccess(item.State)).Sum(item => item.Count);
        var failed = policy is null ? 0 : counts.Where(item => policy.IsFailure(item.State)).Sum(item => item.Count);
        var queued = CountState(counts, "queued") + CountState(counts, "pending");
        var running = CountState(counts, "running");
        var retryReady = CountState(counts, "retry_ready");
        // For example, 2 queued, 1 running and 5 in a policy success state give total 8, success 5
        // and active 3.
        var active = Math.Max(0, total - success - failed);
        var paused = IsPipelineRunPaused(pipelineRunId);
        // Ledger terminal statuses are compared case-insensitively and checked before the policy,
        // so a closed run reports as terminal even when no policy exists.
        if (string.Equals(run.Status, "completed", StringComparison.OrdinalIgnoreCase))
            return CreateLifecycle(run, "completed", "succeeded", true, policy is not null, paused, counts, total, active, success, failed, queued, running, retryReady, "The pipeline-owned workflow run completed from ledger truth.", now);
        if (string.Equals(run.Status, "failed", StringComparison.OrdinalIgnoreCase))
            return CreateLifecycle(run, "failed", "failed", true, policy is not null, paused, counts, total, active, success, failed, queued, running, retryReady, run.LastError ?? "The pipeline-owned workflow run failed.", now);
        if (string.Equals(run.Status, "cancelled", StringComparison.OrdinalIgnoreCase))
            return CreateLifecycle(run, "cancelled", "cancelled", true, policy is not null, paused, counts, total, active, success, failed, queued, running, retryReady, run.LastError ?? "The pipeline-owned workflow run was cancelled.", now);
        if (policy is null)
            return CreateLifecycle(run, "reconciliation_required", "reconciliation_required", false, false, paused, counts, total, active, success, failed, queued, running, retryReady, "The workflow does not declare runCompletion policy.", now);
        if (handoff.RequiresReconciliation)
            return CreateLifecycle(run, "reconciliation_required", "reconciliation_required", false, true, paused, counts, total, active, success, failed, queued, running, retryReady, handoff.Reason ?? "Queue/ledger handoff requires reconciliation.", now);
        // An empty run completes only if the policy says empty runs succeed. Otherwise every item
        // must be in a success or failure state. With total 0 and EmptyRunSucceeds false, the run
        // stays open here.
        var handoffComplete = handoff.Complete && (total == 0 ? policy.EmptyRunSucceeds : active == 0);
        // Only callers that allow mutation close the run. Read-only evaluation never changes the
        // ledger.
        if (handoffComplete && allowTerminalMutation)
        {
            try
            {
                // Failures close the run as failed only under FailOnAnyFailure. Otherwise the run
                // is finished even with failed items, and the reason records whether it was empty.
                if (failed > 0 && policy.FailOnAnyFailure) run = ledger.FailRun(run.Id, $"Pipeline-owned workflow completed with {failed} failed item(s).", CreateLifecycleTransitionMetadata(pipelineRunId, "policy_failure"));
                else run = ledger.FinishRun(run.Id, CreateLifecycleTransitionMetadata(pipelineRunId, total == 0 ? "empty_or_deduped" : "all_items_terminal"));
            }
            catch (InvalidOperationException)
            {
                // A concurrent status read closed the run first; the re-read below reports it.
            }
            // Re-evaluating with mutation disabled recurses at most once and reports the status
            // the ledger now holds. If that status is not terminal, the result comes from the open
            // branch.
            return EvaluateWorkflowLifecycle(pipelineRunId, selection, workflowRunId, handoff, allowTerminalMutation: false);
        }
        // Paused takes precedence over running, and running over awaiting_downstream.
        var state = paused ? "paused" : running > 0 ? "running" : "awaiting_downstream";
        return CreateLifecycle(run, state, null, false, true, paused, counts, total, active, success, failed, queued, running, retryReady,
            paused ? "Downstream claims are paused; in-flight work may finish." : "Pipeline handoff is complete and downstream workflow work remains.", now);
    }

    /// <summary>
    /// Reconciliation summaries are pipeline-owned but non-terminal, report no policy, and carry
    /// zero counts.
    /// </summary>
    private PipelineWorkflowLifecycleSummary CreateReconciliationRequiredLifecycle(string workflowName, string workflowRunId, string reason, DateTimeOffset now)
        => new("pipeline", true, workflowName, workflowRunId, "reconciliation_required", "reconciliation_required", false, false, false, 0, 0, 0, 0, 0, 0, 0, [], "not_checked", reason, now);

    private static PipelineWorkflowLifecycleSummary CreateLifecycle(WorkflowRun run, string state, string? outcome, bool terminal, bool policyAvailable, bool paused,
        IReadOnlyList<WorkflowStageStateCount> counts, int total, int active, int success, int failed, int queued, int running, int retryReady, string reason, DateTimeOffset now)
        => new("pipeline", true, run.WorkflowName, run.Id, state, outcome, terminal, policyAvailable, paused, total, active, success, failed, queued, running, retryReady, counts, "not_checked", reason, now);

    /// <summary>
    /// Handoff counts as complete once any result id exists. The error message prefers the snapshot
    /// error over the destination write error.
    /// </summary>
    private static PipelineExecutionHandoffSummary CreateHandoffSummary(ExtractorPipelineExecutionStatusResult snapshot)
        => new(snapshot.Status, snapshot.ResultId is not null || snapshot.ResultIds.Count > 0, HasHandoffFailures(snapshot.Counts), snapshot.FinishedAt, snapshot.Counts, snapshot.Error?.Message ?? snapshot.DestinationWrite.Error);

    /// <summary>
    /// Null counts mean no failures. Either positive queue or ledger failures mean there are
    /// failures.
    /// </summary>
    private static bool HasHandoffFailures(PipelineExecutionCounts? counts) => counts?.QueueFailed > 0 || counts?.LedgerFailed > 0;
    /// <summary>
    /// State names are matched ordinally and case-sensitively, unlike the run status checks above.
    /// </summary>
    private static int CountState(IReadOnlyList<WorkflowStageStateCount> counts, string state) => counts.Where(item => string.Equals(item.State, state, StringComparison.Ordinal)).Sum(item => item.Count);

    /// <summary>
    /// The run is paused only when the control document's "paused" value is the boolean true. A
    /// missing document, a non-boolean value or invalid JSON all count as not paused.
    /// </summary>
    private bool IsPipelineRunPaused(string pipelineRunId)
    {
        var document = _workspaceServices.Operations?.GetDocument("pipeline-execution-actions", "control:" + pipelineRunId + ":pause-state");
        if (document is null) return false;
        try { using var json = JsonDocument.Parse(document.DataJson); return json.RootElement.TryGetProperty("paused", out var paused) && paused.ValueKind is JsonValueKind.True or JsonValueKind.False && paused.GetBoolean(); }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Returns the ledger's finish time as UTC, or null when the id is blank, no ledger exists, the
    /// run is missing or it has not finished.
    /// </summary>
    private DateTimeOffset? GetWorkflowRunFinishedAt(string? workflowRunId)
    {
        if (string.IsNullOrWhiteSpace(workflowRunId)) return null;
        var run = _workspaceServices.WorkflowLedger?.GetRun(workflowRunId);
        return run?.FinishedAt is { } finishedAt ? ToUtcDateTimeOffset(finishedAt) : null;
    }

    /// <summary>
    /// Ownership requires the run metadata to hold a string "pipelineRunId" equal, ordinally, to
    /// this pipeline run. Empty or invalid metadata never matches.
    /// </summary>
    private static bool WorkflowRunBelongsToPipeline(WorkflowRun run, string pipelineRunId)
    {
        if (string.IsNullOrWhiteSpace(run.MetadataJson)) return false;
        try
        {
            using var json = JsonDocument.Parse(run.MetadataJson);
            return json.RootElement.TryGetProperty("pipelineRunId", out var value) && value.ValueKind == JsonValueKind.String && string.Equals(value.GetString(), pipelineRunId, StringComparison.Ordinal);
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// This metadata is attached to FailRun and FinishRun so the ledger records the transition
    /// reason and time.
    /// </summary>
    private static string CreateLifecycleTransitionMetadata(string pipelineRunId, string reason)
        => JsonSerializer.Serialize(new { schema = "pipeline.execution.lifecycle", pipelineRunId, reason, changedAt = DateTimeOffset.UtcNow }, JsonOptions);
}
