/*
 * Builds the text and data the workflow ledger console shows around item and run mutations.
 * Selected rows are reduced to WorkflowItem objects, and prompts or confirmations are built before
 * an action runs. After a bulk action, BuildBulkActionFeedback condenses the result into a title,
 * a detail line, a failure flag and the affected item ids. Raw error strings are mapped to short
 * messages by matching lowercase substrings. It also formats retention, export and import
 * summaries and trims dead-letter reasons.
 */
using Talletix.Data;

namespace Talletix.Panels;

public static class WorkflowLedgerMutationHelper
{
    public const string DefaultDeadLetterReason = "manual dead-letter from Workflow Ledger Console";

    /// <summary>
    /// Rows that are not WorkflowLedgerItemDisplay are dropped silently, so the list can be shorter
    /// than the selection.
    /// </summary>
    public static IReadOnlyList<WorkflowItem> GetSelectedItems(IEnumerable<object> selectedItems)
    {
        return selectedItems
            .OfType<WorkflowLedgerItemDisplay>()
            .Select(display => display.Item)
            .ToList();
    }

    public static string BuildMarkRetryReadyConfirmation(WorkflowItem item)
    {
        var message = $"Mark workflow item '{item.WorkflowName}/{item.ItemKey}' retry-ready?\n\n" +
                      $"Current state: {item.Stage} / {item.State}";
        if (!string.IsNullOrWhiteSpace(item.LastError))
            message += $"\nLast error: {item.LastError}";
        message += "\n\nThis only changes ledger state. It does not create queue work or run a worker.";
        return message;
    }

    public static string BuildBulkMarkRetryReadyConfirmation(IReadOnlyList<WorkflowItem> items)
    {
        return $"Mark {items.Count} selected workflow item(s) retry-ready?\n\n" +
               "This only changes ledger state. It does not create queue work or run a worker.";
    }

    public static string BuildBulkCancelPrompt(IReadOnlyList<WorkflowItem> items)
    {
        return $"Cancel {items.Count} selected workflow item(s)?\n\nOptional reason:";
    }

    public static string BuildBulkCancelConfirmation(IReadOnlyList<WorkflowItem> items)
    {
        return $"Cancel {items.Count} selected workflow item(s)?";
    }

    public static string BuildBulkDeadLetterPrompt(IReadOnlyList<WorkflowItem> items)
    {
        return $"Dead-letter {items.Count} selected workflow item(s)?\n\nReason:";
    }

    public static string BuildBulkDeadLetterConfirmation(IReadOnlyList<WorkflowItem> items, string reason)
    {
        return $"Dead-letter {items.Count} selected workflow item(s)?\n\nReason: {reason}";
    }

    public static string BuildFinishRunConfirmation(WorkflowRun run)
    {
        // The start time is converted to local time and shown without a year.
        return $"Finish workflow run '{run.WorkflowName}/{run.Id}'?\n\n" +
               $"Current status: {run.Status}\n" +
               $"Started: {run.StartedAt.ToLocalTime():MM/dd HH:mm:ss}";
    }

    public static string BuildFailRunPrompt(WorkflowRun run)
    {
        return $"Fail workflow run '{run.WorkflowName}/{run.Id}'?\n" +
               $"Current status: {run.Status}\n\nReason:";
    }

    public static string BuildCancelRunPrompt(WorkflowRun run)
    {
        return $"Cancel workflow run '{run.WorkflowName}/{run.Id}'?\n" +
               $"Current status: {run.Status}\n\nOptional reason:";
    }

    public static string FormatBulkResult(string action, WorkflowBulkMutationResult result)
    {
        return $"{action}: {result.Succeeded} succeeded, {result.Failed} failed";
    }

