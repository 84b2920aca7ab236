/*
 * Turns stored queue items into the text that Queue Console rows and dialogs show.
 * QueueItemDisplay wraps one item, and the dead-letter record when there is one, and derives
 * column text from them. Its constructor pulls the payload summary and linked-workflow fields out
 * of the JSON once, through the display model factory. The small records carry those extracted
 * fields and attention banners. QueueConsoleMutationHelper builds the prompts, fallback reasons
 * and result lines for single and bulk dead-letter and delete actions.
 */
using System;
using System.Collections.Generic;
using Talletix.Data;

namespace Talletix.Panels;

public sealed class QueueItemDisplay
{
    public QueueItem Item { get; }
    public DeadLetterItem? DeadLetter { get; }
    public int RowNumber { get; }
    public bool IsDeadLetter { get; }

    /// <summary>
    /// The dead-letter record's id wins over the item's own id, and a missing id becomes an empty
    /// string, so the identity texts below can fall back to the row number.
    /// </summary>
    public string Id => DeadLetter?.Id ?? Item.Id ?? ""; 
    /// <summary>
    /// A 36-character id shows only its first 12 characters; a blank id on row 5 shows "#5" here
    /// and "row 5" in the full text.
    /// </summary>
    public string IdentityText => string.IsNullOrWhiteSpace(Id) ? $"#{RowNumber}" : ShortId(Id);
    public string FullIdentityText => string.IsNullOrWhiteSpace(Id) ? $"row {RowNumber}" : Id;
    /// <summary>
    /// Values 0 to 2 get names; any other value, such as 7, is shown as its number.
    /// </summary>
    public string PriorityText => Item.Priority switch { 0 => "low", 1 => "normal", 2 => "high", _ => Item.Priority.ToString() };
    public string AttemptsText => $"{Item.Attempts}/{Item.MaxRetries}";
    /// <summary>
    /// The dead-letter flag overrides the stored state, whatever that state says.
    /// </summary>
    public string StateText => IsDeadLetter ? "DeadLetter" : Item.State;
    public string EnqueuedText => QueueConsoleDisplayModelFactory.FormatLocalDateTime(Item.EnqueuedAt);
    public string DeadLetteredText => QueueConsoleDisplayModelFactory.FormatLocalDateTime(DeadLetter?.DeadLetteredAt);
    public string LastErrorText => Item.LastError ?? "";
    public QueuePayloadSummaryDisplay PayloadSummary { get; }
    public string LabelText => PayloadSummary.Label ?? "";
    public string PayloadPreview => QueueConsoleDisplayModelFactory.Preview(Item.JsonData, 110);
    public QueueLinkedWorkflowDisplay LinkedWorkflow { get; }
    public string LinkedWorkflowText
    {
        get
        {
            var parts = new List<string>();
            // Each part is added only when present, with ids shortened, so a run id plus a URL
            // gives "run <12 chars>, url", and nothing linked gives an empty string.
            if (!string.IsNullOrWhiteSpace(LinkedWorkflow.WorkflowRunId)) parts.Add("run " + ShortId(LinkedWorkflow.WorkflowRunId!));
            if (!string.IsNullOrWhiteSpace(LinkedWorkflow.WorkflowItemId)) parts.Add("item " + ShortId(LinkedWorkflow.WorkflowItemId!));
            if (!string.IsNullOrWhiteSpace(LinkedWorkflow.Url)) parts.Add("url");
            return string.Join(", ", parts);
        }
    }

    /// <summary>Unspecified enqueue times are taken as UTC; local ones are converted.</summary>
    public DateTime EnqueuedAtUtc => Item.EnqueuedAt.Kind == DateTimeKind.Unspecified
        ? DateTime.SpecifyKind(Item.EnqueuedAt, DateTimeKind.Utc)
        : Item.EnqueuedAt.ToUniversalTime();

