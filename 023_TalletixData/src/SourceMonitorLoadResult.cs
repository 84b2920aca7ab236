/*
 * Holds the outcome of loading a manifest path: whether it exists, the manifest (which may be
 * null), the targets and the issues.
 */
namespace Talletix.Data;

public sealed record SourceMonitorLoadResult(
    string ManifestPath,
    bool Exists,
    SourceMonitorManifest? Manifest,
    IReadOnlyList<SourceMonitorRecord> Targets,
    IReadOnlyList<SourceMonitorIssue> Issues)
{
    /// <summary>
    /// Both counts rescan Issues on every access, and HasErrors looks only at Error entries, so
    /// warnings alone leave it false.
    /// </summary>
    public int ErrorCount => Issues.Count(issue => issue.Severity == SourceMonitorIssueSeverity.Error);

    public int WarningCount => Issues.Count(issue => issue.Severity == SourceMonitorIssueSeverity.Warning);

    public bool HasErrors => ErrorCount > 0;
}
