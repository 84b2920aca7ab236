/*
 * Holds the bounds applied when reading workflow-map definitions, the two-level issue severity and
 * the closed issue-code vocabulary. The limits cover systems, pipelines and module groups, their
 * item counts, the number of collected issues and the lengths of text fields. The issue codes name
 * manifest path, read, JSON, root, version and systems failures. They also name invalid
 * definitions, truncated diagnostics, and missing workflows, ledger workflows, operations, module
 * groups and module workflows.
 */
namespace Talletix.Semantics.Processes;

/// <summary>
/// Reads immutable definition inventory and preserves publisher-owned relationship/module detail.
/// Relationship detail is optional because some legitimate artifacts describe a workflow without one.
/// </summary>
public static class WorkflowMapDefinitionLimits
{
    public const int MaximumSystems = 100;
    public const int MaximumPipelines = 1000;
    public const int MaximumModuleGroups = 1000;
    /// <summary>
    /// With 1000 pipelines of 512 items each, a definition at its bounds could hold 512000 pipeline
    /// items.
    /// </summary>
    public const int MaximumItemsPerPipeline = 512;
    public const int MaximumItemsPerModuleGroup = 512;
    public const int MaximumIssues = 100;
    public const int MaximumTitleLength = 256;
    public const int MaximumDescriptionLength = 2048;
    public const int MaximumRoleLength = 128;
    public const int MaximumPipelineReferenceLength = 256;
    public const int MaximumPatternLength = 256;
    public const int MaximumHandoffDescriptionLength = 1024;
}

/// <summary>
/// Stable design-wide workflow-relationship issues (closed vocabulary at <see cref="WorkflowMapIssueCodes"/>).
/// </summary>
public enum WorkflowMapIssueSeverity
{
    /// <summary>
    /// Warning is the zero value, so a default severity is Warning, not Error.
    /// </summary>
    Warning = 0,
    Error
}

public static class WorkflowMapIssueCodes
{
    /// <summary>
    /// Unspecified maps to the string workflow-map-issue, not to a word matching its name.
    /// </summary>
    public const string Unspecified = "workflow-map-issue";
    public const string DefinitionInvalid = "definition-invalid";
    public const string DefinitionDiagnosticsTruncated = "definition-diagnostics-truncated";
    public const string ManifestPathInvalid = "manifest-path-invalid";
    public const string ManifestReadFailed = "manifest-read-failed";
    public const string ManifestJsonInvalid = "manifest-json-invalid";
    public const string ManifestRootInvalid = "manifest-root-invalid";
    public const string ManifestVersionInvalid = "manifest-version-invalid";
    public const string ManifestSystemsInvalid = "manifest-systems-invalid";
    public const string WorkflowMissing = "workflow-missing";
    public const string LedgerWorkflowMissing = "ledger-workflow-missing";
    public const string OperationMissing = "operation-missing";
    public const string ModuleGroupMissing = "module-group-missing";
    public const string ModuleWorkflowMissing = "module-workflow-missing";
    public const string ModuleGroupNoMatches = "module-group-no-matches";
}
