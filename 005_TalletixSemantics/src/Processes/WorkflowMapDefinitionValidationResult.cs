/*
 * Bundles workflow map system definitions with the validation issues found for them.
 */
namespace Talletix.Semantics.Processes;

public sealed record WorkflowMapDefinitionValidationResult(
    IReadOnlyList<WorkflowMapSystemDefinition> Systems,
    IReadOnlyList<WorkflowMapIssue> Issues)
{
    /// <summary>
    /// Only issues with Error severity count, so an empty Issues list gives false.
    /// </summary>
    public bool HasErrors => Issues.Any(issue => issue.Severity == WorkflowMapIssueSeverity.Error);
}
