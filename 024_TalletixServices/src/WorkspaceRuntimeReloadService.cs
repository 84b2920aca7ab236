/*
 * Reloads a workspace's runtime configuration from disk into in-memory registries and reports
 * which client views must refresh. Reload normalizes the requested scope and path. BuildTargets
 * then turns them into ReloadTargetPlan entries: either fixed config files for a scope, or one
 * plan that CreateTargetForPath classifies from a path. ApplyTarget validates each plan's JSON and
 * dispatches on kind and scope to a loader on the tool registry, worker service, event dispatcher,
 * extractor, monitor or pipeline services, or the workspace manager. Each plan carries changed
 * areas and client invalidation keys, which Reload merges in first-seen order; a dry run validates
 * and describes plans without calling any loader.
 */
using System.Text.Json;
using Talletix.Scripting;
using Talletix.Data;

namespace Talletix.Services;

public sealed class WorkspaceRuntimeReloadService : IWorkspaceRuntimeReloadService
{
    /// <summary>
    /// Accepted request scopes, matched case-sensitively after trimming in NormalizeScope. The
    /// "workflow" literal used as a plan scope elsewhere is a different value and is not an
    /// accepted request scope.
    /// </summary>
    private const string AutoScope = "auto";
    private const string WorkspaceScope = "workspace";
    private const string ActiveWorkflowScope = "activeWorkflow";
    private const string AllScope = "all";
    /// <summary>
    /// Shared parse options for ValidateJson. Comments are skipped and trailing commas are allowed,
    /// so a config file containing either still counts as valid JSON.
    /// </summary>
    private static readonly JsonDocumentOptions JsonDocumentOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    private readonly WorkspaceServiceManager _workspaceServices;
    private readonly IWorkspaceToolRegistry _toolRegistry;
    private readonly IQueueWorkerService _workerService;
    private readonly IScriptEventDispatcher _eventDispatcher;
    private readonly IDomMutationRuntimeService _domMutationRuntime;
    private readonly IExtractorDescriptorService _extractors;
    private readonly ISourceMonitorDescriptorService _sourceMonitors;
    /// <summary>
    /// Both trailing dependencies may be null. Without the event bus no reload events are
    /// published. Without the pipeline service, pipeline plans report not applied and extractor
    /// reloads skip the pipeline refresh.
    /// </summary>
    private readonly IOperationalEventBus? _operationalEvents;
    private readonly IPipelinePreflightService? _pipelines;

    public WorkspaceRuntimeReloadService(
        WorkspaceServiceManager workspaceServices,
        IWorkspaceToolRegistry toolRegistry,
        IQueueWorkerService workerService,
        IScriptEventDispatcher eventDispatcher,
        IDomMutationRuntimeService domMutationRuntime,
        IExtractorDescriptorService extractors,
        ISourceMonitorDescriptorService sourceMonitors,
        IOperationalEventBus? operationalEvents = null,
        IPipelinePreflightService? pipelines = null)
    {
        _workspaceServices = workspaceServices;
        _toolRegistry = toolRegistry;
        _workerService = workerService;
        _eventDispatcher = eventDispatcher;
        _domMutationRuntime = domMutationRuntime;
        _extractors = extractors;
        _sourceMonitors = sourceMonitors;
        _operationalEvents = operationalEvents;
        _pipelines = pipelines;
    }

