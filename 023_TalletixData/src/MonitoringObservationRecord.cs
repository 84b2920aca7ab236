/*
 * Holds one monitoring observation as an immutable positional record; nullable members let missing
 * results, errors or timings stay distinct from zero or empty values.
 */
using System;

namespace Talletix.Data;

/// <summary>
/// Equality compares every positional value, and any change needs a copy made with a with
/// expression.
/// </summary>
public sealed record MonitoringObservationRecord(
    string ObservationId,
    string CampaignId,
    string TargetId,
    string TargetKind,
    string Mode,
    string State,
    string Status,
    string HealthState,
    string? Fingerprint,
    string? PreviousFingerprint,
    string? SourceUrl,
    string? FinalUrl,
    string? Platform,
    int? ItemCount,
    bool? TraversalComplete,
    string SignalsJson,
    string ChangedSignalsJson,
    string EvidenceJson,
    string PolicyJson,
    string? ErrorClass,
    string? ErrorMessage,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    DateTimeOffset ObservedAt,
    long? DurationMs,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
