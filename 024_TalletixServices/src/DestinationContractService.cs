/*
 * Turns the destination records loaded for the current workspace into contract summaries and
 * reports them as a full read, a validation report or a single lookup. Every public read goes
 * through Project, which reloads the manifest through the repository on each call, so results
 * match the file at call time and nothing is cached between calls. Each summary carries a
 * readiness reason chosen in Summarize, and a null reason means pipeline-ready. Compatibility
 * checks go straight to the extractor contract service.
 */
using Talletix.Data;
using Talletix.Semantics.Destinations;
using Talletix.Semantics.Extractors;
using DestinationInputContract = Talletix.Semantics.Destinations.DestinationInputContract;

namespace Talletix.Services;

/// <summary>
/// Projects the open workspace's destinations.json into destination contracts. A destination is
/// pipeline-ready when it is active, has no errors and declares its input and mutation.
/// </summary>
public sealed class DestinationContractService : IDestinationContractService
{
    private readonly WorkspaceServiceManager _workspaceServices;
    private readonly DestinationManifestRepository _repository;
    private readonly IExtractorContractService _extractorContracts;

    public DestinationContractService(WorkspaceServiceManager workspaceServices, DestinationManifestRepository repository, IExtractorContractService extractorContracts)
    {
        _workspaceServices = workspaceServices;
        // A null repository is replaced with one that reads the physical file system; the other
        // two dependencies are stored as given.
        _repository = repository ?? new DestinationManifestRepository();
        _extractorContracts = extractorContracts;
    }

    public DestinationContractReadResult ReadCurrentWorkspace(DestinationContractReadOptions? options = null)
    {
        // The manifest is loaded once, and both the destination list and the diagnostic summary
        // come from that same load, so the counts agree with each other.
        var (load, destinations) = Project(options);
        var workspace = _workspaceServices.CurrentWorkspace;
        return new DestinationContractReadResult(
            workspace?.Name ?? string.Empty,
            workspace?.RootPath ?? string.Empty,
            workspace is not null,
            load.Exists,
            DestinationManifestRepository.RelativePath,
            DateTimeOffset.UtcNow,
            destinations.Count,
            destinations.Count(destination => destination.PipelineReady),
            destinations,
            Summary(load.Issues));
    }

    /// <summary>
    /// A negative take yields no diagnostics rather than an error, and the default returns at most
    /// 1000. The severity cast goes through int, so the mapping holds only while the contract
    /// severity enum keeps the same numeric values as the manifest severity enum.
    /// </summary>
    public DestinationContractValidationResult ValidateCurrentWorkspace(int take = 1000, DestinationContractReadOptions? options = null)
    {
        var (load, destinations) = Project(options);
        var workspace = _workspaceServices.CurrentWorkspace;
        return new DestinationContractValidationResult(
            workspace?.Name ?? string.Empty,
            workspace?.RootPath ?? string.Empty,
            workspace is not null,
            load.Exists,
            DestinationManifestRepository.RelativePath,
            destinations.Count,
            destinations.Count(destination => destination.PipelineReady),
            Summary(load.Issues),
            load.Issues.Take(Math.Max(0, take))
                .Select(issue => new DestinationContractDiagnostic((DestinationContractDiagnosticSeverity)(int)issue.Severity, issue.Message, issue.DestinationId, issue.Field))
                .ToArray());
    }

    // Callers take a null summary as "not found".
    public DestinationContractSummary GetContract(string id, DestinationContractReadOptions? options = null)
        => Project(options).Destinations.FirstOrDefault(destination => string.Equals(destination.Id, id, StringComparison.OrdinalIgnoreCase))!;

    /// <summary>
    /// Destinations take part here only as the endpoint summaries that Summarize builds.
    /// </summary>
    public ExtractorPipelineCompatibilityResult CheckCompatibility(ExtractorContractEndpointSummary source, ExtractorContractEndpointSummary target)
        => _extractorContracts.CheckCompatibility(source, target);

    private (DestinationManifestLoadResult Load, IReadOnlyList<DestinationContractSummary> Destinations) Project(DestinationContractReadOptions? options)
    {
        // When no workspace is open, Load returns a not-found result with no destinations, so
        // Project needs no workspace check of its own.
        var load = _repository.Load(_workspaceServices.CurrentWorkspace);
        return (load, load.Destinations.Select(Summarize).ToArray());
    }

    private static DestinationContractSummary Summarize(DestinationRecord record)
    {
        // A destination without an input still gets an input contract with null fields, empty
        // lists and no inline schema, so consumers never see a null input.
        var input = record.Input is null
            ? new DestinationInputContract(null, null, null, null, [], [], false)
            : new DestinationInputContract(record.Input.SchemaPath, record.Input.Type, record.Input.ItemType, record.Input.CollectionType,
                record.Input.RequiredFields, record.Input.Aliases, record.Input.HasInlineSchema);
        // The endpoint counts as having a schema when either a non-blank schema path or an inline
        // schema object was declared.
        var endpoint = new ExtractorContractEndpointSummary(null, "input", input.SchemaPath, input.Type, input.ItemType, input.CollectionType,
            input.Aliases, !string.IsNullOrWhiteSpace(input.SchemaPath) || input.HasInlineSchema);
        var mutation = record.Mutation ?? new DestinationMutationContract(string.Empty, null, null, null, null, null, null, null);
        // The first failing check supplies the reason, in this order: errors, status, input,
        // mutation. A destination with status "paused" and no input reports "The destination is
        // paused." rather than the missing input. Only the record's own issues count here, because
        // duplicate-id errors are held in the load's issue list.
        string? reason = record.Issues.Any(issue => issue.Severity == DestinationDiagnosticSeverity.Error) ? "The destination has errors."
            : !string.Equals(record.Status, "active", StringComparison.OrdinalIgnoreCase) ? $"The destination is {record.Status}."
            : record.Input is null ? "The destination declares no input."
            : record.Mutation is null ? "The destination declares no mutation."
            : null;
        // PipelineReady and the availability flag both come from the same null reason, so they
        // cannot disagree.
        return new DestinationContractSummary(
            record.Id, record.Kind, record.Label, record.Description, record.WorkflowName, record.Status, record.Tags, record.Target,
            input, endpoint, mutation, record.RequiredCapabilities, record.RequiredPolicyCategories, record.RequiredSecrets,
            reason is null, new DestinationAvailabilitySummary(reason is null, reason));
    }

    private static DestinationContractDiagnosticsSummary Summary(IReadOnlyList<DestinationDiagnostic> issues)
    {
        // Each severity is counted separately, and HasErrors is true exactly when the error count
        // is above zero.
        var errors = issues.Count(issue => issue.Severity == DestinationDiagnosticSeverity.Error);
        return new DestinationContractDiagnosticsSummary(errors,
            issues.Count(issue => issue.Severity == DestinationDiagnosticSeverity.Warning),
            issues.Count(issue => issue.Severity == DestinationDiagnosticSeverity.Info),
            errors > 0);
    }
}
