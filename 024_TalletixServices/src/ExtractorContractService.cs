/*
 * Every public read rebuilds its answer from scratch: Project loads the descriptors through the
 * descriptor service, turns their issues into contract diagnostics and builds one contract per
 * loaded extractor. Nothing is cached between calls, so each result reflects the files at the
 * moment of the call. CheckCompatibility does not touch the workspace. It compares two endpoints
 * by schema path and then by declared type names. The first rule that applies decides the answer.
 */
using Talletix.Data;
using Talletix.Semantics.Extractors;
using ExtractorContractDiagnosticSeverity = Talletix.Data.ExtractorContractDiagnosticSeverity;
using ExtractorDescriptorIssueSeverity = Talletix.Data.ExtractorDescriptorIssueSeverity;

namespace Talletix.Services;

/// <summary>
/// Projects the open workspace's extractor descriptors into pipeline contracts and checks whether
/// one endpoint's output fits another's input.
/// </summary>
public sealed class ExtractorContractService : IExtractorContractService
{
    /// <summary>
    /// This name is reported in every result, even when only *.extractor.json files exist and there
    /// is no manifest file.
    /// </summary>
    private const string ManifestFileName = "extractors.json";
    private readonly WorkspaceServiceManager _workspaceServices;
    private readonly IExtractorDescriptorService _descriptors;

    public ExtractorContractService(WorkspaceServiceManager workspaceServices, IExtractorDescriptorService descriptors)
    {
        _workspaceServices = workspaceServices;
        _descriptors = descriptors;
    }

    /// <summary>
    /// When no workspace is open, the name and root come back empty and the workspace flag is
    /// false. Project still runs and whatever it loaded is reported.
    /// </summary>
    public ExtractorContractReadResult ReadCurrentWorkspace(ExtractorContractReadOptions? options = null)
    {
        var (load, contracts, issues) = Project(options);
        var workspace = _workspaceServices.CurrentWorkspace;
        return new ExtractorContractReadResult(
            workspace?.Name ?? string.Empty,
            workspace?.RootPath ?? string.Empty,
            workspace is not null,
            load.Exists,
            ManifestFileName,
            DateTimeOffset.UtcNow,
            contracts.Count,
            contracts.Count(contract => contract.PipelineReady),
            contracts,
            Summary(issues));
    }

    /// <summary>
    /// take only caps the returned issue list, and a negative value becomes zero. The summary still
    /// counts every issue: with take = 2 and five issues, the summary counts five and the list
    /// holds the first two.
    /// </summary>
    public ExtractorContractValidationResult ValidateCurrentWorkspace(int take = 1000, ExtractorContractReadOptions? options = null)
    {
        var (load, contracts, issues) = Project(options);
        var workspace = _workspaceServices.CurrentWorkspace;
        return new ExtractorContractValidationResult(
            workspace?.Name ?? string.Empty,
            workspace?.RootPath ?? string.Empty,
            workspace is not null,
            load.Exists,
            ManifestFileName,
            contracts.Count,
            contracts.Count(contract => contract.PipelineReady),
            Summary(issues),
            issues.Take(Math.Max(0, take)).ToArray());
    }

    /// <summary>
    /// Ids match case-insensitively. Each lookup projects the whole workspace, so it costs a full
    /// descriptor load.
    /// </summary>
    public ExtractorContractSummary GetContract(string id, ExtractorContractReadOptions? options = null)
    {
        var (_, contracts, _) = Project(options);
        return contracts.FirstOrDefault(contract => string.Equals(contract.Id, id, StringComparison.OrdinalIgnoreCase))
            ?? null!; // callers take null as "not found"
    }

    public ExtractorPipelineCompatibilityResult CheckCompatibility(ExtractorContractEndpointSummary source, ExtractorContractEndpointSummary target)
    {
        var reasons = new List<string>();
        // A shared schema path counts only when both files were found valid. A shared path to a
        // missing schema falls through to the type checks below.
        if (!string.IsNullOrWhiteSpace(source.SchemaPath)
            && string.Equals(source.SchemaPath, target.SchemaPath, StringComparison.OrdinalIgnoreCase)
            && source.SchemaValid && target.SchemaValid)
        {
            reasons.Add("Both endpoints use the same schema.");
            return new ExtractorPipelineCompatibilityResult("compatible", "schema", true, reasons, source, target);
        }

        var sourceNames = Names(source);
        var targetNames = Names(target);
        // Endpoints built by Endpoint carry no type and no aliases. Two of them are therefore
        // compatible only through the schema check above, and otherwise end here as unknown.
        if (sourceNames.Count == 0 || targetNames.Count == 0)
        {
            reasons.Add(sourceNames.Count == 0 ? "The source endpoint declares no type." : "The target endpoint declares no type.");
            return new ExtractorPipelineCompatibilityResult("unknown", "none", false, reasons, source, target);
        }

        // Collection types are compared only when both sides declare one. A missing collection
        // type on either side does not block a type match.
        if (!string.IsNullOrWhiteSpace(source.CollectionType) && !string.IsNullOrWhiteSpace(target.CollectionType)
            && !string.Equals(source.CollectionType, target.CollectionType, StringComparison.OrdinalIgnoreCase))
        {
            reasons.Add($"Collection '{source.CollectionType}' does not match '{target.CollectionType}'.");
            return new ExtractorPipelineCompatibilityResult("incompatible", "type", false, reasons, source, target);
        }

        // The match is case-insensitive. For example, an ItemType "job" with alias "posting"
        // matches a target Type "Posting".
        if (sourceNames.Overlaps(targetNames))
        {
            reasons.Add("The endpoints share a type or alias.");
            return new ExtractorPipelineCompatibilityResult("compatible", "type", true, reasons, source, target);
        }

        // The reason names ItemType before Type, in the same order Names uses.
        reasons.Add($"Type '{source.ItemType ?? source.Type}' does not match '{target.ItemType ?? target.Type}'.");
        return new ExtractorPipelineCompatibilityResult("incompatible", "type", false, reasons, source, target);
    }

