/*
 * Wraps one WorkflowItem for item lists. Title, subtitle, context and full identity come from a
 * presentation resolved once in the constructor, optionally shaped by a display config provider.
 * The other properties read the item on every access. The operational detail line and the status
 * tooltip both assemble optional fragments and leave out blank ones. An item with no type, zero
 * priority, no retry and no lease therefore shows only attempts in the detail line, and only
 * stage, state and attempts in the tooltip.
 */
using System;
using System.Linq;
using Talletix.Data;

namespace Talletix.Panels;

/// <summary>
/// Display model for items that pivots the canonical identity into item_key terms.
/// </summary>
public sealed class WorkflowLedgerItemDisplay
{
    private readonly WorkflowLedgerItemPresentation _presentation;

    public WorkflowItem Item { get; }
    public string ItemKey => Item.ItemKey;

    public string ItemKeyPreview => WorkflowLedgerDisplayModelFactory.CompactIdentity(Item.ItemKey, 64);

    public string DisplayTitle => _presentation.DisplayTitle;

    public string DisplaySubtitle => _presentation.DisplaySubtitle;

    public string DisplayContext => _presentation.DisplayContext;

    public string FullIdentityText => _presentation.FullIdentityText;

    public string ItemTypeText => Item.ItemType ?? "";

    public string Stage => Item.Stage;

    public string State => Item.State;

    public int Priority => Item.Priority;

    /// <summary>
    /// With MaxAttempts set this reads like "2/5"; otherwise it is just the count, "2".
    /// </summary>
    public string AttemptsText =>
        Item.MaxAttempts is { } maxAttempts
            ? $"{Item.AttemptCount}/{maxAttempts}"
            : Item.AttemptCount.ToString();

    public string NextRetryText =>
        Item.NextRetryAt is { } nextRetryAt
            ? WorkflowLedgerDisplayModelFactory.FormatLocalDateTime(nextRetryAt)
            : "";

    public string NextRetryUtcText =>
        Item.NextRetryAt is { } nextRetryAt
            ? WorkflowLedgerDisplayModelFactory.FormatUtcDateTime(nextRetryAt)
            : "";

    public string LeaseOwnerText => Item.LeaseOwner ?? "";

    public string LastErrorPreview => WorkflowLedgerDisplayModelFactory.Preview(Item.LastError, 90);

    public string StageStateText => $"{Stage} / {State}";

    public string OperationalDetailText
    {
        get
        {
            var parts = new System.Collections.Generic.List<string>();

            if (!string.IsNullOrWhiteSpace(ItemTypeText))
                parts.Add(ItemTypeText);

            parts.Add($"attempts {AttemptsText}");

            // Zero priority is left out, but negative values are still shown.
            if (Priority != 0)
                parts.Add($"priority {Priority}");

            if (!string.IsNullOrWhiteSpace(NextRetryText))
                parts.Add($"retry {NextRetryText}");

            if (!string.IsNullOrWhiteSpace(LeaseOwnerText))
                parts.Add($"lease {LeaseOwnerText}");

            // Parts are joined with a padded pipe, for example "import  |  attempts 1/3  |  lease
            // worker-a".
            return string.Join("  |  ", parts);
        }
    }

    /// <summary>
    /// Null entries mark omitted lines, and the Where drops them along with any blank ones before
    /// joining with newlines. The retry line shows both the local and the UTC time.
    /// </summary>
    public string StatusToolTip =>
        string.Join(
            Environment.NewLine,
            new[]
            {
                $"Stage: {Stage}",
                $"State: {State}",
                string.IsNullOrWhiteSpace(ItemTypeText) ? null : $"Type: {ItemTypeText}",
                $"Attempts: {AttemptsText}",
                Priority != 0 ? $"Priority: {Priority}" : null,
                string.IsNullOrWhiteSpace(NextRetryText) ? null : $"Next retry: {NextRetryText} local / {NextRetryUtcText}",
                string.IsNullOrWhiteSpace(LeaseOwnerText) ? null : $"Lease: {LeaseOwnerText}"
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

    public string ProblemText
    {
        get
        {
            // Type and message are joined with ": " only when both are present, as in
            // "TimeoutException: took too long". A single present part stands alone, and the
            // joined text goes through Preview with a limit of 140.
            var parts = new[]
                {
                    Item.LastErrorType,
                    Item.LastError
                }
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToArray();

            return parts.Length == 0
                ? ""
                : WorkflowLedgerDisplayModelFactory.Preview(string.Join(": ", parts), 140);
        }
    }

    public WorkflowLedgerItemDisplay(
        WorkflowItem item,
        IWorkflowLedgerDisplayConfigProvider? displayConfigProvider = null)
    {
        Item = item;
        _presentation = WorkflowLedgerItemPresentationResolver.Resolve(item, displayConfigProvider);
    }
}
