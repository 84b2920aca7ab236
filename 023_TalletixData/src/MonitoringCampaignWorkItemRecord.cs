namespace Talletix.Data;

/// <summary>Persisted live/execution state for one campaign target.</summary>
public sealed record MonitoringCampaignWorkItemRecord(
    string CampaignId,
    string TargetId,
    string TargetKind,
    int Ordinal,
    string ExecutionFamily,
    string State,
    int Attempt,
    string PlanItemJson,
    string StatusJson,
    string? ObservationId,
    string? CertificationRunId,
    string? TaskId,
    string? TabId,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>Create or update values for campaign work item state.</summary>
public sealed record MonitoringCampaignWorkItemUpsert
{
    /// <summary>Parent monitoring campaign identifier.</summary>
    public required string CampaignId { get; init; }
    /// <summary>Certification target identifier.</summary>
    public required string TargetId { get; init; }
    /// <summary>Certification target kind.</summary>
    public required string TargetKind { get; init; }
    /// <summary>Zero-based or one-based target ordinal selected by Machine.</summary>
    public required int Ordinal { get; init; }
    /// <summary>Execution family name.</summary>
    public required string ExecutionFamily { get; init; }
    /// <summary>Current work-item state.</summary>
    public required string State { get; init; }
    /// <summary>Current attempt number.</summary>
    public int Attempt { get; init; }
    /// <summary>Serialized selected plan item.</summary>
    public required string PlanItemJson { get; init; }
    /// <summary>Serialized target status.</summary>
    public required string StatusJson { get; init; }
    /// <summary>Optional observation identifier.</summary>
    public string? ObservationId { get; init; }
    /// <summary>Optional certification run identifier.</summary>
    public string? CertificationRunId { get; init; }
    /// <summary>Optional Wizard task identifier.</summary>
    public string? TaskId { get; init; }
    /// <summary>Optional browser tab identifier.</summary>
    public string? TabId { get; init; }
    /// <summary>Optional attempt start timestamp.</summary>
    public DateTimeOffset? StartedAt { get; init; }
    /// <summary>Optional attempt finish timestamp.</summary>
    public DateTimeOffset? FinishedAt { get; init; }
}