    public string AgeText
    {
        get
        {
            // A default timestamp means no enqueue time was recorded, so no age is shown.
            if (Item.EnqueuedAt == default) return "";
            var age = DateTime.UtcNow - EnqueuedAtUtc;
            // The largest unit that reaches 1 is used: 90 minutes gives "1.5h old" and 30 hours
            // gives "1.3d old".
            if (age.TotalDays >= 1) return $"{age.TotalDays:0.0}d old";
            if (age.TotalHours >= 1) return $"{age.TotalHours:0.0}h old";
            // A future enqueue time gives a negative age, which is clamped so it reads "0m old".
            return $"{Math.Max(0, age.TotalMinutes):0}m old";
        }
    }

    public QueueItemDisplay(QueueItem item, int rowNumber, bool isDeadLetter, DeadLetterItem? deadLetter)
    {
        Item = item;
        RowNumber = rowNumber;
        IsDeadLetter = isDeadLetter;
        DeadLetter = deadLetter;
        // The payload is parsed here, once per row, so the property getters never re-read the
        // JSON.
        PayloadSummary = QueueConsoleDisplayModelFactory.ExtractPayloadSummary(item.JsonData);
        LinkedWorkflow = QueueConsoleDisplayModelFactory.ExtractLinkedWorkflow(item.JsonData);
    }

    private static string ShortId(string id) => id.Length <= 12 ? id : id[..12];
}

public sealed record QueueLinkedWorkflowDisplay(string? WorkflowRunId, string? WorkflowItemId, string? Url);

public sealed record QueuePayloadSummaryDisplay(string? Label, string? Url);

public sealed record QueueAttentionDisplay(
    string Severity,
    string Kind,
    string Message,
    string Detail,
    string? PrimaryActionText,
    bool CanRunOne,
    bool CanStart,
    bool CanStop)
{
    /// <summary>
    /// Whitespace-only action text counts as having no action.
    /// </summary>
    public bool HasPrimaryAction => !string.IsNullOrWhiteSpace(PrimaryActionText);
}

public static class QueueConsoleMutationHelper
{
    public const string DefaultDeadLetterReason = "operator dead-lettered from Queue Console";
    public const string DefaultDeleteReason = "operator deleted from Queue Console";

    public static string BuildDeadLetterReasonPrompt(string queueName, QueueItemDisplay item)
        => $"Dead-letter queue item '{item.FullIdentityText}' from '{queueName}'?\n\nReason:";

    public static string BuildDeleteReasonPrompt(string queueName, QueueItemDisplay item)
        => $"Delete queue item '{item.FullIdentityText}' from '{queueName}'?\n\nReason:";

    public static string BuildBulkDeadLetterConfirmation(string queueName, int count)
        => $"Dead-letter {count} pending queue item(s) from '{queueName}'?\n\nThis preserves evidence in the dead-letter list.";

    public static string BuildBulkDeleteConfirmation(string queueName, int count)
        => $"Delete {count} pending queue item(s) from '{queueName}'?\n\nThis removes them from queue storage and cannot be undone.";

    public static string BuildBulkDeadLetterReasonPrompt(string queueName, int count)
        => $"Dead-letter {count} pending queue item(s) from '{queueName}'?\n\nReason:";

    public static string BuildBulkDeleteReasonPrompt(string queueName, int count)
        => $"Delete {count} pending queue item(s) from '{queueName}'?\n\nReason:";

    /// <summary>
    /// Surrounding spaces are trimmed, so "  stale  " becomes "stale", while a null, empty or blank
    /// reason becomes the default.
    /// </summary>
    public static string NormalizeReason(string? reason, string defaultReason = "operator action")
    {
        var trimmed = reason?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? defaultReason : trimmed;
    }

    /// <summary>
    /// Failures are reported as items that were no longer pending. For example, 5 requested with 3
    /// succeeded and 2 failed adds "; 2 item(s) were no longer pending."
    /// </summary>
    public static string FormatBulkMutationResult(string operation, int requested, int succeeded, int failed)
    {
        return failed == 0
            ? $"{operation} {succeeded} of {requested} selected queue item(s)."
            : $"{operation} {succeeded} of {requested} selected queue item(s); {failed} item(s) were no longer pending.";
    }
}
