/*
 * Turns workflow ledger records and operation results into anonymous objects for JSON replies,
 * with camelCase property names, timestamps as UTC ISO-8601 round-trip strings, and each stored
 * metadata string parsed back into JSON. SerializeObject writes such a shape as JSON, and
 * SerializeError wraps a message in an object with a single error property. The class also parses
 * optional date/time arguments, treating blank input as absent and converting parsed values to
 * UTC.
 */
using Talletix.Data;

namespace Talletix.Mcp;

internal static class WorkflowLedgerMcpFormatter
{
    public static string SerializeError(string message)
        => System.Text.Json.JsonSerializer.Serialize(new { error = message });

    public static string SerializeObject(object value)
        => System.Text.Json.JsonSerializer.Serialize(value);

    public static object Run(WorkflowRun run) => new
    {
        id = run.Id,
        workflowName = run.WorkflowName,
        status = run.Status,
        source = run.Source,
        startedAtUtc = ToIso(run.StartedAt),
        finishedAtUtc = ToIso(run.FinishedAt),
        lastError = run.LastError,
        metadata = ParseMetadata(run.MetadataJson)
    };

    public static object Item(WorkflowItem item) => new
    {
        id = item.Id,
        workflowName = item.WorkflowName,
        itemKey = item.ItemKey,
        itemType = item.ItemType,
        runId = item.RunId,
        stage = item.Stage,
        state = item.State,
        priority = item.Priority,
        attemptCount = item.AttemptCount,
        maxAttempts = item.MaxAttempts,
        nextRetryAtUtc = ToIso(item.NextRetryAt),
        leaseOwner = item.LeaseOwner,
        leaseExpiresAtUtc = ToIso(item.LeaseExpiresAt),
        lastError = item.LastError,
        lastErrorType = item.LastErrorType,
        createdAtUtc = ToIso(item.CreatedAt),
        updatedAtUtc = ToIso(item.UpdatedAt),
        metadata = ParseMetadata(item.MetadataJson)
    };

    public static object Event(WorkflowEvent evt) => new
    {
        id = evt.Id,
        runId = evt.RunId,
        itemId = evt.ItemId,
        eventType = evt.EventType,
        stage = evt.Stage,
        state = evt.State,
        message = evt.Message,
        error = evt.Error,
        idempotencyKey = evt.IdempotencyKey,
        createdAtUtc = ToIso(evt.CreatedAt),
        metadata = ParseMetadata(evt.MetadataJson)
    };

    public static object Artifact(WorkflowArtifact artifact) => new
    {
        id = artifact.Id,
        itemId = artifact.ItemId,
        eventId = artifact.EventId,
        artifactKind = artifact.ArtifactKind,
        artifactRef = artifact.ArtifactRef,
        role = artifact.Role,
        createdAtUtc = ToIso(artifact.CreatedAt),
        metadata = ParseMetadata(artifact.MetadataJson)
    };

    /// <summary>
    /// Each affected item uses the same shape as Item, and each error is flattened to its id, key,
    /// workflow name and message; both are materialized as arrays, so they serialize as JSON lists.
    /// </summary>
    public static object BulkMutationResult(WorkflowBulkMutationResult result) => new
    {
        requested = result.Requested,
        matched = result.Matched,
        succeeded = result.Succeeded,
        failed = result.Failed,
        items = result.Items.Select(Item).ToArray(),
        errors = result.Errors.Select(error => new
        {
            itemId = error.ItemId,
            itemKey = error.ItemKey,
            workflowName = error.WorkflowName,
            error = error.Error
        }).ToArray()
    };

    public static object RetentionResult(WorkflowLedgerRetentionResult result) => new
    {
        runsDeleted = result.RunsDeleted,
        itemsDeleted = result.ItemsDeleted,
        eventsDeleted = result.EventsDeleted,
        artifactsDeleted = result.ArtifactsDeleted,
        vacuumed = result.Vacuumed,
        dryRun = result.DryRun
    };

    /// <summary>
    /// errors carries only the failure count, while errorMessages carries the messages themselves.
    /// </summary>
    public static object ImportResult(WorkflowLedgerImportResult result) => new
    {
        runsInserted = result.RunsInserted,
        runsSkipped = result.RunsSkipped,
        itemsInserted = result.ItemsInserted,
        itemsSkipped = result.ItemsSkipped,
        eventsInserted = result.EventsInserted,
        eventsSkipped = result.EventsSkipped,
        artifactsInserted = result.ArtifactsInserted,
        artifactsSkipped = result.ArtifactsSkipped,
        errors = result.FailedCount,
        errorMessages = result.Errors
    };

    /// <summary>
    /// nameof yields "retryReadyAt", so a bad value produces the error "retryReadyAt must be an
    /// ISO-8601 date/time string".
    /// </summary>
    public static bool TryParseRetryReadyAt(string? value, out System.DateTime? retryReadyAt, out string? error)
        => TryParseDateTime(value, nameof(retryReadyAt), out retryReadyAt, out error);

    /// <summary>
    /// Blank or null input is not an error: it returns true with a null dateTime, meaning no value
    /// was given. RoundtripKind keeps the kind implied by the text, so a trailing Z or an offset
    /// gives a moment that ToUniversalTime converts to UTC, while text with no zone is treated as
    /// local time by that conversion.
    /// </summary>
    public static bool TryParseDateTime(string? value, string parameterName, out System.DateTime? dateTime, out string? error)
    {
        dateTime = null;
        error = null;
        if (string.IsNullOrWhiteSpace(value))
            return true;

        if (System.DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
        {
            dateTime = parsed.ToUniversalTime();
            return true;
        }

        error = parameterName + " must be an ISO-8601 date/time string";
        return false;
    }

    /// <summary>
    /// Blank metadata becomes null, and text that is not valid JSON is returned as the raw string,
    /// so the output still carries it instead of failing the whole response.
    /// </summary>
    private static object? ParseMetadata(string? metadataJson)
    {
        if (string.IsNullOrWhiteSpace(metadataJson))
            return null;
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(metadataJson);
        }
        catch
        {
            return metadataJson;
        }
    }

    /// <summary>
    /// The "o" format gives the round-trip pattern, ending in Z after the UTC conversion; a
    /// DateTime of Unspecified kind is treated as local time before it is converted.
    /// </summary>
    private static string ToIso(System.DateTime value) => value.ToUniversalTime().ToString("o");
    /// <summary>
    /// A missing value stays null, so the JSON field is null rather than a default date.
    /// </summary>
    private static string? ToIso(System.DateTime? value) => value == null ? null : ToIso(value.Value);
}
