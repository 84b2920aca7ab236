/*
 * Carries a process node's normalized resource references together with their resolution facts.
 * The shared Empty instance has no references and a resolution scoped to definition.
 */
namespace Talletix.Semantics.Processes;

/// <summary>
/// Normalized native declarations shared by a workspace node and its definition diagnostics.
/// The contract role preserves qualified contract identity; the resource view carries catalog IDs.
/// </summary>
public sealed record ProcessResourceVocabulary
{
    /// <summary>
    /// Empty is one shared instance, and its properties are init-only. Variants are derived with a
    /// with-expression, not by changing it.
    /// </summary>
    public static ProcessResourceVocabulary Empty { get; } = new();

    public IReadOnlyList<ProcessResourceReference> References { get; init; } = [];

    /// <summary>
    /// The default copies ProcessResourceResolutionFacts.Empty with Scope set to Definition. A
    /// vocabulary built without explicit facts therefore reports definition scope, whatever scope
    /// Empty itself carries.
    /// </summary>
    public ProcessResourceResolutionFacts Resolution { get; init; } =
        ProcessResourceResolutionFacts.Empty with
        {
            Scope = ProcessResourceResolutionScopes.Definition
        };
}

/// <summary>
/// Some roles share strings with ProcessResourceKinds, such as human-task and module-group, so role
/// and kind values cannot be told apart by text alone.
/// </summary>
public static class ProcessResourceRoles
{
    public const string ExecutionWorkflow = "execution-workflow";
    public const string GeneratedFromExtractor = "generated-from-extractor";
    public const string Generator = "generator";
    public const string HumanTask = "human-task";
    public const string LedgerWorkflow = "ledger-workflow";
    public const string ModuleGroup = "module-group";
    public const string Operation = "operation";
    public const string PipelineDefinition = "pipeline-definition";
    public const string StageDestination = "stage-destination";
    public const string StageExtractor = "stage-extractor";
    public const string StageInputContract = "stage-input-contract";
    public const string StageMapper = "stage-mapper";
    public const string StageOutputContract = "stage-output-contract";
    public const string StageValidationGate = "stage-validation-gate";
    public const string Template = "template";
}
