using System.Text.Json;

namespace Talletix.Data;

/// <summary>
/// One pipeline finding, located by pipeline, stage, field and schema path where known.
/// </summary>
public sealed record PipelineDiagnostic(
    PipelineDiagnosticSeverity Severity,
    string Message,
    string? PipelineId = null,
    string? StageId = null,
    string? Field = null,
    string? SchemaPath = null);

public sealed record PipelineDiagnosticsSummary(int ErrorCount, int WarningCount, int InfoCount, bool HasErrors);

public sealed record PipelineMapperDiagnostic(
    PipelineDiagnosticSeverity Severity,
    string Message,
    string? PipelineId = null,
    string? StageId = null,
    string? Field = null,
    string? SchemaPath = null);

public sealed record PipelineMapperDiagnosticsSummary(int ErrorCount, int WarningCount, int InfoCount, bool HasErrors);

public sealed record PipelineMapperRuleSummary(string Target, string? Source, string Kind, bool Supported);

/// <summary>
/// A saved mapper of one pipeline stage and whether its contracts make it usable.
/// </summary>
public sealed record PipelineMapperSummary(
    string Id,
    string PipelineId,
    string StageId,
    string Label,
    string? Description,
    string? WorkflowName,
    string PipelineStatus,
    string Mode,
    int Version,
    ExtractorContractEndpointSummary? InputEndpoint,
    ExtractorContractEndpointSummary? OutputEndpoint,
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

public sealed record PipelineValidationGateDiagnostic(
    PipelineValidationGateDiagnosticSeverity Severity,
    string Message,
    string? PipelineId = null,
    string? StageId = null,
    string? Field = null,
    string? SchemaPath = null);

public sealed record PipelineValidationGateDiagnosticsSummary(int ErrorCount, int WarningCount, bool HasErrors);

public sealed record PipelineValidationGateSchemaSummary(string? SchemaPath, bool Exists, bool Valid, string? Type);

public sealed record PipelineValidationGateRuleSummary(int RuleCount, int SupportedRuleCount, int UnsupportedRuleCount, IReadOnlyList<string> RequiredFields);

/// <summary>
/// A capability or policy category a stage needs before it may run.
/// </summary>
public sealed record PipelineRequirement(string StageId, string Kind, string Name, string Message);

public sealed record PipelineSecretRequirement(string StageId, string Name, string? Alias, string? Purpose, bool Required, string Message);

/// <summary>
/// What a destination stage would change if the pipeline ran.
/// </summary>
public sealed record PipelineExpectedMutation(
    string StageId,
    string? DestinationId,
    string? Kind,
    string? Target,
    string? SchemaPath,
    string Description,
    DestinationContractSummary? Destination);

/// <summary>
/// Whether queue/ledger handoff of an execution finished, and if it needs reconciliation.
/// </summary>
public sealed record PipelineExecutionHandoffSummary(
    string Status,
    bool Complete,
    bool RequiresReconciliation,
    DateTimeOffset? FinishedAt,
    PipelineExecutionCounts? Counts,
    string? Reason);

/// <summary>
/// One item an execution handed downstream (or failed to).
/// </summary>
public sealed record PipelineExecutionItemSummary(string? ItemKey, string? QueueName, string? LedgerItemId, string Status, string? Reason);

public enum DestinationDiagnosticSeverity
{
    Info = 0,
    Warning,
    Error
}

public sealed record DestinationDiagnostic(
    DestinationDiagnosticSeverity Severity,
    string Message,
    string? DestinationId = null,
    string? Field = null);

/// <summary>
/// The <c>destinations.json</c> document as read: its version and raw destination entries.
/// </summary>
public sealed record DestinationManifest(int Version, IReadOnlyList<JsonElement> Destinations);

/// <summary>
/// The write a destination performs: its kind (queue, store, ...) and how items are keyed, grouped
/// and staged in the workflow ledger.
/// </summary>
public sealed record DestinationMutationContract(
    string Kind,
    string? Description,
    string? Key,
    string? ItemKey,
    string? ItemKeyTemplate,
    string? DedupeKey,
    string? QueueGroup,
    string? WorkflowStage);

public sealed record DestinationSecretRequirement(string Name, string? Alias, string? Purpose, bool Required);

public sealed record DestinationAvailability(bool Available, string? Reason);

public sealed record DestinationContractSummary(
    string Id,
    string Kind,
    string Label,
    string? Description,
    string WorkflowName,
    string Status,
    IReadOnlyList<string> Tags,
    string? Target,
    DestinationInputContract? Input,
    DestinationMutationContract? Mutation,
    IReadOnlyList<string> RequiredCapabilities,
    IReadOnlyList<string> RequiredPolicyCategories,
    IReadOnlyList<DestinationSecretRequirement> RequiredSecrets,
    ExtractorContractEndpointSummary? InputEndpoint,
    bool PipelineReady,
    DestinationAvailability Availability,
    IReadOnlyList<DestinationDiagnostic> Diagnostics);
