namespace Talletix.Semantics.Extractors;

public sealed record EnterpriseExtractorMonitoringQuery(string TenantId, string? WorkspaceId = null, int Take = EnterpriseExtractorMonitoringLimits.DefaultTake);

/// <summary>One extractor's monitoring state; DueState is one of MonitoringDueStates, ObservationBasis of MonitoringObservationBases.</summary>
public sealed record EnterpriseExtractorMonitoringItem(string WorkspaceId, string ExtractorId, string DueState, string ObservationBasis, DateTimeOffset? NextDueAt);

public sealed record EnterpriseExtractorMonitoringPage(IReadOnlyList<EnterpriseExtractorMonitoringItem> Items, bool Truncated);
