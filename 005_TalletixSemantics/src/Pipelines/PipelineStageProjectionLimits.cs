/*
 * Diagnostic defaults and ceilings for mapper and validation-gate projections, both 100 and 500,
 * plus the gate's three severity levels.
 */
namespace Talletix.Semantics.Pipelines;

public static class PipelineMapperProjectionLimits
{
    public const int DefaultDiagnostics = 100;
    public const int MaximumDiagnostics = 500;
}

public enum PipelineValidationGateDiagnosticSeverity
{
    Info = 0,
    Warning,
    Error
}

public static class PipelineValidationGateProjectionLimits
{
    public const int DefaultDiagnostics = 100;
    public const int MaximumDiagnostics = 500;
}
