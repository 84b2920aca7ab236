/*
 * Immutable positional records that carry the pieces of one pipeline execution result: the
 * envelope's identifying fields, the validation outcome, a destination write result, an error, and
 * item limits.
 */
using System.Text.Json.Serialization;

namespace Talletix.Data;

public sealed record PipelineExecutionEnvelopeSummary(
    string TenantId,
    string SyncId,
    string SourceKind,
    string ResourceId,
    string ConfigHash,
    string DestinationId,
    string Checksum);

public sealed record PipelineExecutionValidationSummary(
    bool EnvelopeValid,
    bool ContractValid,
    string Classification,
    string Reason);

/// <summary>
/// The five trailing nullable parameters default to null, so callers may supply only the fields
/// that apply to a given write.
/// </summary>
public sealed record PipelineExecutionDestinationWriteSummary(
    string Kind,
    string Collection,
    string Key,
    bool Written,
    string Error,
    string? DestinationId = null,
    string? QueueName = null,
    string? WorkflowName = null,
    string? WorkflowRunId = null,
    string? WorkflowStage = null);

public sealed record PipelineExecutionErrorSummary(
    string Class,
    string Message);

/// <summary>
/// These limits are plain ints that the record stores as given, without rejecting zero or negative
/// values.
/// </summary>
public sealed record PipelineExecutionBounds(
    int MaxExtractorItems,
    int MaxEnqueueItems,
    int MaxFailureRecords,
    int MaxReturnedItemSummaries);
