using Talletix.Semantics.Results;

namespace Talletix.Data;

/// <summary>
/// Converts capture-ledger rows into the projection read input without importing delivery cursors as result truth.
/// </summary>
public static class CapturedResultProjectionAdapter
{
    /// <summary>
    /// Projects one ledger row into immutable recovery candidates using only durable capture facts.
    /// </summary>
    public static CapturedResultProjectionInput ToProjectionInput(this CapturedResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Arguments are positional, so their order must match the input constructor exactly; two
        // same-typed fields swapped would still compile.
        return new(
            result.ResultId,
            result.IdempotencyKey,
            ToDateTimeOffset(result.CreatedAt),
            ToDateTimeOffset(result.UpdatedAt),
            result.Status,
            result.SourceKind,
            result.TaskId,
            result.ToolName,
            result.ScriptPath,
            result.QueueName,
            result.QueueItemKey,
            result.WorkflowName,
            result.RunId,
            result.LedgerItemId,
            result.Stage,
            result.State,
            result.Attempt,
            result.PayloadJson,
            result.PayloadTooLarge,
            result.PayloadBytes,
            result.PayloadRef,
            result.ErrorJson,
            result.SourceMetadataJson);
    }

    /// <summary>
    /// Unspecified kinds are read as UTC with a zero offset rather than local time; Local and Utc
    /// values are normalized to UTC, so 10:00 Local at +02:00 becomes 08:00 +00:00.
    /// </summary>
    private static DateTimeOffset ToDateTimeOffset(DateTime value)
        => value.Kind is DateTimeKind.Unspecified
            ? new(value, TimeSpan.Zero)
            : new DateTimeOffset(value.ToUniversalTime());
}
