/*
 * Immutable description of one monitored target: its identity, source, declared and resolved
 * implementation paths with safety and existence flags, execution limits, signal keys, policy,
 * tags and its own issues.
 */
namespace Talletix.Data;

public sealed record SourceMonitorRecord(
    string Id,
    string Label,
    string SourcePath,
    string Profile,
    string? Description,
    ExtractorSourceMetadata Source,
    string ImplementationKind,
    string? ImplementationPath,
    string? ImplementationExport,
    string? Language,
    string? ResolvedImplementationPath,
    bool ImplementationPathIsSafe,
    bool ImplementationPathExists,
    string ExecutionFamily,
    int TimeoutMs,
    int MaxEvidenceBytes,
    int MaxSignals,
    IReadOnlyList<string> SignalKeys,
    MonitoringPolicy MonitoringPolicy,
    IReadOnlyList<string> Tags,
    IReadOnlyList<SourceMonitorIssue> Issues);
