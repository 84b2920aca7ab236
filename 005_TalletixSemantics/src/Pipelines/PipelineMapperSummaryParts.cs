namespace Talletix.Semantics.Pipelines;

/// <summary>One mapper rule as displayed: target field, source path, value type, and whether it can run.</summary>
public sealed record PipelineMapperRuleSummary(
    string To,
    string? From,
    string Type,
    bool Required,
    bool Supported);

/// <summary>One finding about a saved mapper; PipelineId and StageId are null when the finding is not tied to them.</summary>
public sealed record PipelineMapperDiagnostic(
    PipelineDiagnosticSeverity Severity,
    string Message,
    string? PipelineId,
    string? StageId,
    string Field,
    string? SchemaPath = null);

/// <summary>Counts of mapper diagnostics by severity; HasErrors is true for one or more errors.</summary>
public sealed record PipelineMapperDiagnosticsSummary(int ErrorCount, int WarningCount, int InfoCount, bool HasErrors);
