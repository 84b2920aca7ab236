using System.Text.Json;
using Json.Schema;
using Talletix.Data;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.Pipelines;

namespace Talletix.Services;

/// <summary>
/// Projects the validator stages of the open workspace's pipelines.json into validation gates and
/// checks samples against their schema and "validation" rules. A gate's id is "pipelineId/stageId".
/// </summary>
public sealed class PipelineValidationGateService : IPipelineValidationGateService
{
    private readonly WorkspaceServiceManager _workspaceServices;
    private readonly PipelineManifestRepository _repository;

    public PipelineValidationGateService(WorkspaceServiceManager workspaceServices, PipelineManifestRepository? repository = null)
    {
        _workspaceServices = workspaceServices;
        _repository = repository ?? new PipelineManifestRepository();
    }

    public PipelineValidationGateReadResult ReadCurrentWorkspace(PipelineValidationGateReadOptions? options = null)
    {
        var (load, gates) = Project(options);
        var workspace = _workspaceServices.CurrentWorkspace;
        // This summary counts only the diagnostics each gate kept after MaxDiagnosticsPerGate, not
        // the gates' own error and warning totals.
        var issues = gates.SelectMany(gate => gate.Diagnostics).ToArray();
        return new PipelineValidationGateReadResult(
            workspace?.Name ?? string.Empty,
            workspace?.RootPath ?? string.Empty,
            workspace is not null,
            load.Exists,
            PipelineManifestRepository.RelativePath,
            DateTimeOffset.UtcNow,
            gates.Count,
            gates.Count(gate => gate.PipelineReady),
            gates,
            Summary(issues));
    }

    /// <summary>
    /// A negative take returns no issues, but the summary still counts all of them.
    /// </summary>
    public PipelineValidationGateValidationResult ValidateCurrentWorkspace(int take = 1000, PipelineValidationGateReadOptions? options = null)
    {
        var (load, gates) = Project(options);
        var workspace = _workspaceServices.CurrentWorkspace;
        var issues = gates.SelectMany(gate => gate.Diagnostics).ToArray();
        return new PipelineValidationGateValidationResult(
            workspace?.Name ?? string.Empty,
            workspace?.RootPath ?? string.Empty,
            workspace is not null,
            load.Exists,
            PipelineManifestRepository.RelativePath,
            gates.Count,
            gates.Count(gate => gate.PipelineReady),
            Summary(issues),
            issues.Take(Math.Max(0, take)).ToArray());
    }

    // Callers take a null summary as "not found".
    public PipelineValidationGateSummary GetGate(string id, PipelineValidationGateReadOptions? options = null)
        => Project(options).Gates.FirstOrDefault(gate => string.Equals(gate.Id, id, StringComparison.OrdinalIgnoreCase))!;

