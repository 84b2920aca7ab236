/*
 * Builds a fixed, name-keyed table of remote operation methods and answers lookups against it. The
 * constructor wraps each call into an injected domain handler in a RemoteOpsMethodHandler
 * delegate. It pairs each delegate with a descriptor that the Method helper assembles: kind, risk,
 * effects, workspace and browser needs, required host capabilities, schema names and error codes.
 * It then freezes the set into a dictionary plus sorted name, descriptor and schema lists. Callers
 * dispatch through TryGetHandler or inspect TryGetDescriptor. GetMethodCapabilities checks every
 * descriptor against the current host mode, the host capabilities and the policy service, and
 * reports per-method availability and permission.
 */
using System.Linq;
using System.Text.Json;
using Talletix.Services;

namespace Talletix.RemoteOps;

/// <summary>
/// Remote Ops method registry backed by workspace, workflow, worker, queue, ledger, store, search, page, and browser domain services.
/// </summary>
public sealed class RemoteOpsMethodRegistry
{
    /// <summary>
    /// Kind value for methods that return state rather than change it. Method stores it in the
    /// descriptor's Kind, and CreateCapability copies it into the capability unchanged. Nothing in
    /// this class branches on it, so it affects no lookup or availability check. Kind and effects
    /// are separate fields. Several Read registrations also require the scripting capability, such
    /// as workspace.extractors.certification.plan and workspace.pipelines.execution.preview.
    /// Screenshot, page-extraction and DOM-wait methods await browser work. A client deciding what
    /// a call touches should therefore read the effects and required capabilities, not only the
    /// kind.
    /// </summary>
    private const string Read = "read";
    /// <summary>
    /// Kind value for methods that change workspace files, operations history, queues, the ledger,
    /// workers, tasks or browser state. Most Mutation registrations pass risk and effects
    /// positionally, straight after the handler, as in "high" followed by an effects array. The
    /// "low" risk default therefore applies only where that positional argument is left out. When
    /// adding an entry, mind the parameter order of Method. A string placed in the sixth position
    /// is taken as risk, and an array in the seventh as effects, whatever the author meant.
    /// </summary>
    private const string Mutation = "mutation";
    /// <summary>
    /// Kind value used only by the three browser.remoteView registrations: start, stop and status.
    /// Status gets this kind even though its only effect is readsBrowser. As a result, clients that
    /// group methods by kind see all Remote View stream calls together rather than split between
    /// reads and mutations. Like the other kind constants, it is copied verbatim into descriptors
    /// and capabilities, and no code in this class compares against it.
    /// </summary>
    private const string StreamControl = "streamControl";
    /// <summary>
    /// Default host-mode list. Method uses it when supportedHostModes is null, and CreateCapability
    /// uses it when a descriptor carries an empty list. None of the registrations in the
    /// constructor passes supportedHostModes, so every method advertises both modes.
    /// CreateCapability matches these strings against the host's Mode rendered with ToString, using
    /// an ordinal comparison. Each entry must therefore equal the mode's text exactly, including
    /// case. Otherwise every method would report its host mode as unsupported and come out
    /// unavailable.
    /// </summary>
    private static readonly IReadOnlyList<string> AllHostModes = new[] { "Desktop", "Node" };
    /// <summary>
    /// Error codes that BuildErrorCodes seeds into every descriptor before adding the workspace
    /// code and any per-method extras. They go into a SortedSet, so the order written here has no
    /// effect on the advertised list. Repeating one of them in a method's additionalErrorCodes is
    /// harmless because the set drops the duplicate. Editing this list changes the advertised codes
    /// of all methods at once. That includes the system, telemetry, dashboard and audit methods,
    /// which declare no extras and no workspace requirement and so advertise exactly these five.
    /// </summary>
    private static readonly IReadOnlyList<int> CommonMethodErrorCodes = new[]
    {
        -32602,
        -32603,
        -32007,
        -32010,
        -32011,
    };

    /// <summary>
    /// Source of the live host description. GetMethodCapabilities() reads its Current value on
    /// every call instead of caching it. A change in host mode or host capabilities after
    /// construction therefore shows up in the next capabilities response without a new registry.
    /// The constructor stores the provider but does not consult it while building descriptors.
    /// Descriptor contents never depend on the host; only the capability projection does.
    /// </summary>
    private readonly ITalletixHostInfoProvider _hostInfo;
    /// <summary>
    /// Policy service that CreateCapability calls with each descriptor. The Allowed, Reason and
    /// Mode of its result are copied into the capability. It is consulted for every descriptor on
    /// every capabilities query, whether or not the method is available on the host. Availability
    /// and policy permission are therefore reported side by side, and a method can be allowed yet
    /// unavailable, or available yet not allowed. The dispatch path through TryGetHandler never
    /// touches it.
    /// </summary>
    private readonly IRemoteOpsPolicyService _policy;
    /// <summary>
    /// Registration table keyed by exact method name. It is built once with an ordinal comparer, so
    /// lookups are case-sensitive: "Workers.status" finds nothing even though "workers.status"
    /// exists. Each value pairs a descriptor with its handler, so TryGetHandler and
    /// TryGetDescriptor answer from a single lookup. The field is readonly, assigned only in the
    /// constructor and not exposed, so the set of methods is fixed for the life of the registry.
    /// </summary>
    private readonly IReadOnlyDictionary<string, RemoteOpsMethodRegistration> _methods;

