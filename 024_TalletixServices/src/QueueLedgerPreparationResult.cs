/*
 * Reports the outcome of preparing a linked workflow item against the ledger, with the four
 * factories setting consistent flag combinations.
 */
namespace Talletix.Services;

public sealed record QueueLedgerPreparationResult(
    bool Success,
    bool HadLinkedWorkflowItem,
    bool MutatedLedger,
    Data.WorkflowItem? OriginalItem,
    Data.WorkflowItem? PreparedItem,
    string? ErrorMessage)
{
    public static QueueLedgerPreparationResult NoLinkedItem() => new(
        Success: true,
        HadLinkedWorkflowItem: false,
        MutatedLedger: false,
        OriginalItem: null,
        PreparedItem: null,
        ErrorMessage: null);

    /// <summary>
    /// Success with the item already usable, so original and prepared are the same instance and the
    /// ledger was not changed.
    /// </summary>
    public static QueueLedgerPreparationResult Ready(Data.WorkflowItem item) => new(
        Success: true,
        HadLinkedWorkflowItem: true,
        MutatedLedger: false,
        OriginalItem: item,
        PreparedItem: item,
        ErrorMessage: null);

    /// <summary>
    /// Of the factories, only this one sets MutatedLedger, and it pairs the item before and after
    /// preparation.
    /// </summary>
    public static QueueLedgerPreparationResult Prepared(Data.WorkflowItem original, Data.WorkflowItem prepared) => new(
        Success: true,
        HadLinkedWorkflowItem: true,
        MutatedLedger: true,
        OriginalItem: original,
        PreparedItem: prepared,
        ErrorMessage: null);

    /// <summary>
    /// HadLinkedWorkflowItem follows from whether an item is passed, so a failure before any item
    /// was found leaves it false.
    /// </summary>
    public static QueueLedgerPreparationResult Failed(string message, Data.WorkflowItem? item = null) => new(
        Success: false,
        HadLinkedWorkflowItem: item is not null,
        MutatedLedger: false,
        OriginalItem: item,
        PreparedItem: null,
        ErrorMessage: message);
}
