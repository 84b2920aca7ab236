namespace Talletix.Data;

/// <summary>
/// Stores the most recent monitoring observation for one target.
/// </summary>
/// <param name="TargetId">Stable monitoring target identifier.</param>
/// <param name="ObservationId">Latest monitoring observation identifier.</param>
/// <param name="ObservedAt">Observation sampling timestamp from UTC.</param>
/// <param name="ConsecutiveFailureCount">Consecutive non-passed observations.</param>
/// <param name="UpdatedAt">Latest-index update timestamp from UTC.</param>
/// <param name="Observation">Complete latest observation payload.</param>
public sealed record MonitoringLatestRecord(
    string TargetId,
    string ObservationId,
    DateTimeOffset ObservedAt,
    int ConsecutiveFailureCount,
    DateTimeOffset UpdatedAt,
    MonitoringObservationRecord Observation);
