/*
 * Holds the outcome of loading an extractor descriptor manifest (its path, whether it exists, the
 * parsed manifest, extractors and issues), and derives severity counts from the issues.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ExtractorDescriptorManifest = Talletix.Semantics.Extractors.ExtractorDescriptorManifest;

namespace Talletix.Data;

public sealed record ExtractorDescriptorLoadResult(
    string ManifestPath,
    bool Exists,
    ExtractorDescriptorManifest Manifest,
    IReadOnlyList<ExtractorDescriptorRecord> Extractors,
    IReadOnlyList<ExtractorDescriptorIssue> Issues)
{
    /// <summary>
    /// Recounts Issues on every read, so two errors among three issues give 2.
    /// </summary>
    public int ErrorCount => Issues.Count(issue => issue.Severity == ExtractorDescriptorIssueSeverity.Error);
    public int WarningCount => Issues.Count(issue => issue.Severity == ExtractorDescriptorIssueSeverity.Warning);
    /// <summary>
    /// True when at least one issue has Error severity.
    /// </summary>
    public bool HasErrors => ErrorCount > 0;
}
