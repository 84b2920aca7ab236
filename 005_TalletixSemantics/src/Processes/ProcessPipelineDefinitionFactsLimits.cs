namespace Talletix.Semantics.Processes;

/// <summary>
/// Strict revision-scoped definition-preflight input. The completed set is validated as a whole
/// before a workspace node can display definition diagnostics.
/// </summary>
public static class ProcessPipelineDefinitionFactsLimits
{
    public const int MaximumPipelines = 1000;
    public const int MaximumStages = 100;
    public const int MaximumTotalStages = 10000;
    public const int MaximumIdLength = 256;
    /// <summary>
    /// 544 leaves room for a qualified contract id, longer than the 256-character plain id limit.
    /// </summary>
    public const int MaximumContractIdLength = 544;
    public const int MaximumLabelLength = 256;
    public const int MaximumKindLength = 64;
}