    public PipelineValidationGateSummary GetGate(string pipelineId, string stageId, PipelineValidationGateReadOptions? options = null)
        => Project(options).Gates.FirstOrDefault(gate =>
            string.Equals(gate.PipelineId, pipelineId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(gate.StageId, stageId, StringComparison.OrdinalIgnoreCase))!;

    /// <summary>
    /// This overload reloads the manifest and returns null for any stage that is not a validator.
    /// </summary>
    public PipelineValidationGateSummary GetGate(PipelineRecord pipeline, PipelineStageRecord stage, PipelineValidationGateReadOptions? options = null)
        => stage.Kind == "validator" ? CreateGate(_repository.Load(_workspaceServices.CurrentWorkspace), pipeline, stage, options ?? new PipelineValidationGateReadOptions()) : null!;

    public PipelineValidationSampleCheckResult CheckSample(PipelineValidationSampleCheckRequest request, PipelineValidationSampleCheckOptions? options = null)
    {
        options ??= new PipelineValidationSampleCheckOptions();
        // A non-blank GateId wins. Otherwise the gate is matched by pipeline and stage ids, with
        // missing ones becoming empty strings.
        var gate = !string.IsNullOrWhiteSpace(request.GateId)
            ? GetGate(request.GateId)
            : GetGate(request.PipelineId ?? string.Empty, request.StageId ?? string.Empty);
        var diagnostics = new List<PipelineValidationGateDiagnostic>();
        // The not-found result carries one error, so it never reports a pass.
        if (gate is null)
        {
            diagnostics.Add(new PipelineValidationGateDiagnostic(PipelineValidationGateDiagnosticSeverity.Error, "Validation gate was not found.", request.PipelineId, request.StageId, "gateId"));
            return Result(request.GateId ?? string.Empty, request.PipelineId ?? string.Empty, request.StageId ?? string.Empty, diagnostics);
        }

        // A sample never passes a gate that has its own errors. The gate's warnings and info
        // issues are not carried into the result.
        diagnostics.AddRange(gate.Diagnostics.Where(issue => issue.Severity == PipelineValidationGateDiagnosticSeverity.Error));
        // The empty check has to come first, since GetRawText throws on an Undefined element,
        // which is what a default JsonElement is.
        if (request.Sample.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            diagnostics.Add(new PipelineValidationGateDiagnostic(PipelineValidationGateDiagnosticSeverity.Error, "The sample is empty.", gate.PipelineId, gate.StageId, "sample"));
        }
        else if (request.Sample.GetRawText().Length > options.MaxSampleBytes)
        {
            diagnostics.Add(new PipelineValidationGateDiagnostic(PipelineValidationGateDiagnosticSeverity.Error, $"The sample is larger than {options.MaxSampleBytes} bytes.", gate.PipelineId, gate.StageId, "sample"));
        }
        else
        {
            CheckRules(gate, request.Sample, diagnostics);
        }

        // Every diagnostic gathered here is an error, because gate issues are filtered to errors
        // and each added one is an error. Keeping at least one means a failing sample never comes
        // back as passed. With MaxDiagnostics 0 and three errors, one is returned and the error
        // count is 1.
        return Result(gate.Id, gate.PipelineId, gate.StageId, diagnostics.Take(Math.Max(1, options.MaxDiagnostics)).ToArray());
    }

    /// <summary>
    /// The whole sample is evaluated against the gate's schema file; the rules run over its items: the
    /// sample array, the "items" array of a wrapped sample ({"items": [...]}), else the sample itself.
    /// </summary>
    private void CheckRules(PipelineValidationGateSummary gate, JsonElement sample, List<PipelineValidationGateDiagnostic> diagnostics)
    {
        var schemaPath = gate.Schema.SchemaPath;
        // The schema check is skipped when the gate names no schema or the file does not resolve
        // in the open workspace, but the rules below still run. An IOException from reading the
        // file is not among the caught kinds and propagates.
        if (!string.IsNullOrWhiteSpace(schemaPath) && _workspaceServices.CurrentWorkspace?.ResolveExistingFile(schemaPath) is { } fullPath)
        {
            try
            {
                // A fresh registry per read keeps this schema's registrations scoped to this one
                // evaluation.
                var schema = JsonSchema.FromText(File.ReadAllText(fullPath), new BuildOptions { SchemaRegistry = new SchemaRegistry() });
                // Flag output reports only validity, so a failing schema yields one diagnostic
                // without the failing paths.
                if (!schema.Evaluate(sample, new EvaluationOptions { OutputFormat = OutputFormat.Flag }).IsValid)
                    diagnostics.Add(new PipelineValidationGateDiagnostic(PipelineValidationGateDiagnosticSeverity.Error, $"The sample does not satisfy schema '{schemaPath}'.", gate.PipelineId, gate.StageId, "schemaPath", schemaPath));
            }
            catch (Exception ex) when (ex is JsonException or JsonSchemaException or ArgumentException)
            {
                diagnostics.Add(new PipelineValidationGateDiagnostic(PipelineValidationGateDiagnosticSeverity.Error, $"Schema '{schemaPath}' could not be read: {ex.Message}", gate.PipelineId, gate.StageId, "schemaPath", schemaPath));
            }
        }

        var rules = gate.Rules;
        var items = sample.ValueKind == JsonValueKind.Object && sample.TryGetProperty("items", out var wrapped) && wrapped.ValueKind == JsonValueKind.Array ? wrapped : sample;
        // Both limits are int.MaxValue so the executor reports every failure; CheckSample applies
        // the cap afterwards.
        var result = PipelineValidationRuleExecutor.Execute(
            new PipelineValidationRuleSet(rules.RequiredFields, rules.MinItems, new PipelineValidationItemRules(rules.ItemRequiredFields, rules.ItemUrlFields, rules.ItemDedupeKey, rules.ItemKeyFields), rules.BusinessRules, []),
            items,
            new PipelineValidationRuleExecutionOptions(int.MaxValue, int.MaxValue));
        foreach (var failure in result.Failures)
        {
            diagnostics.Add(new PipelineValidationGateDiagnostic(PipelineValidationGateDiagnosticSeverity.Error, $"The sample fails validation rule '{failure}'.", gate.PipelineId, gate.StageId, failure));
        }
    }

    private static PipelineValidationSampleCheckResult Result(string gateId, string pipelineId, string stageId, IReadOnlyList<PipelineValidationGateDiagnostic> diagnostics)
    {
        var errors = diagnostics.Count(issue => issue.Severity == PipelineValidationGateDiagnosticSeverity.Error);
        return new PipelineValidationSampleCheckResult(gateId, pipelineId, stageId, errors == 0, errors,
            diagnostics.Count(issue => issue.Severity == PipelineValidationGateDiagnosticSeverity.Warning), diagnostics);
    }

    private (PipelineManifestLoadResult Load, IReadOnlyList<PipelineValidationGateSummary> Gates) Project(PipelineValidationGateReadOptions? options)
    {
        options ??= new PipelineValidationGateReadOptions();
        var load = _repository.Load(_workspaceServices.CurrentWorkspace);
        var gates = load.Pipelines
            .SelectMany(pipeline => pipeline.Stages.Where(stage => stage.Kind == "validator").Select(stage => CreateGate(load, pipeline, stage, options)))
            .ToArray();
        return (load, gates);
    }

    private static PipelineValidationGateSummary CreateGate(PipelineManifestLoadResult load, PipelineRecord pipeline, PipelineStageRecord stage, PipelineValidationGateReadOptions options)
    {
        // The stage's own schema path wins over the one on its input endpoint.
        var schemaPath = stage.SchemaPath ?? stage.Input?.SchemaPath;
        var diagnostics = new List<PipelineValidationGateDiagnostic>();
        // The stage's "validation" object as pipelines.json declares it, normalized into rules.
        var ruleIssues = new List<PipelineDiagnostic>();
        // The raw declaration is found by trimmed id, ignoring case. A null rules result becomes
        // the empty rule summary below.
        var rawValidation = load.Manifest?.Pipelines.FirstOrDefault(item => string.Equals(item.Id?.Trim(), pipeline.Id, StringComparison.OrdinalIgnoreCase))
            ?.Stages?.FirstOrDefault(item => string.Equals(item.Id?.Trim(), stage.Id, StringComparison.OrdinalIgnoreCase))?.Validation;
        // A record that is not found in the loaded lists gets index 0 rather than -1.
        var rules = PipelineRuleNormalizer.NormalizeValidationRules(rawValidation, pipeline.Id, Math.Max(0, load.Pipelines.ToList().IndexOf(pipeline)), stage.Id, Math.Max(0, pipeline.Stages.ToList().IndexOf(stage)), ruleIssues);
        foreach (var issue in stage.Issues.Concat(ruleIssues))
        {
            // Severities other than Error and Warning map to Info, which counts toward neither
            // errors nor warnings.
            diagnostics.Add(new PipelineValidationGateDiagnostic(
                issue.Severity switch
                {
                    PipelineDiagnosticSeverity.Error => PipelineValidationGateDiagnosticSeverity.Error,
                    PipelineDiagnosticSeverity.Warning => PipelineValidationGateDiagnosticSeverity.Warning,
                    _ => PipelineValidationGateDiagnosticSeverity.Info
                },
                issue.Message, pipeline.Id, stage.Id, string.IsNullOrEmpty(issue.Field) ? "stage" : issue.Field, schemaPath));
        }

        // A missing schema is only a warning, so the gate can still be ready. A path that is
        // unsafe, or that has neither an existing file nor an inline schema, is an error.
        if (string.IsNullOrWhiteSpace(schemaPath))
        {
            diagnostics.Add(new PipelineValidationGateDiagnostic(PipelineValidationGateDiagnosticSeverity.Warning, $"Validator stage '{stage.Id}' names no schema.", pipeline.Id, stage.Id, "schemaPath"));
        }
        else if (stage.Input is { PathIsSafe: false } || stage.Input is { Exists: false, HasInlineSchema: false })
        {
            diagnostics.Add(new PipelineValidationGateDiagnostic(PipelineValidationGateDiagnosticSeverity.Error, $"Schema '{schemaPath}' of validator stage '{stage.Id}' is unsafe or missing.", pipeline.Id, stage.Id, "schemaPath", schemaPath));
        }

        var input = Endpoint(stage.Input);
        var output = Endpoint(stage.Output);
        // These counts cover every diagnostic, taken before MaxDiagnosticsPerGate trims the list.
        // Errors can therefore exceed the diagnostics shown, and a gate that keeps no diagnostics
        // can still be invalid.
        var errors = diagnostics.Count(issue => issue.Severity == PipelineValidationGateDiagnosticSeverity.Error);
        var warnings = diagnostics.Count(issue => issue.Severity == PipelineValidationGateDiagnosticSeverity.Warning);
        // A gate is contract-backed only when it has an input endpoint whose path is safe and
        // whose schema exists as a file or inline.
        var contractBacked = input is { SchemaValid: true };
        return new PipelineValidationGateSummary(
            $"{pipeline.Id}/{stage.Id}",
            pipeline.Id,
            stage.Id,
            stage.Label,
            pipeline.Description ?? string.Empty,
            pipeline.WorkflowName ?? string.Empty,
            pipeline.Status,
            new PipelineValidationGateSchemaSummary(schemaPath, !string.IsNullOrWhiteSpace(schemaPath)),
            rules is null
                ? new PipelineValidationGateRuleSummary([], null, [], [], null, [], [])
                : new PipelineValidationGateRuleSummary(rules.RequiredFields, rules.MinItems, rules.ItemRules.RequiredFields, rules.ItemRules.UrlFields, rules.ItemRules.DedupeKey, rules.ItemRules.KeyFields, rules.BusinessRules),
            input,
            output,
            contractBacked,
            errors == 0,
            errors > 0 ? "invalid" : warnings > 0 ? "warning" : "valid",
            errors,
            warnings,
            diagnostics.Take(Math.Max(0, options.MaxDiagnosticsPerGate)).ToArray());
    }

    private static ExtractorContractEndpointSummary? Endpoint(PipelineStageEndpoint? endpoint)
        => endpoint is null
            ? null
            : new ExtractorContractEndpointSummary(null, endpoint.Role, endpoint.SchemaPath, endpoint.Type, endpoint.ItemType, endpoint.CollectionType, endpoint.Aliases,
                endpoint.PathIsSafe && (endpoint.Exists || endpoint.HasInlineSchema));

    private static PipelineValidationGateDiagnosticsSummary Summary(IReadOnlyList<PipelineValidationGateDiagnostic> issues)
    {
        var errors = issues.Count(issue => issue.Severity == PipelineValidationGateDiagnosticSeverity.Error);
        return new PipelineValidationGateDiagnosticsSummary(errors, issues.Count(issue => issue.Severity == PipelineValidationGateDiagnosticSeverity.Warning), errors > 0);
    }
}