    /// <summary>
    /// Throws InvalidOperationException when no workspace is open and ArgumentException for an
    /// unknown scope, both before any event is published. Loader failures become errors on their
    /// own target rather than exceptions. Only an exception escaping ApplyTarget aborts the loop;
    /// it publishes a failed event and is rethrown, and no completed event is sent.
    /// </summary>
    public WorkspaceRuntimeReloadResult Reload(WorkspaceRuntimeReloadRequest request)
    {
        var workspace = _workspaceServices.CurrentWorkspace
                        ?? throw new InvalidOperationException("No workspace is open.");
        var scope = NormalizeScope(request.Scope);
        var path = NormalizeOptionalPath(request.Path);
        // Workflow config is added only when the caller asks for it under auto or all scope. Under
        // activeWorkflow scope BuildTargets adds it regardless of this flag, and under workspace
        // scope it never does.
        var includeWorkflow = (scope == AutoScope || scope == AllScope) && request.IncludeWorkflow;
        var warnings = new List<string>();
        var errors = new List<string>();

        // Planning warnings, such as no active workflow or a path in an inactive workflow, go
        // straight into the shared list before any target runs.
        var targets = BuildTargets(workspace, scope, path, includeWorkflow, warnings);
        // Published after planning so the event can carry the target count and paths, for example
        // seven root config files for a workspace-scope request.
        _operationalEvents?.Publish(new WorkspaceRuntimeReloadRequestedEvent(
            DateTimeOffset.UtcNow,
            workspace.Name,
            workspace.RootPath,
            _workspaceServices.ActiveWorkflowName,
            scope,
            path,
            request.DryRun,
            targets.Count,
            targets.Select(target => target.Path).ToArray()));
        // Changed areas and invalidations are merged across targets with case-insensitive
        // de-duplication, keeping the order in which each key first appeared.
        var applied = new List<WorkspaceRuntimeReloadTarget>();
        var changedAreas = new OrderedStringSet();
        var clientInvalidations = new OrderedStringSet();

        try
        {
            foreach (var plan in targets)
            {
                // Targets are applied in plan order, so under scope all the workspace tools,
                // workers and events load before the workflow ones.
                var result = ApplyTarget(workspace, plan, request.DryRun);
                applied.Add(result);

                foreach (var area in plan.ChangedAreas)
                    changedAreas.Add(area);

                foreach (var invalidation in plan.ClientInvalidations)
                    clientInvalidations.Add(invalidation);

                // A non-active-workflow warning arrives twice: once from planning and once through
                // the target's own warnings. The Distinct call below collapses the copy.
                foreach (var warning in result.Warnings)
                    warnings.Add(warning);

                foreach (var error in result.Errors)
                    errors.Add(error);
            }
        }
        catch (Exception ex)
        {
            // Reached only by exceptions that escape ApplyTarget, for example an unexpected
            // exception type from JSON validation. The message reaches only the failed event,
            // because the rethrow means no result is built.
            errors.Add(ex.Message);
            _operationalEvents?.Publish(new WorkspaceRuntimeReloadFailedEvent(
                DateTimeOffset.UtcNow,
                workspace.Name,
                workspace.RootPath,
                _workspaceServices.ActiveWorkflowName,
                scope,
                path,
                request.DryRun,
                ex.Message));
            throw;
        }

        // True only when this is not a dry run, no target recorded an error, and at least one
        // target was applied. A validation error in one file makes this false even if the other
        // files loaded. Extractor and monitor issues are carried as warnings, so they do not clear
        // it.
        var reloaded = !request.DryRun && errors.Count == 0 && applied.Any(target => target.Applied);
        // Warnings and errors are de-duplicated case-insensitively here, keeping the first
        // occurrence of each.
        var reloadResult = new WorkspaceRuntimeReloadResult(
            workspace.Name,
            workspace.RootPath,
            _workspaceServices.ActiveWorkflowName,
            scope,
            path,
            request.DryRun,
            reloaded,
            applied,
            changedAreas.ToArray(),
            clientInvalidations.ToArray(),
            warnings.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            errors.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        _operationalEvents?.Publish(new WorkspaceRuntimeReloadCompletedEvent(
            DateTimeOffset.UtcNow,
            reloadResult.WorkspaceName,
            reloadResult.WorkspacePath,
            reloadResult.ActiveWorkflowName,
            reloadResult.Scope,
            reloadResult.Path,
            reloadResult.DryRun,
            reloadResult.Applied,
            reloadResult.Targets.Count,
            reloadResult.Targets.Count(target => target.Applied),
            reloadResult.Targets.Count(target => target.Errors.Count > 0),
            reloadResult.ChangedAreas,
            reloadResult.ClientInvalidations,
            reloadResult.Warnings,
            reloadResult.Errors));

        return reloadResult;
    }

    /// <summary>
    /// Turns the scope and path into plans. With scope all, IncludeWorkflow set and active workflow
    /// billing, it yields seven workspace plans, then three billing plans. Scope activeWorkflow
    /// yields only the three workflow plans. Scope auto with a path yields exactly one plan,
    /// classified from that path.
    /// </summary>
    private IReadOnlyList<ReloadTargetPlan> BuildTargets(
        Workspace workspace,
        string scope,
        string? path,
        bool includeWorkflow,
        List<string> warnings)
    {
        // With auto scope, a path narrows the reload to that one file and the fixed config lists
        // are skipped.
        if (path is not null && scope == AutoScope)
            return [CreateTargetForPath(workspace, path, warnings)];

        var targets = new List<ReloadTargetPlan>();

        if (scope == AutoScope || scope == WorkspaceScope || scope == AllScope)
            AddWorkspaceConfigTargets(workspace, targets);

        // The second condition means auto and all also need includeWorkflow, while activeWorkflow
        // scope always qualifies.
        if ((scope == AutoScope || scope == ActiveWorkflowScope || scope == AllScope) &&
            (scope == ActiveWorkflowScope || includeWorkflow))
        {
            AddActiveWorkflowConfigTargets(workspace, targets, warnings);
        }

        // Under a non-auto scope, the path is used only as a fallback when the scope produced no
        // plans. That happens for activeWorkflow scope when no workflow is active.
        if (path is not null && targets.Count == 0)
            targets.Add(CreateTargetForPath(workspace, path, warnings));

        return targets;
    }

    /// <summary>
    /// One plan per root config file, built whether or not the file exists. A missing file skips
    /// JSON validation in ApplyTarget but still reaches its loader.
    /// </summary>
    private void AddWorkspaceConfigTargets(Workspace workspace, List<ReloadTargetPlan> targets)
    {
        targets.Add(CreateConfigTarget(workspace, "tools", WorkspaceScope, null, "tools.json"));
        targets.Add(CreateConfigTarget(workspace, "workers", WorkspaceScope, null, "queues.json"));
        targets.Add(CreateConfigTarget(workspace, "events", WorkspaceScope, null, "events.json"));
        targets.Add(CreateConfigTarget(workspace, "extractors", WorkspaceScope, null, "extractors.json"));
        targets.Add(CreateConfigTarget(workspace, "monitors", WorkspaceScope, null, "monitors.json"));
        targets.Add(CreateConfigTarget(workspace, "destinations", WorkspaceScope, null, "destinations.json"));
        targets.Add(CreateConfigTarget(workspace, "pipelines", WorkspaceScope, null, "pipelines.json"));
    }

    private void AddActiveWorkflowConfigTargets(
        Workspace workspace,
        List<ReloadTargetPlan> targets,
        List<string> warnings)
    {
        var workflowName = _workspaceServices.ActiveWorkflowName;
        // Without an active workflow, no workflow plans are added and a warning explains why.
        // Under activeWorkflow scope this leaves the list empty, so a supplied path is planned
        // instead.
        if (string.IsNullOrWhiteSpace(workflowName))
        {
            warnings.Add("No active workflow is selected; workflow-scoped runtime config was not reloaded.");
            return;
        }

        // Only tools, queues and events are reloaded per workflow. These relative paths are
        // normalized again in CreateConfigTarget.
        targets.Add(CreateConfigTarget(workspace, "tools", "workflow", workflowName, "workflows/" + workflowName + "/tools.json"));
        targets.Add(CreateConfigTarget(workspace, "workers", "workflow", workflowName, "workflows/" + workflowName + "/queues.json"));
        targets.Add(CreateConfigTarget(workspace, "events", "workflow", workflowName, "workflows/" + workflowName + "/events.json"));
    }

    /// <summary>
    /// Classifies one normalized path into a plan, and the order of the checks decides overlaps.
    /// For example, workflows/billing/queues.json becomes a workflow workers plan when billing is
    /// active. When another workflow is active, it becomes a workflowFile plan with a warning.
    /// </summary>
    private ReloadTargetPlan CreateTargetForPath(Workspace workspace, string path, List<string> warnings)
    {
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // A single segment is a file at the workspace root. Known config names map to their kind;
        // any other name, including a bare workflows entry, becomes a plain file plan.
        if (segments.Length == 1)
        {
            return segments[0].ToLowerInvariant() switch
            {
                "tools.json" => CreateConfigTarget(workspace, "tools", WorkspaceScope, null, path),
                "queues.json" => CreateConfigTarget(workspace, "workers", WorkspaceScope, null, path),
                "events.json" => CreateConfigTarget(workspace, "events", WorkspaceScope, null, path),
                "extractors.json" => CreateConfigTarget(workspace, "extractors", WorkspaceScope, null, path),
                "monitors.json" => CreateConfigTarget(workspace, "monitors", WorkspaceScope, null, path),
                "destinations.json" => CreateConfigTarget(workspace, "destinations", WorkspaceScope, null, path),
                "pipelines.json" => CreateConfigTarget(workspace, "pipelines", WorkspaceScope, null, path),
                "extractors.schema.json" => CreateFileTarget(
                    workspace,
                    path,
                    "extractorSchema",
                    WorkspaceScope,
                    null,
                    "No in-memory reload is required; extractor schema is used by workspace authoring and validation.",
                    ["workspace.extractors", "workspace.extractorContracts", "workspace.extractorCertification", "workspace.validationGates", "workspace.mappers"],
                    ["workspace.extractors.list",
                        "workspace.extractors.validate",
                        "workspace.extractors.contracts.list",
                        "workspace.extractors.contracts.validate",
                        "workspace.extractors.contracts.compatibility.check",
                        "workspace.extractors.certification.plan",
                        "workspace.destinations.list",
                        "workspace.destinations.get",
                        "workspace.destinations.validate",
                        "workspace.destinations.compatibility.check",
                        "workspace.pipelines.list",
                        "workspace.pipelines.get",
                        "workspace.pipelines.validate",
                        "workspace.pipelines.preflight",
                        "workspace.pipelines.execution.plan",
                        "workspace.validationGates.list",
                        "workspace.validationGates.get",
                        "workspace.validationGates.validate",
                        "workspace.validationGates.sample.check",
                        "workspace.mappers.list",
                        "workspace.mappers.get",
                        "workspace.mappers.validate",
                        "workspace.mappers.sample.transform",
                        "workspace.files.context",
                        "workspace.files.tree",
                        "dashboard.snapshot"]),
                _ => CreateFileTarget(workspace, path, "file", WorkspaceScope, null, "No runtime registry reload is required for this workspace file.")
            };
        }

        // Only the two shared files directly under workflows/ are special-cased here. Other
        // two-segment paths under workflows fall through to the later checks.
        if (segments.Length == 2 && string.Equals(segments[0], "workflows", StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(path, "workflows/workflow-operations.json", StringComparison.OrdinalIgnoreCase))
            {
                return CreateFileTarget(
                    workspace,
                    path,
                    "workflowOperations",
                    WorkspaceScope,
                    null,
                    "No in-memory reload is required; workflow operations are read from disk on demand.",
                    ["workflow.operations"],
                    ["workflows.list", "dashboard.snapshot", "workspace.files.context", "workspace.files.tree"]);
            }

            if (string.Equals(path, "workflows/workflow-map.json", StringComparison.OrdinalIgnoreCase))
            {
                return CreateFileTarget(
                    workspace,
                    path,
                    "workflowMap",
                    WorkspaceScope,
                    null,
                    "No in-memory reload is required; workflow map data is read from disk on demand.",
                    ["workflow.map"],
                    ["workflows.list", "dashboard.snapshot", "workspace.files.context", "workspace.files.tree"]);
            }
        }

        // These suffix checks apply at any depth and run before the workflow branch. So a
        // *.pipeline.json file under workflows/name/ still becomes a workspace pipelines plan.
        if (path.EndsWith(".extractor.json", StringComparison.OrdinalIgnoreCase))
            return CreateConfigTarget(workspace, "extractors", WorkspaceScope, null, path);

        if (path.EndsWith(".monitor.json", StringComparison.OrdinalIgnoreCase))
            return CreateConfigTarget(workspace, "monitors", WorkspaceScope, null, path);

        if (path.EndsWith(".pipeline.json", StringComparison.OrdinalIgnoreCase))
            return CreateConfigTarget(workspace, "pipelines", WorkspaceScope, null, path);

        // The file kind comes from the third segment, so workflows/billing/scripts/run.js is
        // handled by its scripts folder rather than by its own file name.
        if (segments.Length >= 3 && string.Equals(segments[0], "workflows", StringComparison.OrdinalIgnoreCase))
        {
            var workflowName = segments[1];
            var fileName = segments[2];
            // A path in any workflow other than the active one, or any workflow when none is
            // active, is reported but never loaded.
            if (!IsActiveWorkflow(workflowName))
                return CreateNonActiveWorkflowTarget(workspace, path, workflowName, warnings);

            return fileName.ToLowerInvariant() switch
            {
                "tools.json" => CreateConfigTarget(workspace, "tools", "workflow", workflowName, path),
                "queues.json" => CreateConfigTarget(workspace, "workers", "workflow", workflowName, path),
                "events.json" => CreateConfigTarget(workspace, "events", "workflow", workflowName, path),
                "workflow-ledger.schema.json" => CreateConfigTarget(workspace, "ledgerSchema", "workflow", workflowName, path),
                "workflow-ledger.display.json" => CreateConfigTarget(workspace, "ledgerDisplay", "workflow", workflowName, path),
                "scripts" => CreateScriptTarget(workspace, path, workflowName),
                "views" => CreateFileTarget(workspace, path, "view", "workflow", workflowName, "No runtime registry reload is required for this workflow view file."),
                _ => CreateFileTarget(workspace, path, "file", "workflow", workflowName, "No runtime registry reload is required for this workflow file.")
            };
        }

        // From here on only the first segment is inspected, so files at any depth under scripts,
        // lib, schemas or views follow that folder's rule.
        if (string.Equals(segments[0], "scripts", StringComparison.OrdinalIgnoreCase))
            return CreateScriptTarget(workspace, path, null);

        if (string.Equals(segments[0], "lib", StringComparison.OrdinalIgnoreCase))
            return CreateLibraryTarget(workspace, path);

        // Any file under schemas becomes a no-op plan. Its explicit area and invalidation lists
        // refresh contract, destination, pipeline, validation gate and mapper views.
        if (string.Equals(segments[0], "schemas", StringComparison.OrdinalIgnoreCase))
        {
            return CreateFileTarget(
                workspace,
                path,
                "extractorContractSchema",
                WorkspaceScope,
                null,
                "No in-memory reload is required; extractor and destination contract schemas are read from disk on demand.",
                ["workspace.extractorContracts", "workspace.extractorCertification", "workspace.destinations", "workspace.validationGates", "workspace.mappers"],
                ["workspace.extractors.contracts.list",
                    "workspace.extractors.contracts.validate",
                    "workspace.extractors.contracts.compatibility.check",
                    "workspace.extractors.certification.plan",
                    "workspace.destinations.list",
                    "workspace.destinations.get",
                    "workspace.destinations.validate",
                    "workspace.destinations.compatibility.check",
                    "workspace.pipelines.list",
                    "workspace.pipelines.get",
                    "workspace.pipelines.validate",
                    "workspace.pipelines.preflight",
                    "workspace.pipelines.execution.plan",
                    "workspace.validationGates.list",
                    "workspace.validationGates.get",
                    "workspace.validationGates.validate",
                    "workspace.validationGates.sample.check",
                    "workspace.mappers.list",
                    "workspace.mappers.get",
                    "workspace.mappers.validate",
                    "workspace.mappers.sample.transform",
                    "workspace.files.context",
                    "workspace.files.tree",
                    "dashboard.snapshot"]);
        }

        if (string.Equals(segments[0], "views", StringComparison.OrdinalIgnoreCase))
            return CreateFileTarget(workspace, path, "view", WorkspaceScope, null, "No runtime registry reload is required for this workspace view file.");

        // A file outside the known folders still gets extractor invalidations if some extractor
        // descriptor names it as its implementation.
        if (IsReferencedExtractorImplementationPath(path))
            return CreateExtractorImplementationTarget(workspace, path, WorkspaceScope, null);

        return CreateFileTarget(workspace, path, "file", WorkspaceScope, null, "No runtime registry reload is required for this workspace file.");
    }

    /// <summary>
    /// Plans a config file that has a loader or JSON validation. Exists is checked on the absolute
    /// path, and areas and invalidations are derived from the kind and scope. For example, a
    /// workspace pipelines plan gets three areas and seventeen invalidation keys: the base four,
    /// five pipeline keys, four mapper keys and four gate keys.
    /// </summary>
    private ReloadTargetPlan CreateConfigTarget(
        Workspace workspace,
        string kind,
        string scope,
        string? workflowName,
        string path)
    {
        var normalized = NormalizePath(path);
        var fullPath = workspace.GetAbsolutePath(normalized);
        var changedAreas = GetChangedAreas(kind, scope);
        var invalidations = GetInvalidations(changedAreas);
        return new ReloadTargetPlan(kind, scope, workflowName, normalized, File.Exists(fullPath), changedAreas, invalidations);
    }

    /// <summary>
    /// A script takes workflow scope only when a workflow name is given. A script that an extractor
    /// references becomes an extractor implementation plan instead of a plain script plan.
    /// </summary>
    private ReloadTargetPlan CreateScriptTarget(Workspace workspace, string path, string? workflowName)
    {
        var scope = string.IsNullOrWhiteSpace(workflowName) ? WorkspaceScope : "workflow";
        if (IsReferencedExtractorImplementationPath(path))
            return CreateExtractorImplementationTarget(workspace, path, scope, workflowName);

        return CreateFileTarget(
            workspace,
            path,
            "script",
            scope,
            workflowName,
            "No runtime registry reload is required; future script execution will read the saved script file.");
    }

    private ReloadTargetPlan CreateLibraryTarget(Workspace workspace, string path)
    {
        if (IsReferencedExtractorImplementationPath(path))
            return CreateExtractorImplementationTarget(workspace, path, WorkspaceScope, null);

        return CreateFileTarget(workspace, path, "library", WorkspaceScope, null, "No runtime registry reload is required; future script execution will read the saved library file.");
    }

    /// <summary>
    /// A no-op file plan with four extractor-related areas. Through GetInvalidations these add the
    /// extractor, health, contract, certification, pipeline, mapper and validation gate keys on top
    /// of the base four.
    /// </summary>
    private ReloadTargetPlan CreateExtractorImplementationTarget(
        Workspace workspace,
        string path,
        string scope,
        string? workflowName)
    {
        var changedAreas = new[]
        {
            "workspace.extractors",
            "workspace.extractorContracts",
            "workspace.extractorCertification",
            "workspace.pipelines"
        };
        return CreateFileTarget(
            workspace,
            path,
            "extractorImplementation",
            scope,
            workflowName,
            "No runtime registry reload is required; extractor, contract, certification, and pipeline views should refresh because this file is referenced by an extractor.",
            changedAreas,
            GetInvalidations(changedAreas));
    }

    /// <summary>
    /// Loads the extractor inventory on every call and compares each implementation path after the
    /// same slash normalization, ignoring case. Any exception while loading or scanning counts as
    /// not referenced, so an extractors config that cannot be read falls back to the plain
    /// classification.
    /// </summary>
    private bool IsReferencedExtractorImplementationPath(string path)
    {
        var normalizedPath = NormalizePath(path);
        try
        {
            var inventory = _extractors.LoadCurrentWorkspace();
            return inventory.Extractors.Any(extractor =>
                !string.IsNullOrWhiteSpace(extractor.ImplementationPath) &&
                string.Equals(NormalizePath(extractor.ImplementationPath!), normalizedPath, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Plans a file that needs no registry reload. Without explicit lists it reports the
    /// workspace.files area and three invalidations, which omits the control room key that
    /// GetInvalidations always adds.
    /// </summary>
    private ReloadTargetPlan CreateFileTarget(
        Workspace workspace,
        string path,
        string kind,
        string scope,
        string? workflowName,
        string summary,
        IReadOnlyList<string>? changedAreas = null,
        IReadOnlyList<string>? invalidations = null)
    {
        var normalized = NormalizePath(path);
        return new ReloadTargetPlan(
            kind,
            scope,
            workflowName,
            normalized,
            File.Exists(workspace.GetAbsolutePath(normalized)),
            changedAreas ?? ["workspace.files"],
            invalidations ?? ["workspace.files.context", "workspace.files.tree", "dashboard.snapshot"],
            summary);
    }

    /// <summary>
    /// Produces a plan that is never applied, for a file in a workflow other than the active one.
    /// The warning goes to the shared planning list and is also stored on the plan, where it
    /// doubles as the summary shown for the target.
    /// </summary>
    private ReloadTargetPlan CreateNonActiveWorkflowTarget(
        Workspace workspace,
        string path,
        string workflowName,
        List<string> warnings)
    {
        var activeWorkflow = _workspaceServices.ActiveWorkflowName;
        var warning = activeWorkflow is null
            ? $"Path belongs to workflow '{workflowName}', but no workflow is active; no workflow runtime reload was applied."
            : $"Path belongs to workflow '{workflowName}', but active workflow is '{activeWorkflow}'; no workflow runtime reload was applied.";
        warnings.Add(warning);

        return new ReloadTargetPlan(
            "workflowFile",
            "workflow",
            workflowName,
            NormalizePath(path),
            File.Exists(workspace.GetAbsolutePath(path)),
            ["workspace.files"],
            ["workspace.files.context", "workspace.files.tree", "workflows.list", "dashboard.snapshot"],
            warning,
            [warning]);
    }

    /// <summary>
    /// Applies one plan. Validation runs first, even on dry runs, so a dry run still reports broken
    /// JSON; the dry run then returns before any loader is called. On a real run, a validation
    /// error skips the loader, so this call leaves the registry untouched. Loader exceptions are
    /// caught below, but validation runs outside that try block.
    /// </summary>
    private WorkspaceRuntimeReloadTarget ApplyTarget(
        Workspace workspace,
        ReloadTargetPlan plan,
        bool dryRun)
    {
        var errors = new List<string>();
        // Starts from the warnings stored on the plan, copied into a new list that loaders can
        // append to.
        var warnings = new List<string>(plan.Warnings ?? []);
        if (ShouldValidateJson(plan.Kind))
        {
            // A missing file produces no validation error and goes on to its loader. For
            // extractors and monitors, the loader then reports an empty inventory.
            var validationError = plan.Exists ? ValidateJson(workspace.GetAbsolutePath(plan.Path)) : null;
            if (validationError is not null)
                errors.Add(validationError);
        }

        if (dryRun)
        {
            return plan.ToTarget(
                applied: false,
                summary: errors.Count == 0
                    ? $"Dry run: {DescribeTarget(plan)} would be reloaded."
                    : $"Dry run: {DescribeTarget(plan)} has validation errors and would not be reloaded.",
                warnings: warnings,
                errors: errors);
        }

        if (errors.Count > 0)
        {
            return plan.ToTarget(
                applied: false,
                summary: $"Skipped {DescribeTarget(plan)} because validation failed.",
                warnings: warnings,
                errors: errors);
        }

        try
        {
            // Dispatch needs both kind and scope, and workspace-only kinds match only at workspace
            // scope. Kinds with no branch here, such as destinations and the schema kinds, are
            // validated above but end in the no-op result. A null NoOpSummary falls back to a
            // generic text.
            return plan.Kind switch
            {
                "tools" when plan.Scope == WorkspaceScope => ApplyWorkspaceTools(workspace, plan, warnings),
                "tools" when plan.Scope == "workflow" => ApplyWorkflowTools(workspace, plan, warnings),
                "workers" when plan.Scope == WorkspaceScope => ApplyWorkspaceWorkers(workspace, plan, warnings),
                "workers" when plan.Scope == "workflow" => ApplyWorkflowWorkers(workspace, plan, warnings),
                "events" when plan.Scope == WorkspaceScope => ApplyWorkspaceEvents(workspace, plan, warnings),
                "events" when plan.Scope == "workflow" => ApplyWorkflowEvents(workspace, plan, warnings),
                "extractors" when plan.Scope == WorkspaceScope => ApplyWorkspaceExtractors(plan, warnings),
                "monitors" when plan.Scope == WorkspaceScope => ApplyWorkspaceMonitors(plan, warnings),
                "pipelines" when plan.Scope == WorkspaceScope => ApplyWorkspacePipelines(plan, warnings),
                "ledgerSchema" => ApplyLedgerSchema(plan, warnings),
                "ledgerDisplay" => ApplyLedgerDisplay(plan, warnings),
                _ => plan.ToTarget(
                    applied: false,
                    summary: plan.NoOpSummary ?? "No in-memory reload is required for this file.",
                    warnings: warnings,
                    errors: errors)
            };
        }
        catch (Exception ex)
        {
            // The exception message becomes this target's error, and the loop in Reload moves on
            // to the next target.
            errors.Add(ex.Message);
            return plan.ToTarget(
                applied: false,
                summary: $"Failed to reload {DescribeTarget(plan)}.",
                warnings: warnings,
                errors: errors);
        }
    }

    /// <summary>
    /// Reloads root tools, then reports the count read back from GlobalTools after loading.
    /// </summary>
    private WorkspaceRuntimeReloadTarget ApplyWorkspaceTools(
        Workspace workspace,
        ReloadTargetPlan plan,
        List<string> warnings)
    {
        _toolRegistry.LoadGlobalConfig(workspace);
        return plan.ToTarget(
            applied: true,
            summary: $"Loaded {_toolRegistry.GlobalTools.Count} workspace tool definition(s).",
            warnings: warnings,
            errors: []);
    }

    private WorkspaceRuntimeReloadTarget ApplyWorkspaceWorkers(
        Workspace workspace,
        ReloadTargetPlan plan,
        List<string> warnings)
    {
        _workerService.LoadGlobalConfig(workspace);
        return plan.ToTarget(
            applied: true,
            summary: $"Loaded {_workerService.GlobalDefinitions.Count} workspace worker pool definition(s).",
            warnings: warnings,
            errors: []);
    }

    private WorkspaceRuntimeReloadTarget ApplyWorkspaceEvents(
        Workspace workspace,
        ReloadTargetPlan plan,
        List<string> warnings)
    {
        _eventDispatcher.LoadGlobalConfig(workspace);
        // The DOM mutation runtime is reconfigured after the dispatcher loads, so it receives
        // triggers from the new config. The workflow events path repeats this step.
        _domMutationRuntime.ConfigureTriggers(_eventDispatcher.GetDomMutationTriggers(), workspace);
        return plan.ToTarget(
            applied: true,
            summary: $"Loaded {_eventDispatcher.GlobalTriggers.Count} workspace event trigger(s).",
            warnings: warnings,
            errors: []);
    }

    private WorkspaceRuntimeReloadTarget ApplyWorkspaceExtractors(ReloadTargetPlan plan, List<string> warnings)
    {
        // Reloading extractors also refreshes the pipeline cache when that service exists, but the
        // pipeline result is not reported here.
        var result = _extractors.ReloadCurrentWorkspace();
        _pipelines?.ReloadCurrentWorkspace();
        // At most 25 issues become warnings, followed by one line counting the rest. For example,
        // 40 issues give 25 warning lines plus one saying 15 additional. The target stays applied,
        // with no errors, even when the issues are errors.
        foreach (var issue in result.Issues.Take(25))
            warnings.Add($"[{issue.Severity}] {issue.Message}");

        if (result.Issues.Count > 25)
            warnings.Add($"Extractor validation produced {result.Issues.Count - 25} additional issue(s).");

        var summary = result.Exists
            ? $"Loaded {result.Extractors.Count} workspace extractor descriptor(s) with {result.ErrorCount} error(s) and {result.WarningCount} warning(s)."
            : "No extractors.json found; workspace extractor inventory is empty.";
        // When no extractors.json exists, the summary reports an empty inventory but the target
        // still counts as applied.
        return plan.ToTarget(applied: true, summary: summary, warnings: warnings, errors: []);
    }

    private WorkspaceRuntimeReloadTarget ApplyWorkspacePipelines(ReloadTargetPlan plan, List<string> warnings)
    {
        // Without a pipeline service the target is not applied but carries no error, so on its own
        // it does not stop Reload from reporting success.
        if (_pipelines is null)
        {
            return plan.ToTarget(
                applied: false,
                summary: "Pipeline inventory cache is not available in this host.",
                warnings: warnings,
                errors: []);
        }

        var result = _pipelines.ReloadCurrentWorkspace();
        // Pipeline validation errors become a single warning with their count, not target errors.
        if (result.Diagnostics.HasErrors)
            warnings.Add($"Pipeline validation reported {result.Diagnostics.ErrorCount} error(s).");

        return plan.ToTarget(
            applied: true,
            summary: $"Loaded {result.PipelineCount} effective pipeline(s) with {result.Diagnostics.ErrorCount} error(s) and {result.Diagnostics.WarningCount} warning(s).",
            warnings: warnings,
            errors: []);
    }

    private WorkspaceRuntimeReloadTarget ApplyWorkspaceMonitors(ReloadTargetPlan plan, List<string> warnings)
    {
        var result = _sourceMonitors.ReloadCurrentWorkspace();
        foreach (var issue in result.Issues.Take(25))
            warnings.Add($"[{issue.Severity}] {issue.Message}");

        if (result.Issues.Count > 25)
            warnings.Add($"Source monitor validation produced {result.Issues.Count - 25} additional issue(s).");

        var summary = result.Exists
            ? $"Loaded {result.Targets.Count} workspace source monitor target(s) with {result.ErrorCount} error(s) and {result.WarningCount} warning(s)."
            : "No monitors.json found; workspace source monitor inventory is empty.";
        return plan.ToTarget(applied: true, summary: summary, warnings: warnings, errors: []);
    }

    private WorkspaceRuntimeReloadTarget ApplyWorkflowTools(
        Workspace workspace,
        ReloadTargetPlan plan,
        List<string> warnings)
    {
        // Loads from the folder resolved by GetWorkflowPath. A blank workflow name throws there,
        // and ApplyTarget records that as this target's error.
        _toolRegistry.LoadWorkflowConfig(GetWorkflowPath(workspace, plan.WorkflowName));
        return plan.ToTarget(
            applied: true,
            summary: $"Loaded {_toolRegistry.WorkflowToolDefinitions.Count} workflow tool definition(s).",
            warnings: warnings,
            errors: []);
    }

    private WorkspaceRuntimeReloadTarget ApplyWorkflowWorkers(
        Workspace workspace,
        ReloadTargetPlan plan,
        List<string> warnings)
    {
        _workerService.LoadWorkflowConfig(GetWorkflowPath(workspace, plan.WorkflowName), workspace);
        return plan.ToTarget(
            applied: true,
            summary: $"Loaded {_workerService.WorkflowDefinitions.Count} workflow worker pool definition(s).",
            warnings: warnings,
            errors: []);
    }

    private WorkspaceRuntimeReloadTarget ApplyWorkflowEvents(
        Workspace workspace,
        ReloadTargetPlan plan,
        List<string> warnings)
    {
        _eventDispatcher.LoadWorkflowConfig(GetWorkflowPath(workspace, plan.WorkflowName));
        _domMutationRuntime.ConfigureTriggers(_eventDispatcher.GetDomMutationTriggers(), workspace);
        return plan.ToTarget(
            applied: true,
            summary: $"Loaded {_eventDispatcher.WorkflowTriggers.Count} workflow event trigger(s).",
            warnings: warnings,
            errors: []);
    }

    /// <summary>
    /// Ledger schema and display reloads go through the workspace manager with no path or workflow
    /// name passed. The plan's workflow name appears only in the report.
    /// </summary>
    private WorkspaceRuntimeReloadTarget ApplyLedgerSchema(ReloadTargetPlan plan, List<string> warnings)
    {
        _workspaceServices.ReloadWorkflowLedgerSchema();
        return plan.ToTarget(
            applied: true,
            summary: "Reloaded workflow ledger schema configuration.",
            warnings: warnings,
            errors: []);
    }

    private WorkspaceRuntimeReloadTarget ApplyLedgerDisplay(ReloadTargetPlan plan, List<string> warnings)
    {
        _workspaceServices.ReloadWorkflowLedgerDisplayConfig();
        return plan.ToTarget(
            applied: true,
            summary: "Reloaded workflow ledger display configuration.",
            warnings: warnings,
            errors: []);
    }

    /// <summary>
    /// Combines the workspace's workflows folder with the workflow name, rejecting a blank name.
    /// </summary>
    private static string GetWorkflowPath(Workspace workspace, string? workflowName)
    {
        if (string.IsNullOrWhiteSpace(workflowName))
            throw new InvalidOperationException("Workflow name is required for workflow runtime reload.");

        return Path.Combine(workspace.WorkflowsPath, workflowName);
    }

    /// <summary>
    /// Case-insensitive, so Billing and billing name the same workflow. A null active name never
    /// matches a real segment.
    /// </summary>
    private bool IsActiveWorkflow(string workflowName)
    {
        return string.Equals(_workspaceServices.ActiveWorkflowName, workflowName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Kinds whose files are parsed as JSON before applying. Unlisted kinds, such as file, script,
    /// view or workflowOperations, are never parsed.
    /// </summary>
    private static bool ShouldValidateJson(string kind)
    {
        return kind is "tools" or "workers" or "events" or "extractors" or "monitors" or "pipelines" or "destinations" or "ledgerSchema" or "ledgerDisplay" or "extractorContractSchema" or "extractorSchema";
    }

    /// <summary>
    /// Returns null when the whole file parses, otherwise an error string. Only JSON, IO and access
    /// errors become messages; any other exception propagates out of ApplyTarget.
    /// </summary>
    private static string? ValidateJson(string fullPath)
    {
        try
        {
            // The parsed document is disposed at once, because only whether the parse succeeds
            // matters.
            using var document = JsonDocument.Parse(File.ReadAllText(fullPath), JsonDocumentOptions);
            return null;
        }
        catch (JsonException ex)
        {
            return "Invalid JSON: " + ex.Message;
        }
        catch (IOException ex)
        {
            return "Could not read file for validation: " + ex.Message;
        }
        catch (UnauthorizedAccessException ex)
        {
            return "Could not read file for validation: " + ex.Message;
        }
    }

    /// <summary>
    /// Maps kind and scope to area keys. Any combination not listed, such as extractors at workflow
    /// scope, falls back to workspace.files.
    /// </summary>
    private static IReadOnlyList<string> GetChangedAreas(string kind, string scope)
    {
        return kind switch
        {
            "tools" when scope == WorkspaceScope => ["workspace.tools"],
            "tools" when scope == "workflow" => ["workflow.tools"],
            "workers" when scope == WorkspaceScope => ["workspace.workers"],
            "workers" when scope == "workflow" => ["workflow.workers"],
            "events" when scope == WorkspaceScope => ["workspace.events"],
            "events" when scope == "workflow" => ["workflow.events"],
            "extractors" when scope == WorkspaceScope => ["workspace.extractors"],
            "monitors" when scope == WorkspaceScope => ["workspace.monitoring"],
            "destinations" when scope == WorkspaceScope => ["workspace.destinations"],
            "pipelines" when scope == WorkspaceScope => ["workspace.pipelines", "workspace.validationGates", "workspace.mappers"],
            "ledgerSchema" => ["workflow.ledgerSchema"],
            "ledgerDisplay" => ["workflow.ledgerDisplay"],
            _ => ["workspace.files"]
        };
    }

    /// <summary>
    /// Every result starts with the same four keys, then adds keys for each area, skipping repeats.
    /// For example, workflow.events adds only workflows.list, giving five keys. workspace.events
    /// has no case and keeps just the base four.
    /// </summary>
    private static IReadOnlyList<string> GetInvalidations(IReadOnlyList<string> changedAreas)
    {
        var invalidations = new OrderedStringSet();
        invalidations.Add("workspace.files.context");
        invalidations.Add("workspace.files.tree");
        invalidations.Add("dashboard.snapshot");
        invalidations.Add("workflows.active.controlRoom.get");

        foreach (var area in changedAreas)
        {
            switch (area)
            {
                case "workspace.tools":
                case "workflow.tools":
                    invalidations.Add("tools.list");
                    break;
                case "workspace.workers":
                case "workflow.workers":
                    invalidations.Add("workers.listPools");
                    break;
                case "workspace.extractors":
                    invalidations.Add("workspace.extractors.list");
                    invalidations.Add("workspace.extractors.validate");
                    invalidations.Add("workspace.extractors.contracts.list");
                    invalidations.Add("workspace.extractors.contracts.validate");
                    invalidations.Add("workspace.extractors.contracts.compatibility.check");
                    invalidations.Add("workspace.extractors.health.list");
                    invalidations.Add("workspace.extractors.health.get");
                    invalidations.Add("workspace.extractors.certification.plan");
                    break;
                case "workspace.monitoring":
                    invalidations.Add("workspace.monitoring.targets.list");
                    invalidations.Add("workspace.monitoring.targets.get");
                    invalidations.Add("workspace.monitoring.targets.validate");
                    invalidations.Add("workspace.monitoring.due.list");
                    invalidations.Add("workspace.monitoring.campaign.plan");
                    break;
                case "workspace.extractorContracts":
                    invalidations.Add("workspace.extractors.contracts.list");
                    invalidations.Add("workspace.extractors.contracts.validate");
                    invalidations.Add("workspace.extractors.contracts.compatibility.check");
                    invalidations.Add("workspace.extractors.certification.plan");
                    AddPipelineInvalidations(invalidations);
                    break;
                case "workspace.extractorCertification":
                    invalidations.Add("workspace.extractors.certification.plan");
                    break;
                case "workspace.destinations":
                    AddDestinationInvalidations(invalidations);
                    AddPipelineInvalidations(invalidations);
                    break;
                case "workspace.pipelines":
                    AddPipelineInvalidations(invalidations);
                    AddValidationGateInvalidations(invalidations);
                    AddMapperInvalidations(invalidations);
                    break;
                case "workspace.validationGates":
                    AddValidationGateInvalidations(invalidations);
                    break;
                case "workspace.mappers":
                    AddMapperInvalidations(invalidations);
                    break;
                case "workflow.ledgerSchema":
                case "workflow.ledgerDisplay":
                case "workflow.operations":
                case "workflow.map":
                case "workflow.events":
                    invalidations.Add("workflows.list");
                    break;
            }
        }

        return invalidations.ToArray();
    }

    /// <summary>
    /// Pipeline keys always bring the mapper and validation gate keys with them, because this
    /// helper also calls those two helpers.
    /// </summary>
    private static void AddPipelineInvalidations(OrderedStringSet invalidations)
    {
        invalidations.Add("workspace.pipelines.list");
        invalidations.Add("workspace.pipelines.get");
        invalidations.Add("workspace.pipelines.validate");
        invalidations.Add("workspace.pipelines.preflight");
        invalidations.Add("workspace.pipelines.execution.plan");
        AddMapperInvalidations(invalidations);
        AddValidationGateInvalidations(invalidations);
    }

    private static void AddValidationGateInvalidations(OrderedStringSet invalidations)
    {
        invalidations.Add("workspace.validationGates.list");
        invalidations.Add("workspace.validationGates.get");
        invalidations.Add("workspace.validationGates.validate");
        invalidations.Add("workspace.validationGates.sample.check");
    }

    private static void AddDestinationInvalidations(OrderedStringSet invalidations)
    {
        invalidations.Add("workspace.destinations.list");
        invalidations.Add("workspace.destinations.get");
        invalidations.Add("workspace.destinations.validate");
        invalidations.Add("workspace.destinations.compatibility.check");
    }

    private static void AddMapperInvalidations(OrderedStringSet invalidations)
    {
        invalidations.Add("workspace.mappers.list");
        invalidations.Add("workspace.mappers.get");
        invalidations.Add("workspace.mappers.validate");
        invalidations.Add("workspace.mappers.sample.transform");
    }

    /// <summary>
    /// For example, a billing workflow tools plan is described as: workflow tools config
    /// 'workflows/billing/tools.json' for workflow 'billing'.
    /// </summary>
    private static string DescribeTarget(ReloadTargetPlan plan)
    {
        return plan.WorkflowName is null
            ? $"{plan.Scope} {plan.Kind} config '{plan.Path}'"
            : $"{plan.Scope} {plan.Kind} config '{plan.Path}' for workflow '{plan.WorkflowName}'";
    }

    /// <summary>
    /// A null or blank scope means auto. Other values are trimmed but compared case-sensitively, so
    /// Auto or ALL throw ArgumentException.
    /// </summary>
    private static string NormalizeScope(string? scope)
    {
        if (string.IsNullOrWhiteSpace(scope))
            return AutoScope;

        var normalized = scope.Trim();
        return normalized switch
        {
            AutoScope => AutoScope,
            WorkspaceScope => WorkspaceScope,
            ActiveWorkflowScope => ActiveWorkflowScope,
            AllScope => AllScope,
            _ => throw new ArgumentException("Unsupported workspace runtime reload scope '" + normalized + "'.")
        };
    }

    /// <summary>
    /// Blank paths become null, so BuildTargets treats them as no path at all.
    /// </summary>
    private static string? NormalizeOptionalPath(string? path)
    {
        return string.IsNullOrWhiteSpace(path) ? null : NormalizePath(path);
    }

    /// <summary>
    /// Converts backslashes to forward slashes and strips every leading and trailing slash; case
    /// and inner double slashes are kept. For example, \workflows\billing\tools.json\ becomes
    /// workflows/billing/tools.json.
    /// </summary>
    private static string NormalizePath(string path)
    {
        return path.Replace('\\', '/').Trim('/');
    }

    /// <summary>
    /// Plan for one file: its kind, scope, normalized path, whether it existed at planning time,
    /// and which areas and client keys to report. Config plans leave NoOpSummary and Warnings null;
    /// file-style plans set a summary.
    /// </summary>
    private sealed record ReloadTargetPlan(
        string Kind,
        string Scope,
        string? WorkflowName,
        string Path,
        bool Exists,
        IReadOnlyList<string> ChangedAreas,
        IReadOnlyList<string> ClientInvalidations,
        string? NoOpSummary = null,
        IReadOnlyList<string>? Warnings = null)
    {
        /// <summary>
        /// Copies the plan fields into the public result record and adds the outcome. Exists still
        /// reflects the check made at planning time.
        /// </summary>
        public WorkspaceRuntimeReloadTarget ToTarget(
            bool applied,
            string? summary,
            IReadOnlyList<string> warnings,
            IReadOnlyList<string> errors)
        {
            return new WorkspaceRuntimeReloadTarget(
                Kind,
                Scope,
                WorkflowName,
                Path,
                Exists,
                applied,
                summary!,
                warnings,
                errors);
        }
    }

    /// <summary>
    /// Keeps insertion order while ignoring case-insensitive duplicates; the first spelling added
    /// is the one kept.
    /// </summary>
    private sealed class OrderedStringSet
    {
        private readonly List<string> _items = [];
        private readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);

        public void Add(string value)
        {
            // HashSet.Add returns false for a value already seen, so the list grows only the first
            // time a value appears.
            if (_seen.Add(value))
                _items.Add(value);
        }

        public string[] ToArray()
        {
            return _items.ToArray();
        }
    }
}
