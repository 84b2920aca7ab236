/*
 * Describes one problem with a severity, a message, and an optional target, field or path.
 */
namespace Talletix.Data;

public sealed record SourceMonitorIssue(
    SourceMonitorIssueSeverity Severity,
    string Message,
    string? TargetId = null,
    int? TargetIndex = null,
    string? Field = null,
    string? SourcePath = null);
