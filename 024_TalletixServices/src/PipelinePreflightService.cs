/*
 * Builds a read-only preflight report for one pipeline declared in the current workspace's
 * pipelines.json; nothing is executed. Load reads the manifest through the repository and caches
 * it per workspace root path under a lock, and the WorkspaceServicesChanged event clears that
 * cache. Preflight walks the pipeline's stages in list order and resolves each one against
 * extractor contracts, validation gates, mappers or destination contracts. Along the way it
 * collects stage diagnostics, endpoints, expected mutations and capability, policy and secret
 * requirements. CheckEdges then tests each adjacent stage pair for compatibility, and CreateReport
 * turns all diagnostics into blockers, warnings, next actions and one readiness flag.
 */
using Talletix.Data;
using Talletix.Semantics.Pipelines;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.Destinations;

namespace Talletix.Services;

public sealed class PipelinePreflightService : IPipelinePreflightService
{
    private readonly WorkspaceServiceManager _workspaceServices;
    private readonly PipelineManifestRepository _repository;
    private readonly IExtractorContractService _extractorContracts;
    private readonly IDestinationContractService _destinationContracts;
    private readonly IPipelineValidationGateService _validationGates;
    private readonly IPipelineMapperService _mappers;
    /// <summary>
    /// Guards both cache fields below. They are always written and cleared together under this
    /// lock, so a non-null _cachedLoad always belongs to _cachedWorkspacePath.
    /// </summary>
    private readonly object _loadSync = new();
    private string? _cachedWorkspacePath;
    private PipelineManifestLoadResult? _cachedLoad;

    public PipelinePreflightService(
        WorkspaceServiceManager workspaceServices,
        PipelineManifestRepository repository,
        IExtractorContractService extractorContracts,
        IDestinationContractService destinationContracts,
        IPipelineValidationGateService validationGates,
        IPipelineMapperService mappers)
    {
        _workspaceServices = workspaceServices;
        // Only the repository has a fallback; every other dependency is stored exactly as passed
        // in.
        _repository = repository ?? new PipelineManifestRepository();
        _extractorContracts = extractorContracts;
        _destinationContracts = destinationContracts;
        _validationGates = validationGates;
        _mappers = mappers;
        // Any change to the workspace services drops the cached manifest, so the next Load reads
        // pipelines.json again.
        _workspaceServices.WorkspaceServicesChanged += Invalidate;
    }

    public PipelineManifestReadResult ReadCurrentWorkspace()
    {
        // Served from the cache when the workspace root path matches the cached one.
        var load = Load();
        return CreateReadResult(load);
    }

    public PipelineManifestReadResult ReloadCurrentWorkspace()
    {
        // Force bypasses the cache check but still stores the fresh result, so later non-forced
        // reads see this reload.
        var load = Load(force: true);
        return CreateReadResult(load);
    }

    private PipelineManifestReadResult CreateReadResult(PipelineManifestLoadResult load)
    {
        // The workspace is read again here rather than taken from Load, so name and path reflect
        // the current workspace at the moment the result is built.
        var workspace = _workspaceServices.CurrentWorkspace;
        return new PipelineManifestReadResult(
            workspace?.Name,
            workspace?.RootPath,
            workspace is not null,
            load.Exists,
            "pipelines.json",
            DateTimeOffset.UtcNow,
            load.Pipelines.Count,
            load.Pipelines,
            Summary(load.Issues),
            load.GeneratedDiagnostics);
    }

