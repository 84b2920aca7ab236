namespace Talletix.Data;

/// <summary>
/// Stores one resumable monitoring campaign and its operator-controlled state.
/// </summary>
/// <param name="CampaignId">Stable monitoring campaign identifier.</param>
/// <param name="State">Current durable campaign state.</param>
/// <param name="PlanJson">Reviewed monitoring plan JSON.</param>
/// <param name="ConfirmationHash">Confirmation hash authorizing the execute state.</param>
/// <param name="IdempotencyKey">Stable local retry key when supplied.</param>
/// <param name="CancellationRequested">Indicates whether cleanup cancellation was requested.</param>
/// <param name="StartedAt">Campaign start timestamp from UTC.</param>
/// <param name="FinishedAt">Campaign terminal timestamp from UTC when complete.</param>
/// <param name="CreatedAt">Record creation timestamp from UTC.</param>
/// <param name="UpdatedAt">Record update timestamp from UTC.</param>
public sealed record MonitoringCampaignRecord(
    string CampaignId,
    string State,
    string PlanJson,
    string ConfirmationHash,
    string? IdempotencyKey,
    bool CancellationRequested,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
