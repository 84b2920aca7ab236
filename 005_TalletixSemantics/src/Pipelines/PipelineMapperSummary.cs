using Talletix.Semantics.Extractors;

namespace Talletix.Semantics.Pipelines;

/// <summary>
/// Display-safe summary of a saved pipeline mapper.
/// </summary>
/// <param name="Id">
/// Stable mapper identifier.
/// </param>
/// <param name="PipelineId">
/// Pipeline identifier that owns the mapper.
/// </param>
/// <param name="StageId">
/// Pipeline stage identifier that owns the mapper.
/// </param>
/// <param name="Label">
/// Display label.
/// </param>
/// <param name="Description">
/// Optional display description.
/// </param>
/// <param name="WorkflowName">
/// Optional workflow association.
/// </param>
/// <param name="PipelineStatus">
/// Declared pipeline status associated with the mapper.
/// </param>
/// <param name="Mode">
/// Saved-only, contract-backed, or pipeline-ready.
/// </param>
/// <param name="Version">
/// Mapper content version.
/// </param>
/// <param name="InputEndpoint">
/// Input extractor contract endpoint metadata.
/// </param>
/// <param name="OutputEndpoint">
/// Output extractor contract endpoint metadata.
/// </param>
/// <param name="ContractBacked">
/// Whether the mapper is backed by valid endpoint contracts.
/// </param>
/// <param name="PipelineReady">
/// Whether the mapper is explicitly marked ready for this pipeline stage.
/// </param>
/// <param name="MapperState">
/// Display-safe aggregated mapper state.
/// </param>
/// <param name="RuleCount">
/// Total number of rules.
/// </param>
/// <param name="SupportedRuleCount">
/// Number of supported rules.
/// </param>
/// <param name="UnsupportedRuleCount">
/// Number of unsupported rules.
/// </param>
/// <param name="RequiredFields">
/// Required saved fields for the saved-only mapper shape.
/// </param>
/// <param name="Rules">
/// Rule summaries.
/// </param>
/// <param name="ErrorCount">
/// Number of mapper diagnostics with error severity.
/// </param>
/// <param name="WarningCount">
/// Number of mapper diagnostics with warning severity.
/// </param>
/// <param name="Diagnostics">
/// Mapper diagnostics.
/// </param>
public sealed record PipelineMapperSummary(
    string Id,
    string PipelineId,
    string StageId,
    string Label,
    string Description,
    string WorkflowName,
    string PipelineStatus,
    string Mode,
    int Version,
    ExtractorContractEndpointSummary InputEndpoint,
    ExtractorContractEndpointSummary OutputEndpoint,
    bool ContractBacked,
    bool PipelineReady,
    string MapperState,
    int RuleCount,
    int SupportedRuleCount,
    int UnsupportedRuleCount,
    IReadOnlyList<string> RequiredFields,
    IReadOnlyList<PipelineMapperRuleSummary> Rules,
    int ErrorCount,
    int WarningCount,
    IReadOnlyList<PipelineMapperDiagnostic> Diagnostics);
