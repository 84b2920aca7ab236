using Talletix.Semantics.Extractors;

namespace Talletix.Semantics.Destinations;

/// <summary>
/// A destination (queue, store, index, export or sink) as a pipeline sees it: what it accepts, the
/// mutation it performs on its target, what it requires, and whether it may be used now.
/// </summary>
public sealed record DestinationContractSummary(
    string Id,
    string Kind,
    string Label,
    string? Description,
    string WorkflowName,
    string Status,
    IReadOnlyList<string> Tags,
    string? Target,
    DestinationInputContract Input,
    ExtractorContractEndpointSummary InputEndpoint,
    DestinationMutationContract Mutation,
    IReadOnlyList<string> RequiredCapabilities,
    IReadOnlyList<string> RequiredPolicyCategories,
    IReadOnlyList<DestinationSecretRequirement> RequiredSecrets,
    bool PipelineReady,
    DestinationAvailabilitySummary Availability);

/// <summary>The typed input a destination accepts.</summary>
public sealed record DestinationInputContract(
    string? SchemaPath,
    string? Type,
    string? ItemType,
    string? CollectionType,
    IReadOnlyList<string> RequiredFields,
    IReadOnlyList<string> Aliases,
    bool HasInlineSchema);

/// <summary>
/// The mutation a destination performs: its kind, how items are keyed and de-duplicated, and the
/// workflow stage and queue group items land in.
/// </summary>
public sealed record DestinationMutationContract(
    string Kind,
    string? Description,
    string? WorkflowStage,
    string? Key,
    string? DedupeKey,
    string? ItemKey,
    string? ItemKeyTemplate,
    string? QueueGroup);

/// <summary>Secret metadata a destination needs; only the name and alias, never a value.</summary>
public sealed record DestinationSecretRequirement(string Name, string? Alias, string? Purpose, bool Required);

/// <summary>Whether a destination can be used now, and why not when it cannot.</summary>
public sealed record DestinationAvailabilitySummary(bool Available, string? Reason);
