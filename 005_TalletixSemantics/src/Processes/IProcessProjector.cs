namespace Talletix.Semantics.Processes;

/// <summary>
/// Builds a typed workspace-process view from the ONEmap-derived workflow state.
/// The projector owns identification and UX semantics; operational facts remain in the input state.
/// </summary>
public interface IProcessProjector
{
    /// <summary>
    /// The query and the definition facts are optional. Without facts, DefinitionFingerprint is
    /// left unset.
    /// </summary>
    ProcessProjection Project(
        WorkflowMapState state,
        ProcessProjectionQuery? query = null,
        ProcessProjectionDefinitionFacts? definitionFacts = null);
}
