namespace Talletix.Data;

/// <summary>
/// Describes a monitoring target authoring diagnostic.
/// </summary>
/// <param name="Severity">The diagnostic severity.</param>
/// <param name="Message">The diagnostic message.</param>
/// <param name="TargetId">The monitoring target identifier, when known.</param>
/// <param name="TargetKind">The target kind, when known.</param>
/// <param name="Field">The target field associated with the diagnostic, when known.</param>
/// <param name="SourcePath">The path to the source file, when known.</param>
public sealed record MonitoringTargetDiagnostic(
	MonitoringTargetDiagnosticSeverity Severity,
	string Message,
	string? TargetId = null,
	string? TargetKind = null,
	string? Field = null,
	string? SourcePath = null);