    /// <summary>
    /// Ordinal-sorted names of all registered methods, assigned once near the end of the
    /// constructor. Ordinal order compares character codes. Uppercase letters sort before
    /// lowercase, and "worker.results.get" sorts before "workers.listPools" because '.' precedes
    /// 's'. With the current entries, "audit.entries.get" comes first and
    /// "workspace.validationGates.validate" last. Before the constructor's final steps the property
    /// holds an empty array.
    /// </summary>
    public IReadOnlyList<string> MethodNames { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Descriptors in the same order as MethodNames, one per name, so entry i always describes
    /// MethodNames[i]. The system.compatibility.check handler reads this property when a request
    /// runs, not when the lambda was created, and passes it to the system handler along with a
    /// fresh capability list and SchemaNames. It is set only by the constructor. Clients comparing
    /// lists across calls can therefore rely on both the contents and the ordinal ordering staying
    /// the same for one registry.
    /// </summary>
    public IReadOnlyList<RemoteOpsMethodDescriptor> MethodDescriptors { get; private set; } = Array.Empty<RemoteOpsMethodDescriptor>();

    /// <summary>
    /// Schema names obtained from RemoteOpsSchemaRegistry for the final descriptor list. The
    /// descriptors passed in already carry resolved params and result names. That includes names
    /// derived by GetDefaultSchemaName and GetDefaultResultSchemaName, so defaulted names reach the
    /// registry the same way as explicit ones. Like the other public lists, it starts empty, is set
    /// once and is read at call time by system.compatibility.check.
    /// </summary>
    public IReadOnlyCollection<string> SchemaNames { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Receives one handler object per domain plus the host-info provider and the policy service.
    /// Several handlers serve more than one method group. operationalState backs dashboard,
    /// workspace.info and two workflow reads. workerQueue backs workers and queues, and toolTask
    /// backs tools and all task methods except tasks.result.get. capturedResults backs
    /// worker.results and tasks.result.get, and browserSurface backs the browser, screenshots and
    /// page methods. The handlers are not stored in fields; they are captured by the registration
    /// lambdas. After construction they are reachable only through the delegates that TryGetHandler
    /// returns.
    /// </summary>
    public RemoteOpsMethodRegistry(
        RemoteOpsSystemHandler system,
        RemoteOpsOperationalStateHandler operationalState,
        RemoteOpsWorkerQueueHandler workerQueue,
        RemoteOpsLedgerHandler ledger,
        RemoteOpsStorageSearchHandler storageSearch,
        RemoteOpsWorkspaceFileHandler workspaceFiles,
        RemoteOpsWorkspaceRuntimeHandler workspaceRuntime,
        RemoteOpsExtractorHandler extractors,
        RemoteOpsExtractorContractHandler extractorContracts,
        RemoteOpsExtractorHealthHandler extractorHealth,
        RemoteOpsExtractorStatsHandler extractorStats,
        RemoteOpsExtractorCertificationHandler extractorCertification,
        RemoteOpsMonitoringHandler monitoring,
        RemoteOpsDestinationContractHandler destinationContracts,
        RemoteOpsPipelineHandler pipelines,
        RemoteOpsMapperHandler mappers,
        RemoteOpsValidationGateHandler validationGates,
        RemoteOpsBrowserSurfaceHandler browserSurface,
        RemoteOpsToolTaskHandler toolTask,
        RemoteOpsCapturedResultHandler capturedResults,
        RemoteOpsWorkflowRecoveryHandler workflowRecovery,
        RemoteOpsTelemetryHandler telemetry,
        RemoteOpsAuditHandler audit,
        ITalletixHostInfoProvider hostInfo,
        IRemoteOpsPolicyService policy)
    {
        // Stored for the parameterless GetMethodCapabilities overload; nothing in the constructor
        // reads it. The system.capabilities and system.compatibility.check lambdas reach this
        // field indirectly. They run only once a handler is invoked, after the constructor has
        // returned, so the field is set by then.
        _hostInfo = hostInfo;
        // Stored for CreateCapability, which calls its Evaluate method once per descriptor on each
        // capabilities query. The constructor does not check its arguments. Whatever is passed
        // here, including the handlers, is used only when a capabilities query or a dispatched
        // method first reaches it, for example through system.capabilities or
        // system.compatibility.check.
        _policy = policy;

        // Every method the registry exposes is declared here, with one Method call each.
        // Synchronous handler calls are wrapped in ValueTask.FromResult, so they run on the
        // dispatching thread when the delegate is invoked and ignore the cancellation token.
        // Browser, tool, screenshot, page and remote-view methods await asynchronous handler
        // methods that receive the token. workers.runOne moves the synchronous RunOneWorker onto
        // the thread pool with Task.Run, where the token can only stop the work before it starts.
        // workers.listPools and workers.status both call GetWorkerPools and return the same
        // result.
        var registrations = new[]
        {
            Method(
                "system.health",
                "system",
                Read,
                "Return Remote Ops health, version, host, and node identity.",
                (_, _) => ValueTask.FromResult<object>(system.GetHealth()),
                paramsSchema: "None",
                resultSchema: "RemoteOpsHealthResult"),
            Method(
                "system.capabilities",
                "system",
                Read,
                "Return Remote Ops host metadata, method descriptors, limits, and security posture.",
                (_, _) => ValueTask.FromResult<object>(system.GetCapabilities(GetMethodCapabilities())),
                paramsSchema: "None",
                resultSchema: "RemoteOpsCapabilitiesResult"),
            Method(
                "system.compatibility.check",
                "system",
                Read,
                "Evaluate whether this node satisfies a client's declared Remote Ops feature requirements.",
                (parameters, _) => ValueTask.FromResult<object>(system.CheckCompatibility(parameters, MethodDescriptors, GetMethodCapabilities(), SchemaNames)),
                paramsSchema: null,
                resultSchema: "RemoteOpsCompatibilityResult"),
            Method(
                "telemetry.metrics.get",
                "telemetry",
                Read,
                "Return bounded node, workspace, worker, queue, ledger, result, and Remote Ops metrics.",
                (_, _) => ValueTask.FromResult<object>(telemetry.GetMetrics()),
                paramsSchema: "None",
                resultSchema: "OperationalTelemetryMetricsSnapshot"),
            Method(
                "telemetry.events.recent",
                "telemetry",
                Read,
                "Return bounded recent telemetry events for reconnect catch-up and diagnostics.",
                (parameters, _) => ValueTask.FromResult<object>(telemetry.GetRecentEvents(parameters)),
                paramsSchema: null,
                resultSchema: "OperationalTelemetryRecentEventsPage"),
            Method(
                "telemetry.events.summary",
                "telemetry",
                Read,
                "Return compact health and grouping counts for the in-memory telemetry event buffer.",
                (_, _) => ValueTask.FromResult<object>(telemetry.GetEventsSummary()),
                paramsSchema: "None",
                resultSchema: "OperationalTelemetryEventBufferSummary"),
            Method(
                "dashboard.status",
                "dashboard",
                Read,
                "Return the current dashboard status.",
                (_, _) => ValueTask.FromResult<object>(operationalState.GetDashboardStatus()),
                paramsSchema: "None"),
            Method(
                "dashboard.snapshot",
                "dashboard",
                Read,
                "Return a bounded operational dashboard snapshot.",
                (parameters, _) => ValueTask.FromResult<object>(operationalState.GetDashboardSnapshot(parameters)),
                paramsSchema: null,
                resultSchema: null),
            Method(
                "dashboard.failures",
                "dashboard",
                Read,
                "Return recent operational failures.",
                (parameters, _) => ValueTask.FromResult<object>(operationalState.GetDashboardFailures(parameters)),
                paramsSchema: null,
                resultSchema: null),
            Method(
                "dashboard.attention",
                "dashboard",
                Read,
                "Return operational items needing attention.",
                (parameters, _) => ValueTask.FromResult<object>(operationalState.GetDashboardAttention(parameters)),
                paramsSchema: null,
                resultSchema: null),
            Method(
                "workspace.info",
                "workspace",
                Read,
                "Return current workspace state.",
                (_, _) => ValueTask.FromResult<object>(operationalState.GetWorkspaceInfo()),
                effects: new[] { "readsWorkspace" },
                requiredHostCapabilities: new[] { "workspace-runtime" },
                paramsSchema: "None",
                resultSchema: "RemoteOpsWorkspaceInfo"),
            Method(
                "workspace.files.tree",
                "workspace",
                Read,
                "List bounded active-workspace file entries.",
                (parameters, _) => ValueTask.FromResult<object>(workspaceFiles.GetTree(parameters)),
                effects: new[] { "readsWorkspaceFile" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" }),
            Method(
                "workspace.files.stat",
                "workspace",
                Read,
                "Return active-workspace file metadata.",
                (parameters, _) => ValueTask.FromResult<object>(workspaceFiles.GetStat(parameters)),
                effects: new[] { "readsWorkspaceFile" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" }),
            Method(
                "workspace.files.read",
                "workspace",
                Read,
                "Read a bounded active-workspace text file.",
                (parameters, _) => ValueTask.FromResult<object>(workspaceFiles.ReadFile(parameters)),
                effects: new[] { "readsWorkspaceFile" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" }),
            Method(
                "workspace.files.search",
                "workspace",
                Read,
                "Search active-workspace text files with bounded literal matching.",
                (parameters, _) => ValueTask.FromResult<object>(workspaceFiles.SearchFiles(parameters)),
                effects: new[] { "readsWorkspaceFile" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" }),
            Method(
                "workspace.files.diff",
                "workspace",
                Read,
                "Return a bounded diff for proposed active-workspace file content.",
                (parameters, _) => ValueTask.FromResult<object>(workspaceFiles.DiffFile(parameters)),
                effects: new[] { "readsWorkspaceFile" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" }),
            Method(
                "workspace.files.write",
                "workspace",
                Mutation,
                "Write a bounded active-workspace text file with optimistic conflict detection.",
                (parameters, _) => ValueTask.FromResult<object>(workspaceFiles.WriteFile(parameters)),
                "high",
                new[] { "writesWorkspaceFile" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                additionalErrorCodes: new[] { -32008, -32009 }),
            Method(
                "workspace.files.context",
                "workspace",
                Read,
                "Explain how an active-workspace file is referenced and which safe follow-up actions are available.",
                (parameters, _) => ValueTask.FromResult<object>(workspaceFiles.GetContext(parameters)),
                effects: new[] { "readsWorkspaceFile" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" }),
            Method(
                "workspace.runtime.reload",
                "workspace",
                Mutation,
                "Reload active-workspace runtime config without executing scripts or starting workers.",
                (parameters, _) => ValueTask.FromResult<object>(workspaceRuntime.Reload(parameters)),
                risk: "medium",
                effects: new[] { "reloadsWorkspaceRuntime" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" }),
            Method(
                "workspace.extractors.list",
                "workspace",
                Read,
                "List declared workspace extractor descriptors without executing scripts.",
                (parameters, _) => ValueTask.FromResult<object>(extractors.ListExtractors(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsExtractorInventoryResult"),
            Method(
                "workspace.extractors.get",
                "workspace",
                Read,
                "Return one declared workspace extractor descriptor without script source.",
                (parameters, _) => ValueTask.FromResult<object>(extractors.GetExtractor(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsExtractorDetailResult"),
            Method(
                "workspace.extractors.validate",
                "workspace",
                Read,
                "Validate workspace extractor descriptors without executing scripts.",
                (parameters, _) => ValueTask.FromResult<object>(extractors.ValidateExtractors(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsExtractorValidationResult"),
            Method(
                "workspace.extractors.contracts.list",
                "workspace",
                Read,
                "List bounded schema-backed extractor contracts without executing scripts.",
                (parameters, _) => ValueTask.FromResult<object>(extractorContracts.ListContracts(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsExtractorContractInventoryResult"),
            Method(
                "workspace.extractors.contracts.get",
                "workspace",
                Read,
                "Return one schema-backed extractor contract summary.",
                (parameters, _) => ValueTask.FromResult<object>(extractorContracts.GetContract(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsExtractorContractDetailResult"),
            Method(
                "workspace.extractors.contracts.validate",
                "workspace",
                Read,
                "Validate extractor contract schemas and canonical result envelopes without executing scripts.",
                (parameters, _) => ValueTask.FromResult<object>(extractorContracts.ValidateContracts(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsExtractorContractValidationResult"),
            Method(
                "workspace.extractors.contracts.compatibility.check",
                "workspace",
                Read,
                "Conservatively check whether an extractor output contract can feed a target input contract.",
                (parameters, _) => ValueTask.FromResult<object>(extractorContracts.CheckCompatibility(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsExtractorContractCompatibilityResult"),
            Method(
                "workspace.destinations.list",
                "workspace",
                Read,
                "List bounded typed destination contracts without executing or mutating sinks.",
                (parameters, _) => ValueTask.FromResult<object>(destinationContracts.ListDestinations(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsDestinationContractInventoryResult"),
            Method(
                "workspace.destinations.get",
                "workspace",
                Read,
                "Return one typed destination contract summary.",
                (parameters, _) => ValueTask.FromResult<object>(destinationContracts.GetDestination(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsDestinationContractDetailResult"),
            Method(
                "workspace.destinations.validate",
                "workspace",
                Read,
                "Validate destination contracts and schema summaries without connecting to external systems.",
                (parameters, _) => ValueTask.FromResult<object>(destinationContracts.ValidateDestinations(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsDestinationContractValidationResult"),
            Method(
                "workspace.destinations.compatibility.check",
                "workspace",
                Read,
                "Conservatively check whether an extractor output or endpoint can feed a destination input.",
                (parameters, _) => ValueTask.FromResult<object>(destinationContracts.CheckCompatibility(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsDestinationContractCompatibilityResult"),
            Method(
                "workspace.extractors.health.list",
                "workspace",
                Read,
                "List extractor certification health derived from bounded workspace operations evidence.",
                (parameters, _) => ValueTask.FromResult<object>(extractorHealth.ListHealth(parameters)),
                effects: new[] { "readsWorkspace", "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsExtractorHealthInventoryResult"),
            Method(
                "workspace.extractors.health.get",
                "workspace",
                Read,
                "Return one extractor certification health row.",
                (parameters, _) => ValueTask.FromResult<object>(extractorHealth.GetHealth(parameters)),
                effects: new[] { "readsWorkspace", "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsExtractorHealthDetailResult"),
            Method(
                "workspace.extractors.health.runs.list",
                "workspace",
                Read,
                "List bounded extractor certification run records, optionally scoped through immutable extractor results.",
                (parameters, _) => ValueTask.FromResult<object>(extractorHealth.ListRuns(parameters)),
                effects: new[] { "readsWorkspace", "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsExtractorCertificationRunsPage"),
            Method(
                "workspace.extractors.health.results.list",
                "workspace",
                Read,
                "List bounded immutable extractor results by default, with explicit latest-rollup or combined selection.",
                (parameters, _) => ValueTask.FromResult<object>(extractorHealth.ListResults(parameters)),
                effects: new[] { "readsWorkspace", "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsExtractorCertificationResultsPage"),
            Method(
                "workspace.extractors.health.validate",
                "workspace",
                Read,
                "Validate extractor certification health records without executing scripts.",
                (parameters, _) => ValueTask.FromResult<object>(extractorHealth.ValidateHealth(parameters)),
                effects: new[] { "readsWorkspace", "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsExtractorHealthValidationResult"),
            Method(
                "workspace.extractors.stats.list",
                "workspace",
                Read,
                "List normalized extractor run statistics from workspace operations history.",
                (parameters, _) => ValueTask.FromResult<object>(extractorStats.ListStats(parameters)),
                effects: new[] { "readsWorkspace", "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsExtractorRunStatsResult"),
            Method(
                "workspace.extractors.stats.get",
                "workspace",
                Read,
                "Return one normalized extractor run statistics record from workspace operations history.",
                (parameters, _) => ValueTask.FromResult<object>(extractorStats.GetStat(parameters)),
                effects: new[] { "readsWorkspace", "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsExtractorRunStatResult"),
            Method(
                "workspace.extractors.stats.history.list",
                "workspace",
                Read,
                "List normalized historical run statistics for one extractor.",
                (parameters, _) => ValueTask.FromResult<object>(extractorStats.ListHistory(parameters)),
                effects: new[] { "readsWorkspace", "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsExtractorRunStatsResult"),
            Method(
                "workspace.extractors.stats.anomalies.list",
                "workspace",
                Read,
                "List extractor item-count anomaly hints from recent operations history.",
                (parameters, _) => ValueTask.FromResult<object>(extractorStats.ListAnomalies(parameters)),
                effects: new[] { "readsWorkspace", "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsExtractorRunAnomaliesResult"),
            Method(
                "workspace.extractors.historyPolicy.list",
                "workspace",
                Read,
                "List effective extractor historical-anomaly policies from descriptor metadata.",
                (parameters, _) => ValueTask.FromResult<object>(extractorStats.ListHistoryPolicies(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsExtractorHistoryPolicyListResult"),
            Method(
                "workspace.extractors.historyPolicy.get",
                "workspace",
                Read,
                "Return one effective extractor historical-anomaly policy from descriptor metadata.",
                (parameters, _) => ValueTask.FromResult<object>(extractorStats.GetHistoryPolicy(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsExtractorHistoryPolicyDetailResult"),
            Method(
                "workspace.extractors.certification.plan",
                "workspace",
                Read,
                "Plan a bounded live extractor certification run without executing scripts.",
                (parameters, _) => ValueTask.FromResult<object>(extractorCertification.Plan(parameters)),
                effects: new[] { "readsWorkspace", "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime", "scripting" },
                resultSchema: "ExtractorCertificationPlanResult"),
            Method(
                "workspace.extractors.certification.start",
                "workspace",
                Mutation,
                "Start a bounded live extractor certification run and persist evidence to workspace operations history.",
                (parameters, _) => ValueTask.FromResult<object>(extractorCertification.Start(parameters)),
                "high",
                new[] { "readsWorkspace", "readsOperations", "writesOperations", "runsWorkspaceTool" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime", "scripting" },
                resultSchema: "ExtractorCertificationStartResult",
                additionalErrorCodes: new[] { -32008 }),
            Method(
                "workspace.extractors.certification.status",
                "workspace",
                Read,
                "Return live status for a bounded extractor certification run.",
                (parameters, _) => ValueTask.FromResult<object>(extractorCertification.GetStatus(parameters)),
                effects: new[] { "readsStatus", "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime", "scripting" },
                resultSchema: "ExtractorCertificationRunStatusResult"),
            Method(
                "workspace.extractors.certification.cancel",
                "workspace",
                Mutation,
                "Cancel a running extractor certification task.",
                (parameters, _) => ValueTask.FromResult<object>(extractorCertification.Cancel(parameters)),
                "medium",
                new[] { "cancelsTask", "writesOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime", "scripting" },
                resultSchema: "ExtractorCertificationCancelResult"),
            Method(
                "workspace.extractors.certification.evidence.export",
                "workspace",
                Mutation,
                "Export bounded existing extractor certification evidence from operations history to reviewable workspace files without rerunning extractors.",
                (parameters, _) => ValueTask.FromResult<object>(extractorCertification.ExportEvidence(parameters)),
                "high",
                new[] { "readsWorkspace", "readsOperations", "writesOperations", "writesWorkspaceFile" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsExtractorCertificationEvidenceExportResult",
                additionalErrorCodes: new[] { -32009 }),
            Method(
                "workspace.monitoring.targets.list",
                "workspace",
                Read,
                "List bounded effective monitoring targets and scheduling posture.",
                (parameters, _) => ValueTask.FromResult<object>(monitoring.ListTargets(parameters, false)),
                effects: new[] { "readsWorkspace", "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "MonitoringTargetReadResult"),
            Method(
                "workspace.monitoring.targets.get",
                "workspace",
                Read,
                "Return an exact effective monitoring target without executing it.",
                (parameters, _) => ValueTask.FromResult<object>(monitoring.GetTarget(parameters)),
                effects: new[] { "readsWorkspace", "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsMonitoringTargetDetailResult"),
            Method(
                "workspace.monitoring.targets.validate",
                "workspace",
                Read,
                "Validate effective monitoring targets and return bounded diagnostics.",
                (parameters, _) => ValueTask.FromResult<object>(monitoring.ValidateTargets(parameters)),
                effects: new[] { "readsWorkspace", "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsMonitoringValidationResult"),
            Method(
                "workspace.monitoring.due.list",
                "workspace",
                Read,
                "List bounded monitoring targets that are currently due.",
                (parameters, _) => ValueTask.FromResult<object>(monitoring.ListTargets(parameters, true)),
                effects: new[] { "readsWorkspace", "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "MonitoringTargetReadResult"),
            Method(
                "workspace.monitoring.campaigns.list",
                "workspace",
                Read,
                "List compact monitoring campaign summaries without durable plan blobs.",
                (parameters, _) => ValueTask.FromResult<object>(monitoring.ListCampaigns(parameters)),
                effects: new[] { "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsMonitoringCampaignPage"),
            Method(
                "workspace.monitoring.campaigns.get",
                "workspace",
                Read,
                "Return one compact monitoring campaign summary and bounded work status.",
                (parameters, _) => ValueTask.FromResult<object>(monitoring.GetCampaign(parameters)),
                effects: new[] { "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsMonitoringCampaignDetailResult"),
            Method(
                "workspace.monitoring.campaign.plan",
                "workspace",
                Read,
                "Plan a bounded due-monitoring campaign without executing targets.",
                (parameters, _) => ValueTask.FromResult<object>(monitoring.PlanCampaign(parameters)),
                effects: new[] { "readsWorkspace", "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime", "scripting" },
                resultSchema: "MonitoringCampaignPlanResult"),
            Method(
                "workspace.monitoring.campaign.start",
                "workspace",
                Mutation,
                "Start a confirmed bounded monitoring campaign and persist operational evidence.",
                (parameters, _) => ValueTask.FromResult<object>(monitoring.StartCampaign(parameters)),
                "high",
                new[] { "readsWorkspace", "readsOperations", "writesOperations", "runsWorkspaceTool", "readsBrowser", "controlsBrowser", "navigatesBrowser", "changesViewport" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime", "scripting" },
                resultSchema: "MonitoringCampaignStartResult",
                additionalErrorCodes: new[] { -32008 }),
            Method(
                "workspace.monitoring.campaign.status",
                "workspace",
                Read,
                "Return bounded status for one monitoring campaign.",
                (parameters, _) => ValueTask.FromResult<object>(monitoring.GetCampaignStatus(parameters)),
                effects: new[] { "readsStatus", "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime", "scripting" },
                resultSchema: "MonitoringCampaignStatusResult"),
            Method(
                "workspace.monitoring.campaign.cancel.preview",
                "workspace",
                Read,
                "Preview cancellation of one monitoring campaign without changing state.",
                (parameters, _) => ValueTask.FromResult<object>(monitoring.PreviewCancelCampaign(parameters)),
                effects: new[] { "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime", "scripting" },
                resultSchema: "MonitoringCampaignCancelPreviewResult"),
            Method(
                "workspace.monitoring.campaign.cancel",
                "workspace",
                Mutation,
                "Cancel one active monitoring campaign using a confirmed current preview.",
                (parameters, _) => ValueTask.FromResult<object>(monitoring.CancelCampaign(parameters)),
                "medium",
                new[] { "readsOperations", "cancelsTask", "writesOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime", "scripting" },
                resultSchema: "MonitoringCampaignCancelResult",
                additionalErrorCodes: new[] { -32008 }),
            Method(
                "workspace.monitoring.observations.list",
                "workspace",
                Read,
                "List bounded monitoring observations from operations history.",
                (parameters, _) => ValueTask.FromResult<object>(monitoring.ListObservations(parameters)),
                effects: new[] { "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsMonitoringObservationPage"),
            Method(
                "workspace.monitoring.observations.get",
                "workspace",
                Read,
                "Return one bounded monitoring observation.",
                (parameters, _) => ValueTask.FromResult<object>(monitoring.GetObservation(parameters)),
                effects: new[] { "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsMonitoringObservationDetailResult"),
            Method(
                "workspace.monitoring.findings.list",
                "workspace",
                Read,
                "List bounded source-change findings from operations history.",
                (parameters, _) => ValueTask.FromResult<object>(monitoring.ListFindings(parameters)),
                effects: new[] { "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsMonitoringFindingPage"),
            Method(
                "workspace.monitoring.findings.get",
                "workspace",
                Read,
                "Return one bounded source-change finding.",
                (parameters, _) => ValueTask.FromResult<object>(monitoring.GetFinding(parameters)),
                effects: new[] { "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsMonitoringFindingDetailResult"),
            Method(
                "workspace.monitoring.findings.update.preview",
                "workspace",
                Read,
                "Preview acknowledgement, dismissal, or reopening of one source-change finding.",
                (parameters, _) => ValueTask.FromResult<object>(monitoring.PreviewFindingUpdate(parameters)),
                effects: new[] { "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "MonitoringFindingUpdatePreviewResult"),
            Method(
                "workspace.monitoring.findings.update",
                "workspace",
                Mutation,
                "Acknowledge, dismiss, or reopen one finding using a confirmed current preview.",
                (parameters, _) => ValueTask.FromResult<object>(monitoring.UpdateFinding(parameters)),
                "medium",
                new[] { "readsOperations", "writesOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "MonitoringFindingUpdateResult",
                additionalErrorCodes: new[] { -32008 }),
            Method(
                "workspace.pipelines.list",
                "workspace",
                Read,
                "List declared and generated effective workspace pipelines without executing stages.",
                (parameters, _) => ValueTask.FromResult<object>(pipelines.ListPipelines(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsPipelineInventoryResult"),
            Method(
                "workspace.pipelines.get",
                "workspace",
                Read,
                "Return one declared or generated effective workspace pipeline.",
                (parameters, _) => ValueTask.FromResult<object>(pipelines.GetPipeline(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsPipelineDetailResult"),
            Method(
                "workspace.pipelines.validate",
                "workspace",
                Read,
                "Validate workspace pipeline manifests without executing stages.",
                (parameters, _) => ValueTask.FromResult<object>(pipelines.ValidatePipelines(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsPipelineValidationResult"),
            Method(
                "workspace.pipelines.preflight",
                "workspace",
                Read,
                "Dry-run one workspace pipeline against known contracts and expected future mutations.",
                (parameters, _) => ValueTask.FromResult<object>(pipelines.PreflightPipeline(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "PipelinePreflightReport"),
            Method(
                "workspace.pipelines.execution.plan",
                "workspace",
                Read,
                "Return a bounded read-only execution-plan preview for one workspace pipeline.",
                (parameters, _) => ValueTask.FromResult<object>(pipelines.PlanPipeline(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "PipelineExecutionPlan"),
            Method(
                "workspace.pipelines.draft",
                "workspace",
                Read,
                "Draft a semantic workspace pipeline definition without writing pipelines.json.",
                (parameters, _) => ValueTask.FromResult<object>(pipelines.DraftPipeline(parameters)),
                effects: new[] { "readsWorkspace", "readsWorkspaceFile" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "PipelineAuthoringDraftResult"),
            Method(
                "workspace.pipelines.diff",
                "workspace",
                Read,
                "Return a bounded semantic diff for a proposed pipeline definition.",
                (parameters, _) => ValueTask.FromResult<object>(pipelines.DiffPipeline(parameters)),
                effects: new[] { "readsWorkspace", "readsWorkspaceFile" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "PipelineAuthoringDiffResult"),
            Method(
                "workspace.pipelines.upsert",
                "workspace",
                Mutation,
                "Create or replace one semantic pipeline definition in pipelines.json.",
                (parameters, _) => ValueTask.FromResult<object>(pipelines.UpsertPipeline(parameters)),
                "high",
                new[] { "readsWorkspace", "readsWorkspaceFile", "writesWorkspaceFile" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "PipelineAuthoringUpsertResult",
                additionalErrorCodes: new[] { -32008, -32009 }),
            Method(
                "workspace.pipelines.delete",
                "workspace",
                Mutation,
                "Delete one semantic pipeline definition from pipelines.json.",
                (parameters, _) => ValueTask.FromResult<object>(pipelines.DeletePipeline(parameters)),
                "high",
                new[] { "readsWorkspace", "readsWorkspaceFile", "writesWorkspaceFile" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "PipelineAuthoringDeleteResult",
                additionalErrorCodes: new[] { -32008 }),
            Method(
                "workspace.pipelines.execution.preview",
                "workspace",
                Read,
                "Preview a bounded extractor pipeline execution without side effects.",
                (parameters, _) => ValueTask.FromResult<object>(pipelines.PreviewPipelineExecution(parameters)),
                effects: new[] { "readsWorkspace", "readsOperations", "readsQueue", "readsLedger" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime", "scripting" },
                resultSchema: "ExtractorPipelineExecutionPreview"),
            Method(
                "workspace.pipelines.execution.start",
                "workspace",
                Mutation,
                "Start a confirmed bounded extractor pipeline execution and persist bounded provenance plus destination handoff records.",
                (parameters, _) => ValueTask.FromResult<object>(pipelines.StartPipelineExecution(parameters)),
                "high",
                new[] { "readsWorkspace", "readsOperations", "readsQueue", "readsLedger", "writesOperations", "writesQueue", "writesLedger", "runsWorkspaceTool" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime", "scripting" },
                resultSchema: "ExtractorPipelineExecutionStartResult",
                additionalErrorCodes: new[] { -32008 }),
            Method(
                "workspace.pipelines.execution.status",
                "workspace",
                Read,
                "Return status for a bounded extractor pipeline execution run.",
                (parameters, _) => ValueTask.FromResult<object>(pipelines.GetPipelineExecutionStatus(parameters)),
                effects: new[] { "readsStatus", "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime", "scripting" },
                resultSchema: "ExtractorPipelineExecutionStatusResult"),
            Method(
                "workspace.pipelines.execution.lifecycle.get",
                "workspace",
                Read,
                "Return the exact workflow-run lifecycle owned or observed by one pipeline execution.",
                (parameters, _) => ValueTask.FromResult<object>(pipelines.GetPipelineExecutionLifecycle(parameters)),
                effects: new[] { "readsStatus", "readsOperations", "readsQueue", "readsLedger" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime", "scripting" },
                resultSchema: "PipelineWorkflowLifecycleSummary"),
            Method(
                "workspace.pipelines.execution.downstream.preview",
                "workspace",
                Read,
                "Preview bounded exact-workflow-run downstream processing without starting workers.",
                (parameters, _) => ValueTask.FromResult<object>(pipelines.PreviewPipelineExecutionDownstream(parameters)),
                effects: new[] { "readsWorkspace", "readsOperations", "readsQueue", "readsLedger", "readsWorkers" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime", "scripting", "workers" },
                resultSchema: "PipelineDownstreamPreview"),
            Method(
                "workspace.pipelines.execution.downstream.start",
                "workspace",
                Mutation,
                "Start confirmed bounded downstream processing scoped to one pipeline workflow run.",
                (parameters, _) => ValueTask.FromResult<object>(pipelines.StartPipelineExecutionDownstream(parameters)),
                "high",
                new[] { "readsWorkspace", "readsOperations", "readsQueue", "readsLedger", "readsWorkers", "writesOperations", "writesQueue", "writesLedger", "runsWorkerItem", "runsWorkflowOperation" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime", "scripting", "workers" },
                resultSchema: "PipelineDownstreamStartResult",
                additionalErrorCodes: new[] { -32008 }),
            Method(
                "workspace.pipelines.execution.downstream.status",
                "workspace",
                Read,
                "Return status for one bounded downstream pipeline action.",
                (parameters, _) => ValueTask.FromResult<object>(pipelines.GetPipelineExecutionDownstreamStatus(parameters)),
                effects: new[] { "readsStatus", "readsOperations", "readsQueue", "readsLedger", "readsWorkers" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime", "scripting", "workers" },
                resultSchema: "PipelineDownstreamStatusResult"),
            Method(
                "workspace.pipelines.execution.control.preview",
                "workspace",
                Read,
                "Preview one run-scoped pipeline lifecycle action without side effects.",
                (parameters, _) => ValueTask.FromResult<object>(pipelines.PreviewPipelineExecutionControl(parameters)),
                effects: new[] { "readsStatus", "readsOperations", "readsQueue", "readsLedger", "readsWorkers" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime", "scripting", "workers" },
                resultSchema: "PipelineExecutionControlPreview"),
            Method(
                "workspace.pipelines.execution.control.execute",
                "workspace",
                Mutation,
                "Execute one confirmed idempotent run-scoped pause, resume, cancel, retry, or reconcile action.",
                (parameters, _) => ValueTask.FromResult<object>(pipelines.ExecutePipelineExecutionControl(parameters)),
                "high",
                new[] { "readsStatus", "readsOperations", "readsQueue", "readsLedger", "readsWorkers", "writesOperations", "writesQueue", "writesLedger", "cancelsTask", "retriesQueueItem", "runsWorkflowOperation" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime", "scripting", "workers" },
                resultSchema: "PipelineExecutionControlResult",
                additionalErrorCodes: new[] { -32008 }),
            Method(
                "workspace.pipelines.execution.results.list",
                "workspace",
                Read,
                "List bounded extractor pipeline execution result summaries from workspace operations history.",
                (parameters, _) => ValueTask.FromResult<object>(pipelines.ListPipelineExecutionResults(parameters)),
                effects: new[] { "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "PipelineExecutionResultsPage"),
            Method(
                "workspace.pipelines.execution.results.get",
                "workspace",
                Read,
                "Return one bounded extractor pipeline execution result summary from workspace operations history.",
                (parameters, _) => ValueTask.FromResult<object>(pipelines.GetPipelineExecutionResult(parameters)),
                effects: new[] { "readsOperations" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "PipelineExecutionResultDetail"),
            Method(
                "workspace.pipelines.execution.evidence.export",
                "workspace",
                Mutation,
                "Export bounded existing pipeline execution evidence from operations history to reviewable workspace files without running pipelines.",
                (parameters, _) => ValueTask.FromResult<object>(pipelines.ExportPipelineExecutionEvidence(parameters)),
                "high",
                new[] { "readsWorkspace", "readsOperations", "writesOperations", "writesWorkspaceFile" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsPipelineExecutionEvidenceExportResult",
                additionalErrorCodes: new[] { -32009 }),
            Method(
                "workspace.mappers.list",
                "workspace",
                Read,
                "List pipeline mapper contracts without executing stages.",
                (parameters, _) => ValueTask.FromResult<object>(mappers.ListMappers(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsMapperInventoryResult"),
            Method(
                "workspace.mappers.get",
                "workspace",
                Read,
                "Return one pipeline mapper contract.",
                (parameters, _) => ValueTask.FromResult<object>(mappers.GetMapper(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsMapperDetailResult"),
            Method(
                "workspace.mappers.validate",
                "workspace",
                Read,
                "Validate pipeline mappers without executing stages.",
                (parameters, _) => ValueTask.FromResult<object>(mappers.ValidateMappers(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsMapperValidationResult"),
            Method(
                "workspace.mappers.sample.transform",
                "workspace",
                Read,
                "Transform a bounded caller-supplied sample payload through a mapper without storing or executing it.",
                (parameters, _) => ValueTask.FromResult<object>(mappers.TransformSample(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "PipelineMapperSampleTransformResult",
                additionalErrorCodes: new[] { -32009 }),
            Method(
                "workspace.validationGates.list",
                "workspace",
                Read,
                "List pipeline validation gates without executing stages.",
                (parameters, _) => ValueTask.FromResult<object>(validationGates.ListGates(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsValidationGateInventoryResult"),
            Method(
                "workspace.validationGates.get",
                "workspace",
                Read,
                "Return one pipeline validation gate contract.",
                (parameters, _) => ValueTask.FromResult<object>(validationGates.GetGate(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsValidationGateDetailResult"),
            Method(
                "workspace.validationGates.validate",
                "workspace",
                Read,
                "Validate pipeline validation gates without executing business rules.",
                (parameters, _) => ValueTask.FromResult<object>(validationGates.ValidateGates(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsValidationGateValidationResult"),
            Method(
                "workspace.validationGates.sample.check",
                "workspace",
                Read,
                "Check a bounded caller-supplied sample payload against a validation gate without storing or executing it.",
                (parameters, _) => ValueTask.FromResult<object>(validationGates.CheckSample(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "PipelineValidationSampleCheckResult",
                additionalErrorCodes: new[] { -32009 }),
            Method(
                "workflows.list",
                "workflows",
                Read,
                "List workflows in the open workspace.",
                (_, _) => ValueTask.FromResult<object>(operationalState.GetWorkflowsList()),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workflow-runtime" },
                paramsSchema: "None",
                resultSchema: "RemoteOpsWorkflowListResult"),
            Method(
                "workflows.active.controlRoom.get",
                "workflows",
                Read,
                "Return the active workflow Control Room snapshot.",
                (parameters, _) => ValueTask.FromResult<object>(operationalState.GetActiveWorkflowControlRoom(parameters)),
                effects: new[] { "readsWorkspace", "readsWorkers", "readsQueue", "readsLedger", "readsResults" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workflow-runtime", "workspace-runtime", "workers" }),
            Method(
                "workflows.active.consistency.get",
                "workflows",
                Read,
                "Return bounded active-workflow queue/ledger consistency diagnostics.",
                (parameters, _) => ValueTask.FromResult<object>(workflowRecovery.GetConsistency(parameters)),
                effects: new[] { "readsWorkspace", "readsQueue", "readsLedger" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workflow-runtime", "workspace-runtime" },
                resultSchema: "RemoteOpsWorkflowConsistencyReport"),
            Method(
                "workflows.active.recovery.plan",
                "workflows",
                Read,
                "Return bounded active-workflow recovery action candidates.",
                (parameters, _) => ValueTask.FromResult<object>(workflowRecovery.GetPlan(parameters)),
                effects: new[] { "readsWorkspace", "readsWorkers", "readsQueue", "readsLedger", "readsResults" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workflow-runtime", "workspace-runtime", "workers" },
                resultSchema: "RemoteOpsWorkflowRecoveryPlan"),
            Method(
                "workflows.active.recovery.preview",
                "workflows",
                Read,
                "Preview one active-workflow recovery action before execution.",
                (parameters, _) => ValueTask.FromResult<object>(workflowRecovery.Preview(parameters)),
                effects: new[] { "readsWorkspace", "readsWorkers", "readsQueue", "readsLedger", "readsResults" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workflow-runtime", "workspace-runtime", "workers" },
                resultSchema: "RemoteOpsWorkflowRecoveryPreview"),
            Method(
                "workflows.active.recovery.execute",
                "workflows",
                Mutation,
                "Execute one confirmed active-workflow recovery action.",
                (parameters, _) => ValueTask.FromResult<object>(workflowRecovery.Execute(parameters)),
                "medium",
                new[] { "startsWorkers", "resumesWorkers", "runsWorkerItem", "retriesQueueItem", "writesQueue", "writesLedger", "runsWorkflowOperation" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workflow-runtime", "workspace-runtime", "workers" },
                resultSchema: "RemoteOpsWorkflowRecoveryExecutionResult",
                additionalErrorCodes: new[] { -32008 }),
            Method(
                "workers.listPools",
                "workers",
                Read,
                "List declared and running worker pools.",
                (_, _) => ValueTask.FromResult<object>(workerQueue.GetWorkerPools()),
                effects: new[] { "readsWorkers" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workers" },
                paramsSchema: "None",
                resultSchema: "RemoteOpsWorkerPoolsResult"),
            Method(
                "workers.status",
                "workers",
                Read,
                "Return worker pool status.",
                (_, _) => ValueTask.FromResult<object>(workerQueue.GetWorkerPools()),
                effects: new[] { "readsWorkers" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workers" },
                paramsSchema: "None",
                resultSchema: "RemoteOpsWorkerPoolsResult"),
            Method(
                "workers.startPool",
                "workers",
                Mutation,
                "Start a predeclared worker pool.",
                (parameters, _) => ValueTask.FromResult<object>(workerQueue.StartWorkerPool(parameters)),
                "medium",
                new[] { "startsWorkers" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workers" },
                resultSchema: "RemoteOpsWorkerCommandResult"),
            Method(
                "workers.stopPool",
                "workers",
                Mutation,
                "Stop a predeclared worker pool.",
                (parameters, _) => ValueTask.FromResult<object>(workerQueue.StopWorkerPool(parameters)),
                "medium",
                new[] { "stopsWorkers" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workers" },
                resultSchema: "RemoteOpsWorkerCommandResult"),
            Method(
                "workers.pause",
                "workers",
                Mutation,
                "Pause worker execution.",
                (parameters, _) => ValueTask.FromResult<object>(workerQueue.PauseWorkers(parameters)),
                "medium",
                new[] { "pausesWorkers" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workers" },
                paramsSchema: "None",
                resultSchema: "RemoteOpsWorkerCommandResult"),
            Method(
                "workers.resume",
                "workers",
                Mutation,
                "Resume worker execution.",
                (parameters, _) => ValueTask.FromResult<object>(workerQueue.ResumeWorkers(parameters)),
                "medium",
                new[] { "resumesWorkers" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workers" },
                paramsSchema: "None",
                resultSchema: "RemoteOpsWorkerCommandResult"),
            Method(
                "workers.runOne",
                "workers",
                Mutation,
                "Run one item from a predeclared worker pool.",
                async (parameters, cancellationToken) => await Task.Run<object>(() => workerQueue.RunOneWorker(parameters), cancellationToken),
                "medium",
                new[] { "runsWorkerItem" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workers" },
                resultSchema: "WorkerRunOneResult"),
            Method(
                "worker.results.list",
                "workers",
                Read,
                "List captured worker and task results.",
                (parameters, _) => ValueTask.FromResult<object>(capturedResults.ListWorkerResults(parameters)),
                effects: new[] { "readsResults" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsCapturedResultsPage"),
            Method(
                "worker.results.get",
                "workers",
                Read,
                "Return a captured result.",
                (parameters, _) => ValueTask.FromResult<object>(capturedResults.GetWorkerResult(parameters)),
                effects: new[] { "readsResults" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsCapturedResultDetail"),
            Method(
                "tools.list",
                "tools",
                Read,
                "List workspace tools.",
                (_, _) => ValueTask.FromResult<object>(toolTask.GetToolsList()),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "scripting" },
                paramsSchema: "None",
                resultSchema: "RemoteOpsToolsListResult"),
            Method(
                "tools.trust.evaluate",
                "tools",
                Read,
                "Evaluate whether a declared workspace tool satisfies local Remote Ops trust requirements.",
                (parameters, _) => ValueTask.FromResult<object>(toolTask.EvaluateToolTrust(parameters)),
                effects: new[] { "readsWorkspace" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "scripting", "workspace-runtime" },
                resultSchema: "RemoteOpsToolTrustEvaluation"),
            Method(
                "tools.run",
                "tools",
                Mutation,
                "Run a declared workspace tool.",
                async (parameters, cancellationToken) => await toolTask.RunToolAsync(parameters, cancellationToken),
                "high",
                new[] { "runsWorkspaceTool" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "scripting" },
                resultSchema: "RemoteOpsToolRunResult",
                additionalErrorCodes: new[] { -32012 }),
            Method(
                "tasks.list",
                "tasks",
                Read,
                "List script and worker tasks.",
                (parameters, _) => ValueTask.FromResult<object>(toolTask.GetTasksList(parameters)),
                effects: new[] { "readsTasks" },
                requiredHostCapabilities: new[] { "scripting" },
                resultSchema: "RemoteOpsTasksListResult"),
            Method(
                "tasks.get",
                "tasks",
                Read,
                "Return a single task snapshot.",
                (parameters, _) => ValueTask.FromResult<object>(toolTask.GetTask(parameters)),
                effects: new[] { "readsTasks" },
                requiredHostCapabilities: new[] { "scripting" },
                resultSchema: "RemoteOpsTaskSnapshot"),
            Method(
                "tasks.result.get",
                "tasks",
                Read,
                "Return the captured result for a task.",
                (parameters, _) => ValueTask.FromResult<object>(capturedResults.GetTaskResult(parameters)),
                effects: new[] { "readsResults" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsCapturedResultDetail"),
            Method(
                "tasks.cancel",
                "tasks",
                Mutation,
                "Cancel a task.",
                (parameters, _) => ValueTask.FromResult<object>(toolTask.CancelTask(parameters)),
                "medium",
                new[] { "cancelsTask" },
                requiredHostCapabilities: new[] { "scripting" },
                resultSchema: "RemoteOpsTaskCancelResult"),
            Method(
                "queues.list",
                "queues",
                Read,
                "List workspace queues.",
                (parameters, _) => ValueTask.FromResult<object>(workerQueue.GetQueuesList(parameters)),
                effects: new[] { "readsQueue" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsQueuesListResult"),
            Method(
                "queues.count",
                "queues",
                Read,
                "Return counts for a workspace queue.",
                (parameters, _) => ValueTask.FromResult<object>(workerQueue.GetQueueCountResult(parameters)),
                effects: new[] { "readsQueue" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsQueueCountResult"),
            Method(
                "queues.items.list",
                "queues",
                Read,
                "List bounded queue items.",
                (parameters, _) => ValueTask.FromResult<object>(workerQueue.GetQueueItems(parameters)),
                effects: new[] { "readsQueue" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsQueueItemsPage"),
            Method(
                "queues.items.delete.preview",
                "queues",
                Read,
                "Preview exact deletion of one pending queue item.",
                (parameters, _) => ValueTask.FromResult<object>(workerQueue.PreviewQueueItemDelete(parameters)),
                effects: new[] { "readsQueue" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsQueueItemDeletePreview"),
            Method(
                "queues.items.delete",
                "queues",
                Mutation,
                "Delete one confirmed pending queue item by exact stable item id.",
                (parameters, _) => ValueTask.FromResult<object>(workerQueue.DeleteQueueItem(parameters)),
                "medium",
                new[] { "readsQueue", "writesQueue", "deletesQueueItem" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsQueueItemDeleteResult",
                additionalErrorCodes: new[] { -32008 }),
            Method(
                "queues.enqueue",
                "queues",
                Mutation,
                "Enqueue an item into an allowed workspace queue.",
                (parameters, _) => ValueTask.FromResult<object>(workerQueue.EnqueueQueueItem(parameters)),
                "medium",
                new[] { "writesQueue" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsQueueEnqueueResult",
                additionalErrorCodes: new[] { -32009 }),
            Method(
                "queues.deadLetters.list",
                "queues",
                Read,
                "List bounded queue dead-letter items.",
                (parameters, _) => ValueTask.FromResult<object>(workerQueue.GetQueueDeadLetters(parameters)),
                effects: new[] { "readsQueue" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsQueueDeadLettersPage"),
            Method(
                "queues.deadLetters.retry",
                "queues",
                Mutation,
                "Retry a queue dead-letter item.",
                (parameters, _) => ValueTask.FromResult<object>(workerQueue.RetryQueueDeadLetter(parameters)),
                "medium",
                new[] { "retriesQueueItem" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsQueueDeadLetterRetryResult"),
            Method(
                "ledger.runs.list",
                "ledger",
                Read,
                "List workflow ledger runs.",
                (parameters, _) => ValueTask.FromResult<object>(ledger.GetLedgerRuns(parameters)),
                effects: new[] { "readsLedger" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workflow-runtime" },
                resultSchema: "RemoteOpsLedgerRunsPage"),
            Method(
                "ledger.run.get",
                "ledger",
                Read,
                "Return one workflow ledger run.",
                (parameters, _) => ValueTask.FromResult<object>(ledger.GetLedgerRun(parameters)),
                effects: new[] { "readsLedger" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workflow-runtime" },
                resultSchema: "RemoteOpsLedgerRunDetail"),
            Method(
                "ledger.run.counts",
                "ledger",
                Read,
                "Return full-run workflow ledger counts.",
                (parameters, _) => ValueTask.FromResult<object>(ledger.GetLedgerRunCounts(parameters)),
                effects: new[] { "readsLedger" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workflow-runtime" },
                resultSchema: "RemoteOpsLedgerRunCounts"),
            Method(
                "ledger.run.reconcile",
                "ledger",
                Read,
                "Return workflow ledger reconciliation rollups.",
                (parameters, _) => ValueTask.FromResult<object>(ledger.ReconcileLedgerRun(parameters)),
                effects: new[] { "readsLedger" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workflow-runtime" },
                resultSchema: "RemoteOpsLedgerRunReconciliationResult"),
            Method(
                "ledger.retention.preview",
                "ledger",
                Read,
                "Preview workflow-scoped terminal ledger-history pruning.",
                (parameters, _) => ValueTask.FromResult<object>(ledger.PreviewLedgerRetention(parameters)),
                effects: new[] { "readsLedger" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workflow-runtime" },
                resultSchema: "RemoteOpsLedgerRetentionPreview"),
            Method(
                "ledger.retention.prune",
                "ledger",
                Mutation,
                "Prune confirmed workflow-scoped terminal ledger history using a current preview hash.",
                (parameters, _) => ValueTask.FromResult<object>(ledger.PruneLedgerRetention(parameters)),
                "high",
                new[] { "readsLedger", "writesLedger", "deletesLedgerHistory" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workflow-runtime" },
                resultSchema: "RemoteOpsLedgerRetentionPruneResult",
                additionalErrorCodes: new[] { -32008 }),
            Method(
                "ledger.items.list",
                "ledger",
                Read,
                "List bounded workflow ledger items.",
                (parameters, _) => ValueTask.FromResult<object>(ledger.GetLedgerItems(parameters)),
                effects: new[] { "readsLedger" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workflow-runtime" },
                resultSchema: "RemoteOpsLedgerItemsPage"),
            Method(
                "store.collections",
                "store",
                Read,
                "List workspace store collections.",
                (parameters, _) => ValueTask.FromResult<object>(storageSearch.GetStoreCollections(parameters)),
                effects: new[] { "readsStore" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsStoreCollectionsResult"),
            Method(
                "store.documents.list",
                "store",
                Read,
                "List bounded workspace store documents.",
                (parameters, _) => ValueTask.FromResult<object>(storageSearch.GetStoreDocuments(parameters)),
                effects: new[] { "readsStore" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsStoreDocumentsPage"),
            Method(
                "store.documents.get",
                "store",
                Read,
                "Return one workspace store document.",
                (parameters, _) => ValueTask.FromResult<object>(storageSearch.GetStoreDocument(parameters)),
                effects: new[] { "readsStore" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsStoreDocumentGetResult"),
            Method(
                "search.collections",
                "search",
                Read,
                "List workspace search collections.",
                (parameters, _) => ValueTask.FromResult<object>(storageSearch.GetSearchCollections(parameters)),
                effects: new[] { "readsSearch" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsSearchCollectionsResult"),
            Method(
                "search.query",
                "search",
                Read,
                "Run a bounded workspace search query.",
                (parameters, _) => ValueTask.FromResult<object>(storageSearch.SearchQuery(parameters)),
                effects: new[] { "readsSearch" },
                requiresWorkspace: true,
                requiredHostCapabilities: new[] { "workspace-runtime" },
                resultSchema: "RemoteOpsSearchQueryResult"),
            Method(
                "browser.tabs.list",
                "browser",
                Read,
                "List browser tabs.",
                (_, _) => ValueTask.FromResult<object>(browserSurface.GetBrowserTabs()),
                effects: new[] { "readsBrowser" },
                requiresBrowser: true,
                requiredHostCapabilities: new[] { "webview2" },
                paramsSchema: "None",
                resultSchema: "RemoteOpsBrowserTabsResult"),
            Method(
                "browser.tabs.create",
                "browser",
                Mutation,
                "Create a browser tab.",
                async (parameters, cancellationToken) => await browserSurface.CreateBrowserTabAsync(parameters, cancellationToken),
                "medium",
                new[] { "controlsBrowser" },
                requiresBrowser: true,
                requiredHostCapabilities: new[] { "webview2" },
                resultSchema: "RemoteOpsBrowserTabCommandResult"),
            Method(
                "browser.tabs.activate",
                "browser",
                Mutation,
                "Activate a browser tab.",
                (parameters, _) => ValueTask.FromResult<object>(browserSurface.ActivateBrowserTab(parameters)),
                "medium",
                new[] { "controlsBrowser" },
                requiresBrowser: true,
                requiredHostCapabilities: new[] { "webview2" },
                resultSchema: "RemoteOpsBrowserCommandResult"),
            Method(
                "browser.navigate",
                "browser",
                Mutation,
                "Navigate a browser tab.",
                async (parameters, cancellationToken) => await browserSurface.NavigateBrowserAsync(parameters, cancellationToken),
                "medium",
                new[] { "navigatesBrowser" },
                requiresBrowser: true,
                requiredHostCapabilities: new[] { "webview2" },
                resultSchema: "RemoteOpsNavigationResult",
                additionalErrorCodes: new[] { -32005 }),
            Method(
                "browser.viewport.get",
                "browser",
                Read,
                "Return browser viewport state.",
                (parameters, _) => ValueTask.FromResult<object>(browserSurface.GetBrowserViewport(parameters)),
                effects: new[] { "readsBrowser" },
                requiresBrowser: true,
                requiredHostCapabilities: new[] { "webview2" },
                resultSchema: "RemoteOpsBrowserViewportResult"),
            Method(
                "browser.viewport.set",
                "browser",
                Mutation,
                "Set browser viewport state.",
                (parameters, _) => ValueTask.FromResult<object>(browserSurface.SetBrowserViewport(parameters)),
                "medium",
                new[] { "changesViewport" },
                requiresBrowser: true,
                requiredHostCapabilities: new[] { "webview2" },
                resultSchema: "RemoteOpsBrowserViewportResult"),
            Method(
                "browser.remoteView.start",
                "browser",
                StreamControl,
                "Start a Remote View stream for a browser tab.",
                async (parameters, cancellationToken) => await browserSurface.StartRemoteViewAsync(parameters, cancellationToken),
                "medium",
                new[] { "startsRemoteView" },
                requiresBrowser: true,
                requiredHostCapabilities: new[] { "webview2" },
                resultSchema: "RemoteViewStartResult"),
            Method(
                "browser.remoteView.stop",
                "browser",
                StreamControl,
                "Stop a Remote View stream.",
                async (parameters, cancellationToken) => await browserSurface.StopRemoteViewAsync(parameters, cancellationToken),
                "medium",
                new[] { "stopsRemoteView" },
                requiresBrowser: true,
                requiredHostCapabilities: new[] { "webview2" },
                resultSchema: "RemoteViewStopResult"),
            Method(
                "browser.remoteView.status",
                "browser",
                StreamControl,
                "Return Remote View stream status.",
                (parameters, _) => ValueTask.FromResult<object>(browserSurface.GetRemoteViewStatus(parameters)),
                effects: new[] { "readsBrowser" },
                requiresBrowser: true,
                requiredHostCapabilities: new[] { "webview2" },
                resultSchema: "RemoteViewStatusResult"),
            Method(
                "screenshots.viewport",
                "screenshots",
                Read,
                "Capture a viewport screenshot.",
                async (parameters, cancellationToken) => await browserSurface.CaptureViewportScreenshotAsync(parameters, cancellationToken),
                effects: new[] { "capturesPage" },
                requiresBrowser: true,
                requiredHostCapabilities: new[] { "webview2" },
                resultSchema: "RemoteOpsScreenshotResult"),
            Method(
                "screenshots.fullPage",
                "screenshots",
                Read,
                "Capture a full-page screenshot.",
                async (parameters, cancellationToken) => await browserSurface.CaptureFullPageScreenshotAsync(parameters, cancellationToken),
                effects: new[] { "capturesPage" },
                requiresBrowser: true,
                requiredHostCapabilities: new[] { "webview2" },
                resultSchema: "RemoteOpsScreenshotResult"),
            Method(
                "page.content.extract",
                "page",
                Read,
                "Extract bounded page content.",
                async (parameters, cancellationToken) => await browserSurface.ExtractPageContentAsync(parameters, cancellationToken),
                effects: new[] { "capturesPage" },
                requiresBrowser: true,
                requiredHostCapabilities: new[] { "webview2" },
                resultSchema: "RemoteOpsPageContentResult"),
            Method(
                "page.elements.list",
                "page",
                Read,
                "List bounded page elements.",
                async (parameters, cancellationToken) => await browserSurface.ListPageElementsAsync(parameters, cancellationToken),
                effects: new[] { "capturesPage" },
                requiresBrowser: true,
                requiredHostCapabilities: new[] { "webview2" },
                resultSchema: "RemoteOpsPageElementsResult"),
            Method(
                "page.waitForDomStable",
                "page",
                Read,
                "Wait for page DOM stability.",
                async (parameters, cancellationToken) => await browserSurface.WaitForDomStableAsync(parameters, cancellationToken),
                effects: new[] { "readsBrowser" },
                requiresBrowser: true,
                requiredHostCapabilities: new[] { "webview2" },
                resultSchema: "RemoteOpsBrowserCommandResult"),
            Method(
                "audit.entries.list",
                "audit",
                Read,
                "List bounded Remote Ops audit entries.",
                (parameters, _) => ValueTask.FromResult<object>(audit.ListEntries(parameters)),
                effects: new[] { "readsAudit" },
                resultSchema: "RemoteOpsAuditEntriesPage"),
            Method(
                "audit.entries.get",
                "audit",
                Read,
                "Return one Remote Ops audit entry.",
                (parameters, _) => ValueTask.FromResult<object>(audit.GetEntry(parameters)),
                effects: new[] { "readsAudit" },
                resultSchema: "RemoteOpsAuditEntryDetail"),
            Method(
                "audit.summary",
                "audit",
                Read,
                "Return compact Remote Ops audit rollups.",
                (parameters, _) => ValueTask.FromResult<object>(audit.GetSummary(parameters)),
                effects: new[] { "readsAudit" },
                resultSchema: "RemoteOpsAuditSummary"),
        };

        // Turns the array into the lookup table, keyed by descriptor name with ordinal comparison.
        // ToDictionary throws ArgumentException when two registrations share a name. A duplicate
        // therefore fails the whole constructor instead of one entry silently replacing the other.
        // This must happen before the following lines, which read from _methods. The system
        // lambdas read MethodDescriptors, SchemaNames and the capability list at call time, after
        // all of these assignments, rather than capturing them while the array was being built.
        _methods = registrations.ToDictionary(route => route.Descriptor.Name, route => route, StringComparer.Ordinal);
        // Sorts names ordinally, so MethodNames, MethodDescriptors and every capability list come
        // out in an order that does not depend on how the entries are arranged in the array above.
        // Moving a registration within the array changes no response. ToArray materialises the
        // sorted sequence once, so the property is not re-sorted each time it is enumerated.
        MethodNames = _methods.Keys.OrderBy(name => name, StringComparer.Ordinal).ToArray();
        // Looks each sorted name back up in _methods, so descriptors share the MethodNames
        // ordering. Every name came from the dictionary's own keys, so the indexer cannot miss.
        // The next line builds SchemaNames from this array, so this assignment must come first.
        // With the two lines swapped, the schema registry would receive the initial empty array
        // and SchemaNames would reflect no methods.
        MethodDescriptors = MethodNames.Select(name => _methods[name].Descriptor).ToArray();
        // Computes the schema names once, from the final sorted descriptors. The result is stored
        // in a property, and nothing recomputes it later. A change to the schema defaults or to a
        // registration's schema arguments reaches SchemaNames only through a newly constructed
        // registry.
        SchemaNames = RemoteOpsSchemaRegistry.GetSchemaNames(MethodDescriptors);
    }

    /// <summary>
    /// Reports capabilities for whatever the host-info provider returns as current at the moment of
    /// the call. The list is rebuilt on every call, including one policy evaluation per method.
    /// Both system.capabilities and system.compatibility.check call this on each request they
    /// handle. If the host's mode or capabilities change between two requests, the answers can
    /// differ while the descriptors stay the same.
    /// </summary>
    public IReadOnlyList<RemoteOpsMethodCapability> GetMethodCapabilities() => GetMethodCapabilities(_hostInfo.Current);

    /// <summary>
    /// Checks every descriptor, in MethodNames order, against an explicit host description through
    /// CreateCapability, and returns a new array each time. Passing a host lets a caller ask what a
    /// different mode or capability set would make available without touching the provider. The
    /// list has exactly one entry per registered method. Unavailable or disallowed methods are
    /// included and flagged rather than filtered out, so a client can show why a method cannot be
    /// used.
    /// </summary>
    public IReadOnlyList<RemoteOpsMethodCapability> GetMethodCapabilities(TalletixHostInfo host) =>
        MethodDescriptors.Select(descriptor => CreateCapability(descriptor, host)).ToArray();

    /// <summary>
    /// Resolves a method name to its delegate for dispatch, using the same ordinal, case-sensitive
    /// lookup as TryGetDescriptor. On a miss, handler is null and the result is false. It checks
    /// neither host availability nor policy. A caller that must honour those has to consult
    /// GetMethodCapabilities or the policy service before invoking the handler. A null name reaches
    /// Dictionary.TryGetValue, which throws ArgumentNullException instead of returning false.
    /// </summary>
    public bool TryGetHandler(string method, out RemoteOpsMethodHandler handler) =>
        TryGetRegistration(method, out _, out handler);

    /// <summary>
    /// Returns the static descriptor for an exact method name. Unlike GetMethodCapabilities, it
    /// does not consult the host or the policy service. It answers for any registered method
    /// regardless of mode, capabilities or permission, and for a given name the answer is the same
    /// on every call.
    /// </summary>
    public bool TryGetDescriptor(string method, out RemoteOpsMethodDescriptor descriptor)
    {
        // Ordinal lookup: names that differ only in case miss, and a null name throws from
        // TryGetValue rather than taking the false branch.
        if (_methods.TryGetValue(method, out var registration))
        {
            // Hands back the very descriptor object held in the registration. It is the same
            // instance that appears in MethodDescriptors at this name's sorted position, so either
            // route gives the same data.
            descriptor = registration.Descriptor;
            return true;
        }

        // Miss path. The out parameter is null, so callers must test the returned bool before
        // using descriptor.
        descriptor = null;
        return false;
    }

    /// <summary>
    /// Shared lookup behind TryGetHandler that yields both the registration and its handler from
    /// one dictionary probe. TryGetHandler discards the registration and keeps only the delegate. A
    /// caller that needs the descriptor and delegate together can get both here without a second
    /// lookup.
    /// </summary>
    private bool TryGetRegistration(
        string method,
        out RemoteOpsMethodRegistration registration,
        out RemoteOpsMethodHandler handler)
    {
        // TryGetValue writes registration directly. On a miss it leaves the default value, which
        // is null for this record type, so no extra assignment is needed on the false path.
        if (_methods.TryGetValue(method, out registration))
        {
            // The delegate is read only after a hit, because registration is null otherwise and
            // reading Handler would throw.
            handler = registration.Handler;
            return true;
        }

        // Both out values end up null on a miss, so TryGetHandler callers receive a null delegate
        // together with false.
        handler = null;
        return false;
    }

    /// <summary>
    /// Builds one registration; only name, domain, kind, description and handler are required. The
    /// defaults are: risk "low", effects readsStatus, no workspace or browser requirement, no
    /// required host capabilities, and both host modes. The params schema defaults to the name plus
    /// "Params", the result schema comes from GetDefaultResultSchemaName, and error codes from
    /// BuildErrorCodes. Only null triggers a default, so an explicit empty array is kept as given,
    /// and "None" passes through as a literal schema name. The descriptor constructor takes
    /// description before kind, the reverse of this helper. Example: workspace.files.tree gets
    /// "WorkspaceFilesTreeParams".
    /// </summary>
    private static RemoteOpsMethodRegistration Method(
        string name,
        string domain,
        string kind,
        string description,
        RemoteOpsMethodHandler handler,
        string risk = "low",
        IReadOnlyList<string> effects = null,
        bool requiresWorkspace = false,
        bool requiresBrowser = false,
        IReadOnlyList<string> requiredHostCapabilities = null,
        IReadOnlyList<string> supportedHostModes = null,
        string paramsSchema = null,
        string resultSchema = null,
        IReadOnlyList<int> additionalErrorCodes = null) =>
        new(
            new RemoteOpsMethodDescriptor(
                name,
                domain,
                description,
                kind,
                risk,
                effects ?? new[] { "readsStatus" },
                requiresWorkspace,
                requiresBrowser,
                requiredHostCapabilities ?? Array.Empty<string>(),
                supportedHostModes ?? AllHostModes,
                paramsSchema ?? GetDefaultSchemaName(name, "Params"),
                resultSchema ?? GetDefaultResultSchemaName(name),
                BuildErrorCodes(requiresWorkspace, additionalErrorCodes)),
            handler);

    /// <summary>
    /// Produces the ascending, duplicate-free error-code list for one descriptor. It starts from
    /// CommonMethodErrorCodes, adds one workspace code when requiresWorkspace is true, then adds
    /// any extras; requiresBrowser adds nothing. Example: workspace.files.write requires a
    /// workspace and passes -32008 and -32009, so it yields -32603, -32602, -32011, -32010, -32009,
    /// -32008, -32007, -32004. system.health yields just the five common codes, as -32603, -32602,
    /// -32011, -32010, -32007.
    /// </summary>
    private static IReadOnlyList<int> BuildErrorCodes(bool requiresWorkspace, IReadOnlyList<int> additionalErrorCodes)
    {
        // A SortedSet both orders the codes numerically and drops repeats, so the output does not
        // depend on how a registration lists its extras. With negative numbers, ascending order
        // puts the most negative code first, which is why -32603 precedes -32004 in every list.
        var codes = new SortedSet<int>(CommonMethodErrorCodes);

        // Whether a method gets the workspace code depends only on the requiresWorkspace flag
        // passed to Method, not on its effects or required capabilities. workspace.info declares
        // readsWorkspace and needs workspace-runtime, but leaves the flag false, so it does not
        // get the code. tasks.result.get sets the flag, so it does.
        if (requiresWorkspace)
        {
            // Add does nothing if the code is already present, so also listing this code in
            // additionalErrorCodes would not produce a duplicate.
            codes.Add(-32004);
        }

        // Null means no extras. An empty array gives the same result, because the loop below
        // simply runs zero times.
        if (additionalErrorCodes is not null)
        {
            // Each extra is merged one at a time. The order of the input array is irrelevant
            // because the set sorts on insertion.
            foreach (var code in additionalErrorCodes)
            {
                // A code already in the common set or repeated within the extras is silently
                // ignored by the set.
                codes.Add(code);
            }
        }

        // Copies the set into an array in ascending order. The array, not the set, is what Method
        // passes to the descriptor.
        return codes.ToArray();
    }

    /// <summary>
    /// Derives a schema name from a method name. It splits on dots, drops empty or whitespace-only
    /// segments and trims the rest. It then upper-cases the first letter of each segment with
    /// ToPascalCase, concatenates the segments and appends the suffix. Letters after the first keep
    /// their case, so camelCase segments survive. "workflows.active.controlRoom.get" with "Params"
    /// becomes "WorkflowsActiveControlRoomGetParams", and "a..b" becomes "ABParams". Method uses
    /// this for params schemas, and GetDefaultResultSchemaName uses it for its fallback.
    /// </summary>
    private static string GetDefaultSchemaName(string methodName, string suffix) =>
        string.Concat(methodName.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(ToPascalCase))
        + suffix;

    /// <summary>
    /// Resolves the result schema for a registration whose resultSchema is null; Method never
    /// consults it otherwise. Listed names map to fixed type names. Any other name falls through to
    /// GetDefaultSchemaName with the suffix "Result". Many listed names are also passed explicitly
    /// in the registrations. For those the switch is never reached, so a change made only here
    /// leaves them unaffected. Example: dashboard.snapshot registers null and resolves to
    /// "OperationalDashboardSnapshot". An unlisted name such as "system.health" would fall back to
    /// "SystemHealthResult", but that registration supplies its own name.
    /// </summary>
    private static string GetDefaultResultSchemaName(string methodName) =>
        methodName switch
        {
            "dashboard.status" => "AppWorkspaceStatusDto",
            "dashboard.snapshot" => "OperationalDashboardSnapshot",
            "dashboard.failures" => "OperationalTaskFailuresPage",
            "dashboard.attention" => "OperationalAttentionItemsPage",
            "workspace.files.tree" => "RemoteOpsWorkspaceFileTreeResult",
            "workspace.files.stat" => "RemoteOpsWorkspaceFileStatResult",
            "workspace.files.read" => "RemoteOpsWorkspaceFileReadResult",
            "workspace.files.search" => "RemoteOpsWorkspaceFileSearchResult",
            "workspace.files.diff" => "RemoteOpsWorkspaceFileDiffResult",
            "workspace.files.write" => "RemoteOpsWorkspaceFileWriteResult",
            "workspace.files.context" => "RemoteOpsWorkspaceFileContextResult",
            "workspace.runtime.reload" => "RemoteOpsWorkspaceRuntimeReloadResult",
            "workflows.active.controlRoom.get" => "RemoteOpsWorkflowControlRoomResult",
            "workers.listPools" or "workers.status" => "RemoteOpsWorkerPoolsResult",
            "workers.startPool" or "workers.stopPool" or "workers.pause" or "workers.resume" => "RemoteOpsWorkerCommandResult",
            "workers.runOne" => "WorkerRunOneResult",
            "worker.results.list" => "RemoteOpsCapturedResultsPage",
            "worker.results.get" => "RemoteOpsCapturedResultDetail",
            "tools.list" => "RemoteOpsToolsListResult",
            "tools.run" => "RemoteOpsToolRunResult",
            "tasks.list" => "RemoteOpsTasksListResult",
            "tasks.get" => "RemoteOpsTaskSnapshot",
            "tasks.result.get" => "RemoteOpsCapturedResultDetail",
            "tasks.cancel" => "RemoteOpsTaskCancelResult",
            "queues.list" => "RemoteOpsQueuesListResult",
            "queues.count" => "RemoteOpsQueueCountResult",
            "queues.items.list" => "RemoteOpsQueueItemsPage",
            "queues.items.delete.preview" => "RemoteOpsQueueItemDeletePreview",
            "queues.items.delete" => "RemoteOpsQueueItemDeleteResult",
            "queues.enqueue" => "RemoteOpsQueueEnqueueResult",
            "queues.deadLetters.list" => "RemoteOpsQueueDeadLettersPage",
            "queues.deadLetters.retry" => "RemoteOpsQueueDeadLetterRetryResult",
            "ledger.runs.list" => "RemoteOpsLedgerRunsPage",
            "ledger.run.get" => "RemoteOpsLedgerRunDetail",
            "ledger.run.counts" => "RemoteOpsLedgerRunCounts",
            "ledger.run.reconcile" => "RemoteOpsLedgerRunReconciliationResult",
            "ledger.retention.preview" => "RemoteOpsLedgerRetentionPreview",
            "ledger.retention.prune" => "RemoteOpsLedgerRetentionPruneResult",
            "ledger.items.list" => "RemoteOpsLedgerItemsPage",
            "store.collections" => "RemoteOpsStoreCollectionsResult",
            "store.documents.list" => "RemoteOpsStoreDocumentsPage",
            "store.documents.get" => "RemoteOpsStoreDocumentGetResult",
            "workspace.pipelines.execution.preview" => "ExtractorPipelineExecutionPreview",
            "workspace.pipelines.execution.start" => "ExtractorPipelineExecutionStartResult",
            "workspace.pipelines.execution.status" => "ExtractorPipelineExecutionStatusResult",
            "workspace.pipelines.execution.lifecycle.get" => "PipelineWorkflowLifecycleSummary",
            "workspace.pipelines.execution.downstream.preview" => "PipelineDownstreamPreview",
            "workspace.pipelines.execution.downstream.start" => "PipelineDownstreamStartResult",
            "workspace.pipelines.execution.downstream.status" => "PipelineDownstreamStatusResult",
            "workspace.pipelines.execution.control.preview" => "PipelineExecutionControlPreview",
            "workspace.pipelines.execution.control.execute" => "PipelineExecutionControlResult",
            "workspace.pipelines.execution.results.list" => "PipelineExecutionResultsPage",
            "workspace.pipelines.execution.results.get" => "PipelineExecutionResultDetail",
            "workspace.pipelines.execution.evidence.export" => "RemoteOpsPipelineExecutionEvidenceExportResult",
            "search.collections" => "RemoteOpsSearchCollectionsResult",
            "search.query" => "RemoteOpsSearchQueryResult",
            "browser.tabs.create" => "RemoteOpsBrowserTabCommandResult",
            "browser.tabs.activate" => "RemoteOpsBrowserCommandResult",
            "browser.navigate" => "RemoteOpsNavigationResult",
            "browser.viewport.get" or "browser.viewport.set" => "RemoteOpsBrowserViewportResult",
            "browser.remoteView.start" => "RemoteViewStartResult",
            "browser.remoteView.stop" => "RemoteViewStopResult",
            "browser.remoteView.status" => "RemoteViewStatusResult",
            "screenshots.viewport" or "screenshots.fullPage" => "RemoteOpsScreenshotResult",
            "page.content.extract" => "RemoteOpsPageContentResult",
            "page.elements.list" => "RemoteOpsPageElementsResult",
            "page.waitForDomStable" => "RemoteOpsBrowserCommandResult",
            "audit.entries.list" => "RemoteOpsAuditEntriesPage",
            "audit.entries.get" => "RemoteOpsAuditEntryDetail",
            "audit.summary" => "RemoteOpsAuditSummary",
            _ => GetDefaultSchemaName(methodName, "Result"),
        };

    /// <summary>
    /// Upper-cases only the first character, using the invariant culture, and leaves the rest
    /// untouched. "deadLetters" becomes "DeadLetters" and "x" becomes "X". It lower-cases nothing
    /// and keeps characters such as '-' or '_' inside a segment. A segment like "remote-view" would
    /// therefore become "Remote-view" in the schema name.
    /// </summary>
    private static string ToPascalCase(string value)
    {
        // Null, empty and whitespace-only input returns an empty string, which adds nothing to a
        // concatenated schema name. The check also keeps value[0] from throwing on an empty
        // string.
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // For a one-character segment, value[1..] is empty, so the result is just that character
        // upper-cased.
        return char.ToUpperInvariant(value[0]) + value[1..];
    }

    /// <summary>
    /// Combines a static descriptor, one host snapshot and the policy verdict into the capability
    /// record that clients see. A method is unavailable when the host's mode is not among its
    /// supported modes, or when any required host capability is absent. The reason string is filled
    /// only in that case. Policy is evaluated independently and its three values are copied through
    /// unchanged. Example: a host in a supported mode that advertises only workspace-runtime, asked
    /// about workspace.pipelines.execution.downstream.start, gets available false and the reason
    /// "Missing host capabilities: scripting, workers."
    /// </summary>
    private RemoteOpsMethodCapability CreateCapability(RemoteOpsMethodDescriptor descriptor, TalletixHostInfo host)
    {
        // The host mode is compared as its ToString text. It must be spelled exactly like the
        // entries in the supported-mode lists, or the ordinal match below fails for every method.
        var hostMode = host.Mode.ToString();
        // An empty supported-mode list counts as all modes, matching Method's null default. The
        // substituted list is also what the capability reports, so clients see both modes listed
        // rather than an empty list.
        var supportedHostModes = descriptor.SupportedHostModes.Count == 0 ? AllHostModes : descriptor.SupportedHostModes;
        // LINQ Contains with an explicit ordinal comparer, so matching is exact and
        // case-sensitive; "desktop" would not match "Desktop".
        var supportsHostMode = supportedHostModes.Contains(hostMode, StringComparer.Ordinal);
        // Builds an ordinal hash set of the host's capabilities so each required-capability check
        // below is a set lookup. The set is rebuilt for every descriptor on every capabilities
        // query. Capability names match only with exact case.
        var hostCapabilities = host.Capabilities.ToHashSet(StringComparer.Ordinal);
        // Keeps the required capabilities the host lacks, in the descriptor's declared order. The
        // reason text lists them in that order, and Where removes nothing else, so the count
        // matches the unmet requirements one for one.
        var missingCapabilities = descriptor.RequiredHostCapabilities
            .Where(required => !hostCapabilities.Contains(required))
            .ToArray();
        // Either condition alone makes the method unavailable. A method with no required
        // capabilities, such as audit.summary, is available whenever the host's mode is one of its
        // supported modes.
        var unavailable = !supportsHostMode || missingCapabilities.Length > 0;
        // Policy evaluation runs even for unavailable methods, so every capability carries a
        // policy verdict alongside its availability. The call is made once per descriptor on each
        // capabilities query.
        var policy = _policy.Evaluate(descriptor);

        // Positional construction: the argument order must follow the capability record's
        // parameter order. supportedHostModes here is the possibly substituted list from above,
        // not the raw descriptor value. Available is the negation of unavailable, and the
        // unavailable reason is null whenever the method is available.
        return new RemoteOpsMethodCapability(
            descriptor.Name,
            descriptor.Domain,
            descriptor.Description,
            descriptor.Kind,
            descriptor.Risk,
            descriptor.Effects,
            descriptor.RequiresWorkspace,
            descriptor.RequiresBrowser,
            descriptor.RequiredHostCapabilities,
            supportedHostModes,
            !unavailable,
            unavailable ? GetUnavailableReason(hostMode, supportsHostMode, missingCapabilities) : null,
            policy.Allowed,
            policy.Reason,
            policy.Mode);
    }

    /// <summary>
    /// Builds the readable reason for an unavailable method. An unsupported host mode takes
    /// precedence, so a method that fails both checks mentions only the mode. Otherwise it
    /// separates one missing capability from several. ["scripting"] gives "Missing host capability
    /// 'scripting'.", while ["scripting", "workers"] gives "Missing host capabilities: scripting,
    /// workers."
    /// </summary>
    private static string GetUnavailableReason(string hostMode, bool supportsHostMode, IReadOnlyList<string> missingCapabilities)
    {
        // A mode failure ends the method here, and the missing-capability list is ignored even if
        // it has entries.
        if (!supportsHostMode)
        {
            // The mode text is quoted exactly as produced by the host mode's ToString, the same
            // string used for matching.
            return $"Host mode '{hostMode}' is not supported.";
        }

        // CreateCapability calls this only for unavailable methods. Reaching this point with a
        // supported mode means at least one capability is missing. The default arm covers two or
        // more, joined with a comma and a space.
        return missingCapabilities.Count switch
        {
            1 => $"Missing host capability '{missingCapabilities[0]}'.",
            _ => $"Missing host capabilities: {string.Join(", ", missingCapabilities)}.",
        };
    }

    /// <summary>
    /// Pairs a descriptor with its handler so a single dictionary value carries both. As a
    /// positional record it has value equality, but the registry only looks registrations up by
    /// name. It is private, so descriptors and handlers reach callers only through
    /// TryGetDescriptor, TryGetHandler and the public lists.
    /// </summary>
    private sealed record RemoteOpsMethodRegistration(RemoteOpsMethodDescriptor Descriptor, RemoteOpsMethodHandler Handler);
}
