/*
 * Turns one attention entry, plus an optional workflow item, into display text and action flags
 * for a panel. When an item is given, the title, subtitle and full identity come from a
 * WorkflowLedgerItemDisplay built with the optional config provider. Without an item they fall
 * back to the entry's own key, item id, run id or workflow name. Which actions are offered depends
 * on the entry's Kind string and on whether it carries an item id.
 */
using Talletix.Data;

namespace Talletix.Panels;

public sealed class WorkflowLedgerAttentionDisplay
{
    private readonly WorkflowLedgerItemDisplay? _itemDisplay;

    public WorkflowLedgerAttentionDisplay(
        WorkflowLedgerAttentionItem attention,
        WorkflowItem? item = null,
        IWorkflowLedgerDisplayConfigProvider? displayConfigProvider = null)
    {
        Attention = attention;
        _itemDisplay = item == null ? null : new WorkflowLedgerItemDisplay(item, displayConfigProvider);
    }

    public WorkflowLedgerAttentionItem Attention { get; }

    public string SeverityText => Attention.Severity;
    /// <summary>
    /// The run id is cut to its first 12 characters here, while FullRunContextText below keeps the
    /// whole id.
    /// </summary>
    public string RunContextText => Attention.RunId == null
        ? Attention.WorkflowName
        : $"{Attention.WorkflowName}/{ShortId(Attention.RunId)}";
    public string FullRunContextText => Attention.RunId == null
        ? Attention.WorkflowName
        : $"{Attention.WorkflowName}/{Attention.RunId}";
    /// <summary>
    /// The item display title wins. Otherwise the item key is compacted to 72 characters. Without a
    /// key, the first 12 characters of the run id are used, or of the workflow name when there is
    /// no run id.
    /// </summary>
    public string IdentityText => _itemDisplay?.DisplayTitle
        ?? (Attention.ItemKey == null ? ShortId(Attention.RunId ?? Attention.WorkflowName) : WorkflowLedgerDisplayModelFactory.CompactIdentity(Attention.ItemKey, 72));
    public string IdentitySubtitleText => _itemDisplay?.DisplaySubtitle ?? "";
    public string FullIdentityText => _itemDisplay?.FullIdentityText
        ?? Attention.ItemKey
        ?? Attention.ItemId
        ?? Attention.RunId
        ?? Attention.WorkflowName;
    public string IssueSummaryText => $"{SeverityText}: {MessageText}";

    /// <summary>
    /// A non-blank LastError is appended as a 60-character preview, so long errors do not swamp the
    /// message line.
    /// </summary>
    public string MessageText => string.IsNullOrWhiteSpace(Attention.LastError)
        ? Attention.Message
        : $"{Attention.Message}: {WorkflowLedgerDisplayModelFactory.Preview(Attention.LastError, 60)}";

    public string TimestampText => WorkflowLedgerDisplayModelFactory.FormatLocalDateTime(Attention.Timestamp);
    public string TimestampUtcText => WorkflowLedgerDisplayModelFactory.FormatUtcDateTime(Attention.Timestamp);
    public bool HasItem => Attention.ItemId != null;
    /// <summary>
    /// Only these four kinds get a primary action, and only when an item id is present. For any
    /// other kind PrimaryActionText falls back to "Act", but this flag is false.
    /// </summary>
    public bool HasPrimaryAction => Attention.Kind is "expired_lease" or "retry_ready" or "failed_item" or "dead_item" && HasItem;
    public string PrimaryActionText => Attention.Kind switch
    {
        "expired_lease" => "Recover",
        "retry_ready" => "Mark Retry Ready",
        "failed_item" => "Mark Retry Ready",
        "dead_item" => "Mark Retry Ready",
        _ => "Act",
    };
    public bool CanRecover => Attention.Kind == "expired_lease" && HasItem;
    public bool CanRetry => Attention.Kind is "retry_ready" or "failed_item" or "dead_item" && HasItem;
    public bool CanCancel => HasItem;
    /// <summary>
    /// Dead-lettering is offered for any kind that has an item, except one that is already dead.
    /// </summary>
    public bool CanDeadLetter => HasItem && Attention.Kind != "dead_item";

    /// <summary>
    /// Expects a non-null value; callers pass it only after their own null checks.
    /// </summary>
    private static string ShortId(string value)
    {
        return value.Length <= 12 ? value : value[..12];
    }
}

public sealed record WorkflowLedgerBulkActionFeedback(
    string Title,
    string Detail,
    bool HasFailures,
    IReadOnlyList<string> AffectedItemIds);
