namespace Talletix.Data;

/// <summary>
/// How much operations history CompactHistory keeps; every count must be at least 1.
/// </summary>
public sealed record OperationsRetentionPolicy
{
    public static OperationsRetentionPolicy Default { get; } = new();

    public int RoutineResultsPerIdentity { get; init; } = 20;
    public int ComparableCoverageResultsPerIdentity { get; init; } = 10;
    public int FailuresPerIdentity { get; init; } = 10;
    public TimeSpan FailureWindow { get; init; } = TimeSpan.FromDays(30);
    public int RunDocumentsPerCollection { get; init; } = 100;
    public int TerminalCertificationBatches { get; init; } = 50;
    public int MonitoringObservationsPerTarget { get; init; } = 50;
    public int TerminalMonitoringCampaigns { get; init; } = 50;
    public int DismissedMonitoringFindingsPerTarget { get; init; } = 20;
}

/// <summary>
/// Counts of what was removed, or with Applied false what would be.
/// </summary>
public sealed record OperationsRetentionResult(
    bool Applied,
    DateTimeOffset EvaluatedAt,
    int DocumentsDeleted,
    int StatsDeleted,
    int CertificationBatchesDeleted,
    int CertificationChildRowsDeleted,
    int PinnedDocuments,
    int MonitoringObservationsDeleted,
    int MonitoringCampaignsDeleted,
    int MonitoringCampaignChildRowsDeleted,
    int MonitoringFindingsDeleted);

/// <summary>
/// Where a history policy value came from: kind (built-in, request, extractor), its id and the
/// file it was read from, if any.
/// </summary>
public sealed record ExtractorHistoryPolicySource(string Kind, string Id, string? Path);

/// <summary>
/// The thresholds anomaly detection applies to an extractor's run history: a baseline of the last
/// BaselineWindow healthy runs (at least MinHealthyRuns), and percent changes of the latest item
/// count against it that must also move at least the MinItems count.
/// </summary>
public sealed record ExtractorHistoryPolicy
{
    public static ExtractorHistoryPolicy BuiltIn { get; } = new();

    public int BaselineWindow { get; init; } = 10;
    public int MinHealthyRuns { get; init; } = 3;
    public bool RequireTraversalComplete { get; init; } = true;
    public double DropWarningPercent { get; init; } = 50;
    public int DropWarningMinItems { get; init; } = 10;
    public double DropErrorPercent { get; init; } = 80;
    public int DropErrorMinItems { get; init; } = 10;
    public double SpikeWarningPercent { get; init; } = 100;
    public int SpikeWarningMinItems { get; init; } = 10;
    public IReadOnlyList<ExtractorHistoryPolicySource> Sources { get; init; } = [new("built-in", "default", null)];
    public IReadOnlyList<string> FallbackReasons { get; init; } = Array.Empty<string>();
}
