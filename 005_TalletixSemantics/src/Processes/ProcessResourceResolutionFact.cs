/*
 * Two closed vocabularies: where a resource declaration came from, and whether a resolution
 * belongs to definition or runtime scope.
 */
namespace Talletix.Semantics.Processes;

public static class ProcessResourceDefinitionSources
{
    public const string PipelinePreflight = "pipeline-preflight";
    public const string WorkflowMap = "workflow-map";
}

public static class ProcessResourceResolutionScopes
{
    public const string Definition = "definition";
    public const string Runtime = "runtime";
}
