/*
 * One diagnostic raised against a mapper sample; Path and Field are null when omitted.
 */
using Talletix.Semantics.Pipelines;

namespace Talletix.Data;

public sealed record PipelineMapperSampleDiagnostic(
    PipelineDiagnosticSeverity Severity,
    string RuleId,
    string Message,
    string Path = null,
    string Field = null);