    /// <summary>
    /// ItemType replaces Type entirely when set, so Type is ignored then. Aliases are added
    /// alongside it. Blank entries are dropped and the rest are trimmed.
    /// </summary>
    private static HashSet<string> Names(ExtractorContractEndpointSummary endpoint)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in new[] { endpoint.ItemType ?? endpoint.Type }.Concat(endpoint.Aliases))
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                names.Add(name.Trim());
            }
        }

        return names;
    }

    private (ExtractorDescriptorLoadResult Load, IReadOnlyList<ExtractorContractSummary> Contracts, IReadOnlyList<ExtractorContractDiagnostic> Issues) Project(ExtractorContractReadOptions? options)
    {
        // Default options supply MaxDiagnosticsPerContract when the caller passes none.
        options ??= new ExtractorContractReadOptions();
        var load = _descriptors.LoadCurrentWorkspace();
        var issues = new List<ExtractorContractDiagnostic>();
        // Descriptor severities map one to one. Any severity that is not Error or Warning becomes
        // Info.
        foreach (var issue in load.Issues)
        {
            issues.Add(new ExtractorContractDiagnostic(
                issue.Severity switch
                {
                    ExtractorDescriptorIssueSeverity.Error => ExtractorContractDiagnosticSeverity.Error,
                    ExtractorDescriptorIssueSeverity.Warning => ExtractorContractDiagnosticSeverity.Warning,
                    _ => ExtractorContractDiagnosticSeverity.Info
                },
                issue.Message,
                issue.ExtractorId,
                issue.Field));
        }

        var workspace = _workspaceServices.CurrentWorkspace;
        var contracts = new List<ExtractorContractSummary>();
        foreach (var extractor in load.Extractors)
        {
            // Issues without an extractor id never match here, so file-level problems appear only
            // in the overall list. Errors are counted only among the diagnostics the cap keeps.
            // With a cap of 0, own is empty, errors stays 0 and readiness rests on Enabled alone.
            var own = issues.Where(issue => string.Equals(issue.ExtractorId, extractor.Id, StringComparison.OrdinalIgnoreCase))
                .Take(Math.Max(0, options.MaxDiagnosticsPerContract))
                .ToArray();
            var errors = own.Count(issue => issue.Severity == ExtractorContractDiagnosticSeverity.Error);
            contracts.Add(new ExtractorContractSummary(
                extractor.Id,
                extractor.Label,
                extractor.Description,
                extractor.WorkflowName,
                extractor.WorkerQueueName,
                extractor.Maturity,
                extractor.Certifiable,
                Endpoint(workspace, extractor.Id, "input", extractor.InputSchemaPath),
                Endpoint(workspace, extractor.Id, "output", extractor.OutputSchemaPath),
                extractor.Enabled && errors == 0,
                errors));
        }

        return (load, contracts, issues);
    }

    /// <summary>An endpoint's schema counts as valid when its file lies inside the workspace and is there.</summary>
    private static ExtractorContractEndpointSummary Endpoint(Workspace? workspace, string extractorId, string role, string? schemaPath)
    {
        var valid = workspace?.ResolveExistingFile(schemaPath) is not null;
        return new ExtractorContractEndpointSummary(extractorId, role, schemaPath, null, null, null, [], valid);
    }

    /// <summary>
    /// HasErrors depends on errors only; warnings and info never set it.
    /// </summary>
    private static ExtractorContractDiagnosticsSummary Summary(IReadOnlyList<ExtractorContractDiagnostic> issues)
    {
        var errors = issues.Count(issue => issue.Severity == ExtractorContractDiagnosticSeverity.Error);
        return new ExtractorContractDiagnosticsSummary(
            errors,
            issues.Count(issue => issue.Severity == ExtractorContractDiagnosticSeverity.Warning),
            issues.Count(issue => issue.Severity == ExtractorContractDiagnosticSeverity.Info),
            errors > 0);
    }
}
