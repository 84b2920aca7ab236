namespace Talletix.Semantics.Extractors;

/// <summary>
/// An extractor's data contract as a pipeline sees it: its input and output endpoints and whether
/// it may run inside a pipeline.
/// </summary>
public sealed record ExtractorContractSummary(
    string Id,
    string Label,
    string? Description,
    string? WorkflowName,
    string? WorkerQueueName,
    string? Maturity,
    bool Certifiable,
    ExtractorContractEndpointSummary? InputEndpoint,
    ExtractorContractEndpointSummary? OutputEndpoint,
    bool PipelineReady,
    int ErrorCount);

/// <summary>
/// One side (input or output) of an extractor's or stage's data contract.
/// </summary>
public sealed record ExtractorContractEndpointSummary(
    string? ExtractorId,
    string Role,
    string? SchemaPath,
    string? Type,
    string? ItemType,
    string? CollectionType,
    IReadOnlyList<string> Aliases,
    bool SchemaValid);
