/*
 * Defines immutable telemetry records: an envelope carrying event, node, workspace and run context
 * fields, and a wrapper that pairs one envelope with a long sequence number.
 */
using System;
using System.Collections.Generic;

namespace Talletix.Services;

/// <summary>
/// Positional record with value equality; properties typed string? and the Data dictionary may be
/// null.
/// </summary>
public sealed record OperationalTelemetryEnvelope(
    int SchemaVersion,
    string EventId,
    string EventType,
    string Category,
    string Severity,
    DateTimeOffset OccurredAt,
    DateTimeOffset GeneratedAt,
    string NodeId,
    string NodeName,
    string NodeRole,
    string MachineName,
    string HostMode,
    string ApplicationVersion,
    string? WorkspaceName,
    string? WorkspacePath,
    string? ActiveWorkflowName,
    string? RunId,
    string? TaskId,
    string? QueueName,
    string? QueueItemKey,
    string? ToolName,
    string? ResultId,
    string? Source,
    string Message,
    IReadOnlyDictionary<string, object?>? Data);

/// <summary>
/// Sequence is stored alongside the envelope, never inside it.
/// </summary>
public sealed record OperationalTelemetryBufferedEvent(
    long Sequence,
    OperationalTelemetryEnvelope Envelope);