    /// <summary>
    /// Returns null for a null or blank id. Otherwise the id is trimmed and compared
    /// case-insensitively, and the first matching pipeline wins if ids repeat.
    /// </summary>
    public PipelineRecord? GetPipeline(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        return Load().Pipelines.FirstOrDefault(pipeline =>
            string.Equals(pipeline.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public PipelineManifestValidationResult ValidateCurrentWorkspace(int take = 1000)
    {
        // A take below 1 is raised to 1, so take = 0 still returns one issue. The summary counts
        // always cover every issue, not just the returned slice.
        if (take < 1)
        {
            take = 1;
        }

        var load = Load();
        return new PipelineManifestValidationResult(
            _workspaceServices.CurrentWorkspace?.Name,
            _workspaceServices.CurrentWorkspace?.RootPath,
            _workspaceServices.CurrentWorkspace is not null,
            load.Exists,
            "pipelines.json",
            load.Pipelines.Count,
            Summary(load.Issues),
            load.Issues.Take(take).ToArray(),
            load.GeneratedDiagnostics.Take(take).ToArray());
    }

    public PipelinePreflightReport Preflight(string id)
    {
        // A null or blank id becomes an empty string, so the lookup still runs and a missing
        // pipeline is reported through the not-found path instead of throwing.
        var pipelineId = string.IsNullOrWhiteSpace(id) ? string.Empty : id.Trim();
        var load = Load();
        // Starts from every manifest-level issue in a new list, so the stage and edge issues
        // appended below never alter load.Issues.
        var diagnostics = new List<PipelineDiagnostic>(load.Issues);
        var pipeline = load.Pipelines.FirstOrDefault(item =>
            string.Equals(item.Id, pipelineId, StringComparison.OrdinalIgnoreCase));

        if (pipeline is null)
        {
            diagnostics.Add(new PipelineDiagnostic(
                PipelineDiagnosticSeverity.Error,
                $"Pipeline '{pipelineId}' was not found.",
                PipelineId: pipelineId,
                Field: "id"));
            // With no pipeline, every collection is empty and CreateReport marks the report not
            // ready because the pipeline is null.
            return CreateReport(load, pipelineId, null, diagnostics, Array.Empty<PipelinePreflightStageReport>(), Array.Empty<PipelinePreflightEdgeReport>(), Array.Empty<PipelineExpectedMutation>(), Array.Empty<PipelineRequirement>(), Array.Empty<PipelineRequirement>(), Array.Empty<PipelineSecretRequirement>());
        }

        var stages = new List<PipelinePreflightStageReport>();
        // Keyed case-insensitively by stage id. If two stages share an id, the later stage's
        // endpoints overwrite the earlier ones, and CheckEdges will see only the later pair for
        // both.
        var endpoints = new Dictionary<string, StageEndpoints>(StringComparer.OrdinalIgnoreCase);
        var expectedMutations = new List<PipelineExpectedMutation>();
        // These sets keep the first-seen order and drop repeats across the whole pipeline; their
        // keys are described on the set classes.
        var requiredCapabilities = new OrderedRequirementSet();
        var requiredPolicies = new OrderedRequirementSet();
        var requiredSecrets = new OrderedSecretRequirementSet();

        foreach (var stage in pipeline.Stages)
        {
            var stageIssues = new List<PipelineDiagnostic>(stage.Issues);
            // Starts from the endpoints declared on the stage; the kind-specific branches below
            // may replace them.
            ExtractorContractEndpointSummary? input = ToContractEndpoint(stage.Id, stage.Input);
            ExtractorContractEndpointSummary? output = ToContractEndpoint(stage.Id, stage.Output);
            var contractBacked = input is not null || output is not null;
            // A stage starts ready only if none of its manifest issues is an error. Each failing
            // check below clears the flag.
            var pipelineReady = stageIssues.All(issue => issue.Severity != PipelineDiagnosticSeverity.Error);
            DestinationContractSummary? destination = null;
            PipelineValidationGateSummary? validationGate = null;
            PipelineMapperSummary? mapper = null;
            // Defaults to the stage's own lists. Only a resolved destination merges in more
            // requirements or any secrets.
            var stageCapabilities = stage.RequiredCapabilities;
            var stagePolicies = stage.RequiredPolicyCategories;
            var stageSecrets = Array.Empty<DestinationSecretRequirement>();
            PipelineExpectedMutation? mutation = null;

            // Kind is compared case-sensitively throughout this chain. For example, a stage of
            // kind "Queue" matches no branch, fails IsKnownKind and gets the unsupported-kind
            // error.
            if (stage.Kind == "extractor")
            {
                // A blank extractor id skips the contract lookup, and the error message
                // distinguishes a missing id from an unknown one.
                var extractor = string.IsNullOrWhiteSpace(stage.ExtractorId)
                    ? null
                    : _extractorContracts.GetContract(stage.ExtractorId);
                if (extractor is null)
                {
                    stageIssues.Add(StageIssue(PipelineDiagnosticSeverity.Error, string.IsNullOrWhiteSpace(stage.ExtractorId)
                        ? "Extractor stage does not declare an extractor id."
                        : $"Extractor '{stage.ExtractorId}' was not found.", pipeline.Id, stage, "extractorId"));
                    pipelineReady = false;
                }
                else
                {
                    // The contract's endpoints replace the declared ones outright, even when the
                    // contract leaves one of them null.
                    input = extractor.InputEndpoint;
                    output = extractor.OutputEndpoint;
                    contractBacked = true;
                    if (!extractor.PipelineReady)
                    {
                        stageIssues.Add(StageIssue(PipelineDiagnosticSeverity.Error, $"Extractor '{extractor.Id}' is not pipeline-ready.", pipeline.Id, stage, "extractorId"));
                        pipelineReady = false;
                    }
                }
            }
            else if (stage.Kind == "validator")
            {
                validationGate = _validationGates.GetGate(pipeline, stage);
                if (validationGate is null)
                {
                    stageIssues.Add(StageIssue(PipelineDiagnosticSeverity.Error, $"Validation gate for stage '{stage.Id}' was not found.", pipeline.Id, stage, "validation"));
                    pipelineReady = false;
                }
                else
                {
                    // The gate's endpoints are preferred. The output falls back to the declared
                    // output and then to the input, so a pass-through validator reports its input
                    // shape as its output.
                    input = validationGate.InputEndpoint ?? input;
                    output = validationGate.OutputEndpoint ?? output ?? input;
                    // Taken from the gate, so a validator can end up not contract-backed even when
                    // the stage declared endpoints.
                    contractBacked = validationGate.ContractBacked;
                    foreach (var issue in validationGate.Diagnostics)
                    {
                        stageIssues.Add(ConvertValidationGateIssue(issue, pipeline.Id, stage));
                    }
                    // A gate that is not pipeline-ready blocks the stage without adding an issue
                    // of its own; StageStatus still reports "blocked" through the flag.
                    if (!validationGate.PipelineReady)
                    {
                        pipelineReady = false;
                    }
                }
            }
            else if (stage.Kind == "mapper")
            {
                mapper = _mappers.GetMapper(pipeline, stage);
                if (mapper is null)
                {
                    stageIssues.Add(StageIssue(PipelineDiagnosticSeverity.Error, $"Mapper for stage '{stage.Id}' was not found.", pipeline.Id, stage, "mapper"));
                    pipelineReady = false;
                }
                else
                {
                    // Unlike the validator branch, a mapper's output does not fall back to its
                    // input.
                    input = mapper.InputEndpoint ?? input;
                    output = mapper.OutputEndpoint ?? output;
                    contractBacked = mapper.ContractBacked;
                    foreach (var issue in mapper.Diagnostics)
                    {
                        stageIssues.Add(ConvertMapperIssue(issue, pipeline.Id, stage));
                    }
                    if (!mapper.PipelineReady)
                    {
                        pipelineReady = false;
                    }
                }
            }
            else if (IsSinkLike(stage.Kind) && !string.IsNullOrWhiteSpace(stage.DestinationId))
            {
                destination = _destinationContracts.GetContract(stage.DestinationId);
                if (destination is null)
                {
                    stageIssues.Add(StageIssue(PipelineDiagnosticSeverity.Error, $"Destination '{stage.DestinationId}' was not found.", pipeline.Id, stage, "destinationId"));
                    pipelineReady = false;
                }
                else
                {
                    // Only the input comes from the destination contract; the stage's declared
                    // output is kept.
                    input = destination.InputEndpoint;
                    contractBacked = true;
                    stageCapabilities = Merge(stage.RequiredCapabilities, destination.RequiredCapabilities);
                    stagePolicies = Merge(stage.RequiredPolicyCategories, destination.RequiredPolicyCategories);
                    stageSecrets = destination.RequiredSecrets.ToArray();
                    // The stage kind and destination kind are compared case-insensitively here,
                    // unlike the case-sensitive dispatch above.
                    if (!string.Equals(stage.Kind, destination.Kind, StringComparison.OrdinalIgnoreCase))
                    {
                        stageIssues.Add(StageIssue(PipelineDiagnosticSeverity.Error,
                            $"Stage kind '{stage.Kind}' does not match destination kind '{destination.Kind}'.",
                            pipeline.Id, stage, "destinationId"));
                        pipelineReady = false;
                    }
                    if (!destination.PipelineReady)
                    {
                        stageIssues.Add(StageIssue(PipelineDiagnosticSeverity.Error, $"Destination '{destination.Id}' is not pipeline-ready.", pipeline.Id, stage, "destinationId"));
                        pipelineReady = false;
                    }
                }
            }
            else if (!IsKnownKind(stage.Kind))
            {
                stageIssues.Add(StageIssue(PipelineDiagnosticSeverity.Error, $"Stage kind '{stage.Kind}' is not supported.", pipeline.Id, stage, "kind"));
                pipelineReady = false;
            }
            else if (stage.Kind == "mapper" && !contractBacked)
            {
                stageIssues.Add(StageIssue(PipelineDiagnosticSeverity.Warning, "Mapper stage is not contract-backed yet; declare input/output endpoints before automatic execution.", pipeline.Id, stage, "mapper"));
            }
            else if (IsSinkLike(stage.Kind) && input is null)
            {
                stageIssues.Add(StageIssue(PipelineDiagnosticSeverity.Warning, $"{stage.Kind} stage is not contract-backed yet; declare 'destinationId' or a typed input before automatic execution.", pipeline.Id, stage, "input"));
            }
            else if (IsSinkLike(stage.Kind) && string.IsNullOrWhiteSpace(stage.DestinationId))
            {
                stageIssues.Add(StageIssue(PipelineDiagnosticSeverity.Warning, $"{stage.Kind} stage uses direct target fields without a destination contract; prefer 'destinationId' before execution-plan work.", pipeline.Id, stage, "destinationId"));
            }

            // A destination always yields a mutation. Otherwise a mutation is recorded only when
            // the stage declares an expected mutation kind, so a plain source stage contributes
            // none.
            if (destination is not null)
            {
                mutation = CreateExpectedMutation(stage, destination);
                expectedMutations.Add(mutation);
            }
            else if (stage.ExpectedMutationKind is not null)
            {
                mutation = CreateExpectedMutation(stage, null);
                expectedMutations.Add(mutation);
            }

            // These loops feed the pipeline-wide sets; the same per-stage lists are built again
            // for the stage report below.
            foreach (var requirement in CreateRequirements(stage, stageCapabilities, "capability"))
            {
                requiredCapabilities.Add(requirement);
            }
            foreach (var requirement in CreateRequirements(stage, stagePolicies, "policy"))
            {
                requiredPolicies.Add(requirement);
            }
            foreach (var requirement in CreateSecretRequirements(stage, stageSecrets))
            {
                requiredSecrets.Add(requirement);
            }

            // Status is computed from every stage issue, including the ones from the manifest.
            var stageStatus = StageStatus(stageIssues, pipelineReady);
            // Enumerable.Except removes issues already on the stage and also collapses value-equal
            // duplicates among the new ones.
            diagnostics.AddRange(stageIssues.Except(stage.Issues));
            // Endpoints are recorded even for blocked stages, possibly as nulls, so CheckEdges can
            // report unknown endpoints instead of skipping the edge.
            endpoints[stage.Id] = new StageEndpoints(input, output);
            stages.Add(new PipelinePreflightStageReport(
                stage.Id,
                stage.Kind,
                stage.Label,
                stage.ExtractorId,
                stage.DestinationId,
                stageStatus,
                contractBacked,
                pipelineReady,
                destination,
                validationGate,
                mapper,
                input,
                output,
                mutation,
                CreateRequirements(stage, stageCapabilities, "capability"),
                CreateRequirements(stage, stagePolicies, "policy"),
                CreateSecretRequirements(stage, stageSecrets),
                stageIssues));
        }

        // CheckEdges appends edge issues to the same diagnostics list, so an incompatible edge
        // becomes a blocker in CreateReport.
        var edges = CheckEdges(pipeline, endpoints, diagnostics);
        return CreateReport(load, pipeline.Id, pipeline, diagnostics, stages, edges, expectedMutations, requiredCapabilities.ToArray(), requiredPolicies.ToArray(), requiredSecrets.ToArray());
    }

    /// <summary>
    /// The workspace is read outside the lock. Paths are compared case-insensitively, and a null
    /// path matches a null cached path, so a load made with no workspace open is cached as well.
    /// </summary>
    private PipelineManifestLoadResult Load(bool force = false)
    {
        var workspace = _workspaceServices.CurrentWorkspace;
        var workspacePath = workspace?.RootPath;
        lock (_loadSync)
        {
            if (!force && _cachedLoad is not null && string.Equals(_cachedWorkspacePath, workspacePath, StringComparison.OrdinalIgnoreCase))
            {
                return _cachedLoad;
            }

            // The workspace is passed as-is, possibly null; the repository decides what a missing
            // workspace yields.
            _cachedLoad = _repository.Load(workspace);
            _cachedWorkspacePath = workspacePath;
            return _cachedLoad;
        }
    }

    private void Invalidate()
    {
        lock (_loadSync)
        {
            _cachedWorkspacePath = null;
            _cachedLoad = null;
        }
    }

    /// <summary>
    /// Checks only neighbours in list order, so n stages give n - 1 edges, and a pipeline with zero
    /// or one stage gives none.
    /// </summary>
    private IReadOnlyList<PipelinePreflightEdgeReport> CheckEdges(
        PipelineRecord pipeline,
        IReadOnlyDictionary<string, StageEndpoints> endpoints,
        List<PipelineDiagnostic> diagnostics)
    {
        var edges = new List<PipelinePreflightEdgeReport>();
        for (var index = 0; index < pipeline.Stages.Count - 1; index++)
        {
            var source = pipeline.Stages[index];
            var target = pipeline.Stages[index + 1];
            var hasSource = endpoints.TryGetValue(source.Id, out var sourceEndpoints);
            var hasTarget = endpoints.TryGetValue(target.Id, out var targetEndpoints);
            // The null-forgiving operators are sound because each value is read only when
            // TryGetValue returned true.
            var sourceOutput = hasSource ? sourceEndpoints!.Output : null;
            var targetInput = hasTarget ? targetEndpoints!.Input : null;
            var edgeIssues = new List<PipelineDiagnostic>();

            // A missing endpoint on either side produces a warning, not an error. The edge is
            // still marked incompatible and unchecked, and that alone makes the pipeline not
            // preflight-ready in CreateReport.
            if (sourceOutput is null || targetInput is null)
            {
                var reason = sourceOutput is null && targetInput is null
                    ? "Source output and target input endpoints are not both known."
                    : sourceOutput is null
                        ? "Source output endpoint is not known."
                        : "Target input endpoint is not known.";
                edgeIssues.Add(new PipelineDiagnostic(
                    PipelineDiagnosticSeverity.Warning,
                    reason,
                    PipelineId: pipeline.Id,
                    StageId: target.Id,
                    Field: "edge"));
                diagnostics.AddRange(edgeIssues);
                edges.Add(new PipelinePreflightEdgeReport(source.Id, target.Id, "unknown", "none", false, false, [reason], sourceOutput, targetInput, edgeIssues));
                continue;
            }

            // Every endpoint, including those from gates, mappers and destinations, has the
            // extractor endpoint shape, so the extractor contract service judges all edges.
            var compatibility = _extractorContracts.CheckCompatibility(sourceOutput, targetInput);
            if (!compatibility.Compatible)
            {
                // Only a result of "incompatible" is an error. Any other result that is not
                // compatible is a warning, but it still fails the edges.All check in CreateReport.
                edgeIssues.Add(new PipelineDiagnostic(
                    compatibility.Compatibility == "incompatible" ? PipelineDiagnosticSeverity.Error : PipelineDiagnosticSeverity.Warning,
                    $"Stage '{source.Id}' output cannot be confirmed compatible with stage '{target.Id}' input: {string.Join(" ", compatibility.Reasons)}",
                    PipelineId: pipeline.Id,
                    StageId: target.Id,
                    Field: "edge"));
            }

            diagnostics.AddRange(edgeIssues);
            edges.Add(new PipelinePreflightEdgeReport(
                source.Id,
                target.Id,
                compatibility.Compatibility,
                compatibility.Confidence,
                compatibility.Compatible,
                true,
                compatibility.Reasons,
                sourceOutput,
                targetInput,
                edgeIssues));
        }

        return edges;
    }

    private PipelinePreflightReport CreateReport(
        PipelineManifestLoadResult load,
        string pipelineId,
        PipelineRecord? pipeline,
        IReadOnlyList<PipelineDiagnostic> diagnostics,
        IReadOnlyList<PipelinePreflightStageReport> stages,
        IReadOnlyList<PipelinePreflightEdgeReport> edges,
        IReadOnlyList<PipelineExpectedMutation> expectedMutations,
        IReadOnlyList<PipelineRequirement> requiredCapabilities,
        IReadOnlyList<PipelineRequirement> requiredPolicyCategories,
        IReadOnlyList<PipelineSecretRequirement> requiredSecrets)
    {
        // Blockers and warnings are message texts, deduplicated case-insensitively, so identical
        // messages from different sources appear once.
        var blockers = diagnostics
            .Where(issue => issue.Severity == PipelineDiagnosticSeverity.Error)
            .Select(issue => issue.Message)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var warnings = diagnostics
            .Where(issue => issue.Severity == PipelineDiagnosticSeverity.Warning)
            .Select(issue => issue.Message)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var nextActions = CreateNextActions(pipeline, blockers, warnings, expectedMutations);
        // Readiness needs a found pipeline, no error-level diagnostic and every edge compatible.
        // Info diagnostics never affect it.
        var pipelinePreflightReady = pipeline is not null
            && blockers.Length == 0
            && edges.All(edge => edge.Compatible);
        var workspace = _workspaceServices.CurrentWorkspace;
        return new PipelinePreflightReport(
            workspace?.Name,
            workspace?.RootPath,
            workspace is not null,
            load.Exists,
            "pipelines.json",
            DateTimeOffset.UtcNow,
            pipeline is not null,
            pipelineId,
            pipeline,
            pipelinePreflightReady,
            Summary(diagnostics),
            stages,
            edges,
            expectedMutations,
            requiredCapabilities,
            requiredPolicyCategories,
            requiredSecrets,
            blockers,
            warnings,
            nextActions);
    }

    /// <summary>
    /// Returns a single instruction when the pipeline is missing. Otherwise one action is added for
    /// each non-empty category, in a fixed order, and the ready message is used only when all three
    /// are empty.
    /// </summary>
    private static IReadOnlyList<string> CreateNextActions(
        PipelineRecord? pipeline,
        IReadOnlyList<string> blockers,
        IReadOnlyList<string> warnings,
        IReadOnlyList<PipelineExpectedMutation> expectedMutations)
    {
        if (pipeline is null)
        {
            return ["Create or fix the pipeline entry in pipelines.json."];
        }

        var actions = new List<string>();
        if (blockers.Count > 0)
        {
            actions.Add("Fix blockers before proposing execution.");
        }
        if (warnings.Count > 0)
        {
            actions.Add("Review warnings and add missing typed contracts where possible.");
        }
        if (expectedMutations.Count > 0)
        {
            actions.Add("Review expected future mutations before any execution-plan work.");
        }
        if (actions.Count == 0)
        {
            actions.Add("Pipeline is preflight-ready; next slice can build typed sinks or bounded execution planning.");
        }

        return actions;
    }

    private static PipelineExpectedMutation CreateExpectedMutation(PipelineStageRecord stage, DestinationContractSummary? destination)
    {
        // The destination's target wins. Without a destination, queue, store and index stages
        // prefer their specific name field, then Target, then the stage id; other kinds go from
        // Target to the stage id.
        var target = destination?.Target ?? (stage.Kind switch
        {
            "queue" => stage.QueueName ?? stage.Target ?? stage.Id,
            "store" => stage.CollectionName ?? stage.Target ?? stage.Id,
            "index" => stage.IndexName ?? stage.Target ?? stage.Id,
            "export" => stage.Target ?? stage.Id,
            "sink" => stage.Target ?? stage.Id,
            _ => stage.Target ?? stage.Id
        });

        return new PipelineExpectedMutation(
            stage.Id,
            destination?.Id ?? stage.DestinationId,
            destination?.Mutation.Kind ?? stage.ExpectedMutationKind ?? stage.Kind,
            target,
            destination?.Input.SchemaPath ?? stage.Input?.SchemaPath ?? stage.PayloadSchemaPath ?? stage.SchemaPath,
            destination?.Mutation.Description ?? $"Future execution would perform '{destination?.Mutation.Kind ?? stage.ExpectedMutationKind}' against '{target}'.",
            destination is null ? stage.RequiredCapabilities : Merge(stage.RequiredCapabilities, destination.RequiredCapabilities),
            destination is null ? stage.RequiredPolicyCategories : Merge(stage.RequiredPolicyCategories, destination.RequiredPolicyCategories),
            destination?.RequiredSecrets ?? [],
            destination?.WorkflowName,
            string.IsNullOrWhiteSpace(destination?.Mutation.WorkflowStage) ? null : destination.Mutation.WorkflowStage.Trim(),
            string.IsNullOrWhiteSpace(destination?.Mutation.WorkflowStage) ? "unavailable" : "destination.mutation.workflowStage");
    }

    /// <summary>
    /// Blank names are dropped and case-insensitive repeats keep their first spelling. Each
    /// remaining name becomes a requirement tagged with the stage id and the given kind.
    /// </summary>
    private static IReadOnlyList<PipelineRequirement> CreateRequirements(PipelineStageRecord stage, IReadOnlyList<string> names, string kind)
    {
        return names
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(name => new PipelineRequirement(stage.Id, kind, name, $"Stage '{stage.Id}' requires {kind} '{name}'."))
            .ToArray();
    }

    private static IReadOnlyList<PipelineSecretRequirement> CreateSecretRequirements(PipelineStageRecord stage, IReadOnlyList<DestinationSecretRequirement> secrets)
    {
        return secrets
            .Where(secret => !string.IsNullOrWhiteSpace(secret.Name))
            .GroupBy(secret => $"{secret.Name}|{secret.Alias}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Select(secret => new PipelineSecretRequirement(
                stage.Id,
                secret.Name,
                secret.Alias,
                secret.Purpose,
                secret.Required,
                $"Stage '{stage.Id}' requires secret metadata '{secret.Name}'."))
            .ToArray();
    }

    /// <summary>
    /// Items from the first list come first. Blank values are dropped and case-insensitive repeats
    /// are removed, so ["Read", "read"] plus ["write"] gives ["Read", "write"].
    /// </summary>
    private static IReadOnlyList<string> Merge(IReadOnlyList<string> first, IReadOnlyList<string> second)
    {
        return first.Concat(second)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Wraps a declared stage endpoint in the extractor endpoint shape so that CheckCompatibility
    /// can compare it. The id is prefixed with "pipeline:" to mark where it came from.
    /// </summary>
    private static ExtractorContractEndpointSummary? ToContractEndpoint(string stageId, PipelineStageEndpoint? endpoint)
    {
        if (endpoint is null)
        {
            return null;
        }

        return new ExtractorContractEndpointSummary(
            "pipeline:" + stageId,
            endpoint.Role,
            endpoint.SchemaPath,
            endpoint.Type,
            endpoint.ItemType,
            endpoint.CollectionType,
            endpoint.Aliases,
            endpoint.PathIsSafe && (endpoint.SchemaPath is null || endpoint.Exists || endpoint.HasInlineSchema));
    }

    private static PipelineDiagnostic StageIssue(PipelineDiagnosticSeverity severity, string message, string pipelineId, PipelineStageRecord stage, string field)
    {
        return new PipelineDiagnostic(severity, message, PipelineId: pipelineId, StageId: stage.Id, Field: field);
    }

    private static PipelineDiagnostic ConvertValidationGateIssue(PipelineValidationGateDiagnostic issue, string pipelineId, PipelineStageRecord stage)
    {
        // Any gate severity other than Warning or Error becomes Info.
        var severity = issue.Severity switch
        {
            PipelineValidationGateDiagnosticSeverity.Warning => PipelineDiagnosticSeverity.Warning,
            PipelineValidationGateDiagnosticSeverity.Error => PipelineDiagnosticSeverity.Error,
            _ => PipelineDiagnosticSeverity.Info
        };

        // The gate's own pipeline and stage ids take precedence; the current ones are used only
        // when the gate left them null.
        return new PipelineDiagnostic(
            severity,
            issue.Message,
            issue.PipelineId ?? pipelineId,
            StageId: issue.StageId ?? stage.Id,
            Field: issue.Field,
            SchemaPath: issue.SchemaPath);
    }

    private static PipelineDiagnostic ConvertMapperIssue(PipelineMapperDiagnostic issue, string pipelineId, PipelineStageRecord stage)
    {
        // Mapper diagnostics already use the pipeline severity type, so only the ids need
        // defaults.
        return new PipelineDiagnostic(
            issue.Severity,
            issue.Message,
            issue.PipelineId ?? pipelineId,
            StageId: issue.StageId ?? stage.Id,
            Field: issue.Field,
            SchemaPath: issue.SchemaPath);
    }

    /// <summary>
    /// An error or a cleared ready flag both give "blocked". The flag covers gates and mappers that
    /// are not ready without reporting an issue. Otherwise any warning gives "warning", and a stage
    /// with only info issues or none is "ready".
    /// </summary>
    private static string StageStatus(IReadOnlyList<PipelineDiagnostic> diagnostics, bool pipelineReady)
    {
        if (diagnostics.Any(issue => issue.Severity == PipelineDiagnosticSeverity.Error))
        {
            return "blocked";
        }

        if (!pipelineReady)
        {
            return "blocked";
        }

        if (diagnostics.Any(issue => issue.Severity == PipelineDiagnosticSeverity.Warning))
        {
            return "warning";
        }

        return "ready";
    }

    private static bool IsKnownKind(string kind)
    {
        // Case-sensitive list of the nine stage kinds that Preflight accepts.
        return kind is "source" or "mapper" or "export" or "extractor" or "validator" or "queue" or "store" or "index" or "sink";
    }

    private static bool IsSinkLike(string kind)
    {
        // The subset of kinds that may resolve a destination contract and produce mutations.
        return kind is "queue" or "store" or "export" or "index" or "sink";
    }

    /// <summary>
    /// The final flag is true exactly when at least one error is present.
    /// </summary>
    private static PipelineDiagnosticsSummary Summary(IReadOnlyList<PipelineDiagnostic> diagnostics)
    {
        var errorCount = diagnostics.Count(issue => issue.Severity == PipelineDiagnosticSeverity.Error);
        return new PipelineDiagnosticsSummary(
            errorCount,
            diagnostics.Count(issue => issue.Severity == PipelineDiagnosticSeverity.Warning),
            diagnostics.Count(issue => issue.Severity == PipelineDiagnosticSeverity.Info),
            errorCount > 0);
    }

    /// <summary>
    /// Holds a stage's final input and output endpoints for CheckEdges; either one may be null.
    /// </summary>
    private sealed record StageEndpoints(ExtractorContractEndpointSummary? Input, ExtractorContractEndpointSummary? Output);

    /// <summary>
    /// Keys include the stage id, so the same capability required by two stages is kept twice. Only
    /// repeats within one stage, compared case-insensitively, are dropped.
    /// </summary>
    private sealed class OrderedRequirementSet
    {
        private readonly List<PipelineRequirement> _items = [];
        private readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);

        public void Add(PipelineRequirement requirement)
        {
            var key = $"{requirement.Kind}|{requirement.Name}|{requirement.StageId}";
            if (_seen.Add(key))
            {
                _items.Add(requirement);
            }
        }

        public PipelineRequirement[] ToArray() => _items.ToArray();
    }

    private sealed class OrderedSecretRequirementSet
    {
        private readonly List<PipelineSecretRequirement> _items = [];
        private readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);

        public void Add(PipelineSecretRequirement requirement)
        {
            // As with OrderedRequirementSet, a repeat is dropped only when stage, name and alias
            // all match case-insensitively.
            var key = $"{requirement.StageId}|{requirement.Name}|{requirement.Alias}";
            if (_seen.Add(key))
            {
                _items.Add(requirement);
            }
        }

        public PipelineSecretRequirement[] ToArray() => _items.ToArray();
    }
}
