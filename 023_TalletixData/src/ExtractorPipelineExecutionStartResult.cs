using System;

namespace Talletix.Data;

/// <summary>
/// Immutable start response for a pipeline run.
/// </summary>
public sealed record ExtractorPipelineExecutionStartResult(
    string RunId,
    string CertificationRunId,
    bool Started,
    string State,
    string Status,
    DateTimeOffset StartedAt,
    string PreviewHash,
    PipelineExecutionDestination Destination,
    ExtractorPipelineExecutionStatusResult Snapshot,
    bool Created = true,
    bool Reused = false,
    string? IdempotencyKey = null);
