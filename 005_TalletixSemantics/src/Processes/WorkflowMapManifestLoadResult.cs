/*
 * Bundles the result of loading a workflow map manifest: its path, whether it exists, the
 * manifest, its systems and the issues found.
 */
namespace Talletix.Semantics.Processes;

public sealed record WorkflowMapManifestLoadResult(
    string ManifestPath,
    bool Exists,
    WorkflowMapManifest Manifest,
    IReadOnlyList<WorkflowMapSystemDefinition> Systems,
    IReadOnlyList<WorkflowMapIssue> Issues)
{
    /// <summary>
    /// True when any issue has Error severity; other severities alone, or an empty list, give
    /// false.
    /// </summary>
    public bool HasErrors => Issues.Any(issue => issue.Severity == WorkflowMapIssueSeverity.Error);
}