    public static WorkflowLedgerBulkActionFeedback BuildBulkActionFeedback(
        string completedVerb,
        string passiveVerb,
        WorkflowBulkMutationResult result,
        string? successNote = null,
        string? failureHint = null)
    {
        // The title has three forms. With Succeeded 3 and Failed 0 it reads "<verb> 3 item(s)".
        // With 0 and 2 it reads "No items were <passive>". With 3 and 2 it reads "<verb> 3
        // item(s); 2 failed". When both are 0, it still uses the first form.
        var title = result.Failed == 0
            ? $"{completedVerb} {result.Succeeded} item(s)"
            : result.Succeeded == 0
                ? $"No items were {passiveVerb}"
                : $"{completedVerb} {result.Succeeded} item(s); {result.Failed} failed";

        var details = new List<string>();
        if (!string.IsNullOrWhiteSpace(successNote))
            details.Add(successNote);

        // At most three errors are diagnosed, and they go to the front, ahead of any success note.
        // With 5 errors, 3 are shown, followed by "2 additional failure(s) omitted." and then the
        // hint.
        if (result.Errors.Count > 0)
        {
            var diagnosed = result.Errors.Take(3).Select(BuildFailureDiagnosis).ToList();
            details.Insert(0, string.Join(" ", diagnosed));
            if (result.Errors.Count > diagnosed.Count)
                details.Add($"{result.Errors.Count - diagnosed.Count} additional failure(s) omitted.");
            details.Add(failureHint ?? "Inspect the item state and timeline before retrying the action.");
        }

        // The raw counts always end the detail text, whatever else was added.
        details.Add($"Requested {result.Requested}; matched {result.Matched}; succeeded {result.Succeeded}; failed {result.Failed}.");

        // Affected ids come from errors that carry an id, de-duplicated without regard to case.
        // Only when no error has an id are the result items' ids used instead.
        var ids = result.Errors
            .Select(error => error.ItemId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (ids.Count == 0)
        {
            ids = result.Items
                .Select(item => item.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        return new WorkflowLedgerBulkActionFeedback(
            title,
            string.Join(" ", details),
            result.Failed > 0,
            ids);
    }

    /// <summary>
    /// The selector is hidden when nothing was affected or every affected id is already selected.
    /// Otherwise it shows only if at least one affected id is in the visible list, compared without
    /// regard to case.
    /// </summary>
    public static bool ShouldShowAffectedItemSelector(
        IReadOnlyCollection<string> affectedItemIds,
        IReadOnlyCollection<string> selectedItemIds,
        IReadOnlyCollection<string> visibleItemIds)
    {
        if (affectedItemIds.Count == 0) return false;

        var selected = selectedItemIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (affectedItemIds.All(selected.Contains)) return false;

        if (affectedItemIds.Count == 1)
        {
            var only = affectedItemIds.First();
            return visibleItemIds.Any(id => string.Equals(id, only, StringComparison.OrdinalIgnoreCase));
        }

        var visible = visibleItemIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return affectedItemIds.Any(visible.Contains);
    }

    /// <summary>
    /// Prefers the item key, truncated to 80 characters, then a 12-character id, then the workflow
    /// name. The literal "item" is used when all of them are blank.
    /// </summary>
    private static string FormatErrorIdentity(WorkflowBulkMutationError error)
    {
        if (!string.IsNullOrWhiteSpace(error.ItemKey)) return Truncate(error.ItemKey, 80);
        if (!string.IsNullOrWhiteSpace(error.ItemId)) return ShortId(error.ItemId);
        if (!string.IsNullOrWhiteSpace(error.WorkflowName)) return error.WorkflowName;
        return "item";
    }

    private static string BuildFailureDiagnosis(WorkflowBulkMutationError error)
    {
        var reason = NormalizeFailureMessage(error.Error);
        var identity = FormatErrorIdentity(error);
        // The identity is appended only when the error has no ItemId and a key or workflow name
        // was found. Errors that carry an id get the bare reason.
        return string.Equals(identity, "item", StringComparison.OrdinalIgnoreCase) || error.ItemId is not null
            ? reason
            : $"{reason} ({identity})";
    }

    /// <summary>
    /// Checks run top to bottom and the first match wins. Schema rejection of a move into cancelled
    /// is tested before "already cancelled", so it is not reported as already cancelled. An
    /// unmatched message is returned as-is, with a full stop added if it lacks one.
    /// </summary>
    public static string NormalizeFailureMessage(string? error)
    {
        if (string.IsNullOrWhiteSpace(error)) return "The item could not be updated.";
        var lower = error.ToLowerInvariant();

        if (lower.Contains("was not found")) return "This item was not found.";
        if (lower.Contains("dead-letter reason") && lower.Contains("required"))
            return "A dead-letter reason is required.";
        if (lower.Contains("no queue payload") || lower.Contains("missing queue metadata"))
            return "This item cannot be requeued because no queue payload metadata was recorded.";

        // Example: "schema rejects transition from 'queued' to 'flow/cancelled'" extracts
        // "flow/cancelled" after " to '", keeps "cancelled" after the last slash, and yields the
        // cancelling-not-allowed message.
        if (IsSchemaRejectionForTargetState(lower, "cancelled"))
            return "This workflow does not allow cancelling this item.";
        if (lower.Contains("current state 'cancelled'") || IsTransitionFromState(lower, "cancelled"))
            return "This item is already cancelled.";
        if (lower.Contains("state 'completed'") || lower.Contains("/completed'") || lower.Contains("/completed "))
            return "This item is already completed.";
        if (lower.Contains("state 'dead'") || lower.Contains("/dead'") || lower.Contains("/dead "))
            return "This item is already dead-lettered.";
        if (lower.Contains("terminal")) return "This item is already in a terminal state.";

        return error.EndsWith('.') ? error : error + ".";
    }

    private static bool IsSchemaRejectionForTargetState(string lower, string state)
    {
        if (!lower.Contains("schema rejects")) return false;
        if (lower.Contains($" state '{state}'")) return true;
        return string.Equals(ExtractTransitionState(lower, " to '"), state, StringComparison.Ordinal);
    }

    private static bool IsTransitionFromState(string lower, string state)
    {
        return string.Equals(ExtractTransitionState(lower, " from '"), state, StringComparison.Ordinal);
    }

    /// <summary>
    /// Reads from the first marker up to the next single quote. It returns the segment after the
    /// last '/', or the whole value when there is no slash or the slash is last. It returns null
    /// when the marker is absent.
    /// </summary>
    private static string? ExtractTransitionState(string lower, string marker)
    {
        var start = lower.IndexOf(marker, StringComparison.Ordinal);
        if (start < 0) return null;

        var valueStart = start + marker.Length;
        var valueEnd = lower.IndexOf('\'', valueStart);
        // A missing closing quote gives -1, and an empty value gives an equal index. Both return
        // null.
        if (valueEnd <= valueStart) return null;

        var value = lower[valueStart..valueEnd];
        var separator = value.LastIndexOf('/');
        return separator >= 0 && separator + 1 < value.Length
            ? value[(separator + 1)..]
            : value;
    }

    private static string ShortId(string id)
    {
        return id.Length <= 12 ? id : id[..12];
    }

    /// <summary>
    /// The ellipsis counts toward maxLength. A 100-character key with a limit of 80 keeps 79
    /// characters plus "…", 80 in all.
    /// </summary>
    private static string Truncate(string text, int maxLength)
    {
        return text.Length <= maxLength ? text : text[..(maxLength - 1)] + "…";
    }

    /// <summary>
    /// The counts come from a preview result, so they describe what would be removed before the
    /// prune runs.
    /// </summary>
    public static string BuildRetentionConfirmation(WorkflowLedgerRetentionResult preview, bool vacuum)
    {
        return "Prune workflow ledger history?\n\n" +
               $"Runs: {preview.RunsDeleted}\n" +
               $"Items: {preview.ItemsDeleted}\n" +
               $"Events: {preview.EventsDeleted}\n" +
               $"Artifacts: {preview.ArtifactsDeleted}\n" +
               $"Compact database: {(vacuum ? "yes" : "no")}\n\n" +
               "This cannot be undone.";
    }

    public static string FormatRetentionResult(WorkflowLedgerRetentionResult result)
    {
        return $"Pruned workflow ledger history: {result.RunsDeleted} runs, {result.ItemsDeleted} items, {result.EventsDeleted} events, {result.ArtifactsDeleted} artifacts" +
               (result.Vacuumed ? "; database compacted" : "");
    }

    public static string FormatExportSummary(WorkflowLedgerExport export)
    {
        return $"Exported workflow ledger history: {export.Runs.Count} runs, {export.Items.Count} items, {export.Events.Count} events, {export.Artifacts.Count} artifacts";
    }

    public static string FormatImportSummary(WorkflowLedgerImportResult result)
    {
        return $"Imported workflow ledger history: " +
               $"{result.RunsInserted} runs inserted, {result.RunsSkipped} skipped; " +
               $"{result.ItemsInserted} items inserted, {result.ItemsSkipped} skipped; " +
               $"{result.EventsInserted} events inserted, {result.EventsSkipped} skipped; " +
               $"{result.ArtifactsInserted} artifacts inserted, {result.ArtifactsSkipped} skipped";
    }

    /// <summary>
    /// Returns null for null, empty or whitespace input, and otherwise the trimmed text.
    /// </summary>
    public static string? NormalizeDeadLetterReason(string? reason)
    {
        var trimmed = reason?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }
}
