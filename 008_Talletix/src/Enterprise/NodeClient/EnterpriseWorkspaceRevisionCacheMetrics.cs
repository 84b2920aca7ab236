using System.Diagnostics.Metrics;

namespace Talletix.Enterprise.NodeClient;

/// <summary>
/// Counters and histograms for the workspace revision cache, shared by every instance through one
/// static meter. Listeners subscribe by MeterName, so renaming the meter or any instrument breaks
/// existing collection and dashboards.
/// </summary>
public static class EnterpriseWorkspaceRevisionCacheMetrics
{
    public const string MeterName = "Talletix.Enterprise.NodeClient.WorkspaceRevisionCache";
    private static readonly Meter Meter = new(MeterName, "1.0.0");
    /// <summary>
    /// Counters are internal so only this assembly records values; callers observe them through the
    /// meter.
    /// </summary>
    internal static readonly Counter<long> Hits = Meter.CreateCounter<long>("talletix.enterprise.workspace_revision.cache.hit");
    internal static readonly Counter<long> Misses = Meter.CreateCounter<long>("talletix.enterprise.workspace_revision.cache.miss");
    internal static readonly Counter<long> Transfers = Meter.CreateCounter<long>("talletix.enterprise.workspace_revision.transfer.completed");
    internal static readonly Counter<long> Resumes = Meter.CreateCounter<long>("talletix.enterprise.workspace_revision.transfer.resumed");
    internal static readonly Counter<long> Quarantined = Meter.CreateCounter<long>("talletix.enterprise.workspace_revision.cache.quarantined");
    internal static readonly Counter<long> Evicted = Meter.CreateCounter<long>("talletix.enterprise.workspace_revision.cache.evicted");
    /// <summary>
    /// Closure histograms use UCUM-style units: "{file}" and "{artifact}" are annotated counts,
    /// "By" is bytes.
    /// </summary>
    internal static readonly Histogram<long> ClosureFiles = Meter.CreateHistogram<long>("talletix.enterprise.workspace_revision.closure.files", "{file}");
    internal static readonly Histogram<long> ClosureBytes = Meter.CreateHistogram<long>("talletix.enterprise.workspace_revision.closure.bytes", "By");
    internal static readonly Histogram<long> ClosureArtifacts = Meter.CreateHistogram<long>("talletix.enterprise.workspace_revision.closure.artifacts", "{artifact}");
}
