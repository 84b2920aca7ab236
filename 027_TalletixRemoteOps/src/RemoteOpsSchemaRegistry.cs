/*
 * Builds the catalog of named JSON Schemas that describes the Remote Ops JSON-RPC surface: request
 * and response envelopes, result types and method parameters. Build fills one ordinal-sorted
 * dictionary in three passes. The first registers fixed core schemas. The second exports result
 * schemas from CLR types through System.Text.Json's JsonSchemaExporter. The third builds closed
 * parameter object schemas from small node factories such as Object, P, String and ArrayOf. It
 * then checks that every method descriptor's params and result names exist as keys, and throws if
 * any are missing. A repeated name replaces the earlier entry, and nothing is cached, so every
 * Build or GetSchemaNames call rebuilds all nodes from scratch.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization.Metadata;
using Talletix.Data;
using Talletix.Semantics.Destinations;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.Pipelines;
using Talletix.Services;
using Talletix.Services.RemoteView;
using Talletix.Scripting;
using DestinationInputContract = Talletix.Semantics.Destinations.DestinationInputContract;
using ExtractorInputContract = Talletix.Semantics.Extractors.ExtractorInputContract;

namespace Talletix.RemoteOps;

/// <summary>
/// Has no instance state. The only shared state is the constants and the two static readonly
/// serializer settings at the end. Each Build call creates its own dictionary and its own nodes, so
/// results from separate calls never share a JsonNode.
/// </summary>
internal static class RemoteOpsSchemaRegistry
{
    /// <summary>
    /// Key for a bare true schema. In JSON Schema, true is the boolean form that accepts any JSON
    /// value, so the entry under this name constrains nothing.
    /// </summary>
    public const string JsonValueSchemaName = "RemoteOpsJsonValue";

    /// <summary>
    /// JSON Schema type keywords used by the node factories below. The array type is written inline
    /// by ArrayOf rather than through a constant.
    /// </summary>
    private const string ObjectType = "object";
    private const string StringType = "string";
    private const string BooleanType = "boolean";
    private const string IntegerType = "integer";
    private const string NumberType = "number";

    /// <summary>
    /// Runs the three registration passes into one dictionary, then validates it against the method
    /// list. The call either returns a catalog that covers every name the methods reference or
    /// throws InvalidOperationException. A null methods list fails in the foreach only after all
    /// schemas have been built. An empty list skips the check and returns the full catalog.
    /// </summary>
    public static IReadOnlyDictionary<string, JsonNode> Build(
        IReadOnlyList<RemoteOpsMethodDescriptor> methods)
    {
        // Ordinal ordering makes key order independent of culture and compares by character code.
        // For example, AuditEntriesGetParams precedes AuditEntriesListParams because G (71) is
        // below L (76), and all uppercase letters sort before lowercase ones.
        var schemas = new SortedDictionary<string, JsonNode>(StringComparer.Ordinal);

        // The passes run core, results, then parameters. Add overwrites on a repeated name, so if
        // a parameter key ever matched a core or result key, the hand-written parameter schema is
        // the one that stays.
        AddCoreSchemas(schemas);
        AddResultSchemas(schemas);
        AddParameterSchemas(schemas);
        // Validation must come last because it looks up names added by all three passes. Running
        // it earlier would report keys that a later pass was about to add.
        EnsureMethodSchemasResolve(methods, schemas);

        // The dictionary is typed as read-only on return, but it is a fresh SortedDictionary per
        // call, so no two callers ever hold the same instance.
        return schemas;
    }

    /// <summary>
    /// Builds and validates the whole catalog just to take its keys. It therefore costs as much as
    /// Build and throws in the same cases. ToArray copies the keys in their sorted order into an
    /// array that no longer depends on the dictionary.
    /// </summary>
    public static IReadOnlyCollection<string> GetSchemaNames(
        IReadOnlyList<RemoteOpsMethodDescriptor> methods) =>
        Build(methods).Keys.ToArray();

    /// <summary>
    /// Registers the protocol-level schemas: the catch-all value, the hand-built request envelope,
    /// and the success, failure, error and telemetry envelope shapes exported from their types.
    /// </summary>
    private static void AddCoreSchemas(IDictionary<string, JsonNode> schemas)
    {
        // Uses the bool overload of Add, which stores a JsonValue true rather than an object
        // schema.
        Add(schemas, JsonValueSchemaName, true);
        // The request envelope is the only core schema built by hand. The const schema forces
        // jsonrpc to be exactly the string 2.0, method is a required string, and id and params
        // take the true schema, so any JSON value passes. Object's additionalProperties false
        // rejects any other top-level member.
        Add(schemas, "RemoteOpsJsonRpcRequest", Object(
            "JSON-RPC 2.0 request envelope for Remote Ops.",
            P("jsonrpc", Const("2.0"), required: true),
            P("id", Any(), description: "Optional request id echoed in the response."),
            P("method", String(), required: true),
            P("params", Any(), description: "Method-specific parameters.")));
        // Each exported entry is keyed by the type's simple name. Its property names follow the
        // web serializer defaults set in SchemaJsonOptions, which produce camelCase.
        AddType<RemoteOpsJsonRpcSuccess>(schemas);
        AddType<RemoteOpsJsonRpcFailure>(schemas);
        AddType<RemoteOpsJsonRpcError>(schemas);
        AddType<OperationalTelemetryEnvelope>(schemas);
    }

    /// <summary>
    /// Registers one exported schema per result or nested DTO type, keyed by the simple type name.
    /// The key ignores the namespace, so two types sharing a simple name would map to one key and
    /// the later call would win.
    /// </summary>
    private static void AddResultSchemas(IDictionary<string, JsonNode> schemas)
    {
        // Order inside this method only matters for which entry wins on a repeated key. The final
        // key order is fixed by the sorted dictionary, not by the order of these calls.
        AddType<RemoteOpsHealthResult>(schemas);
        AddType<RemoteOpsCapabilitiesResult>(schemas);
        AddType<RemoteOpsCompatibilityResult>(schemas);
        AddType<OperationalTelemetryMetricsSnapshot>(schemas);
        AddType<OperationalTelemetryRecentEventsPage>(schemas);
        AddType<OperationalTelemetryEventBufferSummary>(schemas);
        AddType<AppWorkspaceStatusDto>(schemas);
        AddType<OperationalDashboardSnapshot>(schemas);
        // Closed generic types get explicit keys. Type.Name for both
        // OperationalListPage<OperationalTaskFailure> and
        // OperationalListPage<OperationalAttentionItem> is OperationalListPage`1, so the generic
        // AddType<T> would give both pages one key and the second would replace the first.
        AddType(schemas, "OperationalTaskFailuresPage", typeof(OperationalListPage<OperationalTaskFailure>));
        AddType(schemas, "OperationalAttentionItemsPage", typeof(OperationalListPage<OperationalAttentionItem>));
        AddType<RemoteOpsWorkspaceInfo>(schemas);
        AddType<RemoteOpsWorkflowListResult>(schemas);
        AddType<RemoteOpsWorkflowControlRoomResult>(schemas);
        AddType<RemoteOpsWorkflowConsistencyReport>(schemas);
        AddType<RemoteOpsWorkflowRecoveryPlan>(schemas);
        AddType<RemoteOpsWorkflowRecoveryPreview>(schemas);
        AddType<RemoteOpsWorkflowRecoveryExecutionResult>(schemas);
        AddType<RemoteOpsWorkspaceFileTreeResult>(schemas);
        AddType<RemoteOpsWorkspaceFileStatResult>(schemas);
        AddType<RemoteOpsWorkspaceFileReadResult>(schemas);
        AddType<RemoteOpsWorkspaceFileSearchResult>(schemas);
        AddType<RemoteOpsWorkspaceFileDiffResult>(schemas);
        AddType<RemoteOpsWorkspaceFileWriteResult>(schemas);
        AddType<RemoteOpsWorkspaceFileContextResult>(schemas);
        AddType<RemoteOpsWorkspaceRuntimeReloadResult>(schemas);
        // Wrapper results and the component types they contain are both registered. The exporter
        // writes a self-contained schema per type with nested types inlined, so a nested type only
        // gets its own named key through a separate registration like the ones that follow.
        AddType<RemoteOpsExtractorInventoryResult>(schemas);
        AddType<RemoteOpsExtractorDetailResult>(schemas);
        AddType<RemoteOpsExtractorValidationResult>(schemas);
        AddType<RemoteOpsExtractorSummary>(schemas);
        AddType<RemoteOpsExtractorDiagnosticsSummary>(schemas);
        AddType<RemoteOpsExtractorDiagnostic>(schemas);
        AddType<RemoteOpsExtractorContractInventoryResult>(schemas);
        AddType<RemoteOpsExtractorContractDetailResult>(schemas);
        AddType<RemoteOpsExtractorContractValidationResult>(schemas);
        AddType<RemoteOpsExtractorContractCompatibilityResult>(schemas);
        AddType<ExtractorContractSummary>(schemas);
        // ExtractorInputContract here, and DestinationInputContract below, resolve through the
        // using aliases at the top. An alias binds a name ahead of any same-named type from the
        // other imported namespaces.
        AddType<ExtractorInputContract>(schemas);
        AddType<ExtractorOutputContract>(schemas);
        AddType<ExtractorResultEnvelopeContract>(schemas);
        // ExtractorContractEndpointSummary must exist as a key because the compatibility-check
        // parameter schemas reference it through Ref. EnsureMethodSchemasResolve checks only
        // method params and result names, not $ref targets, so removing this line would go
        // unnoticed at build time.
        AddType<ExtractorContractEndpointSummary>(schemas);
        AddType<ExtractorContractDiagnosticsSummary>(schemas);
        AddType<ExtractorContractDiagnostic>(schemas);
        AddType<ExtractorPipelineCompatibilityResult>(schemas);
        AddType<RemoteOpsDestinationContractInventoryResult>(schemas);
        AddType<RemoteOpsDestinationContractDetailResult>(schemas);
        AddType<RemoteOpsDestinationContractValidationResult>(schemas);
        AddType<RemoteOpsDestinationContractCompatibilityResult>(schemas);
        AddType<DestinationContractSummary>(schemas);
        AddType<DestinationInputContract>(schemas);
        AddType<DestinationMutationContract>(schemas);
        AddType<DestinationSecretRequirement>(schemas);
        AddType<DestinationAvailabilitySummary>(schemas);
        AddType<DestinationContractDiagnosticsSummary>(schemas);
        AddType<DestinationContractDiagnostic>(schemas);
        AddType<RemoteOpsExtractorHealthInventoryResult>(schemas);
        AddType<RemoteOpsExtractorHealthDetailResult>(schemas);
        AddType<RemoteOpsExtractorCertificationRunsPage>(schemas);
        AddType<RemoteOpsExtractorCertificationResultsPage>(schemas);
        AddType<RemoteOpsExtractorHealthValidationResult>(schemas);
        AddType<RemoteOpsExtractorCertificationProvenanceSummary>(schemas);
        AddType<RemoteOpsExtractorRunStatsResult>(schemas);
        AddType<RemoteOpsExtractorRunStatResult>(schemas);
        AddType<RemoteOpsExtractorRunAnomaliesResult>(schemas);
        AddType<RemoteOpsExtractorHistoryPolicyListResult>(schemas);
        AddType<RemoteOpsExtractorHistoryPolicyDetailResult>(schemas);
        AddType<RemoteOpsExtractorHistoryPolicyItem>(schemas);
        AddType<ExtractorCertificationHealthRecord>(schemas);
        AddType<ExtractorCertificationRunRecord>(schemas);
        AddType<ExtractorCertificationResultRecord>(schemas);
        AddType<ExtractorCertificationJsonPayload>(schemas);
        AddType<ExtractorCertificationDiagnostic>(schemas);
        AddType<ExtractorRunStat>(schemas);
        AddType<ExtractorRunAnomaly>(schemas);
        AddType<ExtractorRunAnomalyIgnoredRun>(schemas);
        AddType<ExtractorHistoryPolicy>(schemas);
        AddType<ExtractorHistoryPolicySource>(schemas);
        AddType<MonitoringPolicy>(schemas);
        AddType<MonitoringPolicySource>(schemas);
        AddType<MonitoringTargetReadResult>(schemas);
        AddType<MonitoringTargetRecord>(schemas);
        AddType<MonitoringTargetDiagnostic>(schemas);
        AddType<RemoteOpsMonitoringTargetDetailResult>(schemas);
        AddType<RemoteOpsMonitoringValidationResult>(schemas);
        // The monitoring campaign, observation and finding types follow the same pattern as above:
        // Remote Ops page and detail wrappers plus the record types they carry, each under its own
        // simple name.
        AddType<MonitoringCampaignPlanResult>(schemas);
        AddType<MonitoringCampaignPlanItem>(schemas);
        AddType<MonitoringCampaignStartResult>(schemas);
        AddType<MonitoringCampaignStatusResult>(schemas);
        AddType<MonitoringCampaignWorkItemRecord>(schemas);
        AddType<MonitoringCampaignCancelPreviewResult>(schemas);
        AddType<MonitoringCampaignCancelResult>(schemas);
        AddType<MonitoringCampaignSummaryRecord>(schemas);
        AddType<RemoteOpsMonitoringCampaignPage>(schemas);
        AddType<RemoteOpsMonitoringCampaignDetailResult>(schemas);
        AddType<MonitoringObservationRecord>(schemas);
        AddType<RemoteOpsMonitoringObservationPage>(schemas);
        AddType<RemoteOpsMonitoringObservationDetailResult>(schemas);
        AddType<MonitoringFindingRecord>(schemas);
        AddType<MonitoringFindingSummaryRecord>(schemas);
        AddType<MonitoringFindingUpdatePreviewResult>(schemas);
        AddType<MonitoringFindingUpdateResult>(schemas);
        AddType<RemoteOpsMonitoringFindingPage>(schemas);
        AddType<RemoteOpsMonitoringFindingDetailResult>(schemas);
        AddType<ExtractorCertificationRunLimits>(schemas);
        AddType<ExtractorCertificationPlanResult>(schemas);
        AddType<ExtractorCertificationPlanItem>(schemas);
        AddType<ExtractorCertificationStartResult>(schemas);
        AddType<ExtractorCertificationRunStatusResult>(schemas);
        AddType<ExtractorCertificationRunItemStatus>(schemas);
        AddType<ExtractorCertificationCancelResult>(schemas);
        AddType<ExtractorCertificationProvenance>(schemas);
        AddType<RemoteOpsExtractorCertificationEvidenceExportResult>(schemas);
        AddType<RemoteOpsExtractorCertificationEvidenceExportFile>(schemas);
        AddType<RemoteOpsPipelineInventoryResult>(schemas);
        AddType<RemoteOpsPipelineDetailResult>(schemas);
        AddType<RemoteOpsPipelineValidationResult>(schemas);
        // PipelineAuthoringBounds is referenced by name from PipelineAuthoringParams through
        // Ref(nameof(...)). nameof yields the same simple name that AddType<T> uses as the key, so
        // renaming the type changes both sides together.
        AddType<PipelineAuthoringBounds>(schemas);
        AddType<PipelineAuthoringDraftResult>(schemas);
        AddType<PipelineAuthoringDiffResult>(schemas);
        AddType<PipelineAuthoringUpsertResult>(schemas);
        AddType<PipelineAuthoringDeleteResult>(schemas);
        AddType<PipelineAuthoringManifestPreview>(schemas);
        AddType<PipelineAuthoringComponentReadiness>(schemas);
        AddType<PipelineAuthoringWriteSummary>(schemas);
        // PipelineDefinition is likewise the target of the pipeline property's $ref in the
        // authoring parameter schemas. That is why it needs a key of its own, even though the
        // exporter also inlines it wherever it is nested.
        AddType<PipelineDefinition>(schemas);
        AddType<PipelineStageDefinition>(schemas);
        AddType<PipelineRecord>(schemas);
        AddType<PipelineStageRecord>(schemas);
        AddType<PipelineStageEndpoint>(schemas);
        AddType<PipelineDiagnosticsSummary>(schemas);
        AddType<PipelineDiagnostic>(schemas);
        AddType<PipelinePreflightReport>(schemas);
        AddType<PipelinePreflightStageReport>(schemas);
        AddType<PipelinePreflightEdgeReport>(schemas);
        AddType<PipelineExpectedMutation>(schemas);
        AddType<PipelineRequirement>(schemas);
        AddType<PipelineSecretRequirement>(schemas);
        AddType<PipelineExecutionPlan>(schemas);
        AddType<PipelineExecutionPlanExtractorHealth>(schemas);
        AddType<PipelineExecutionPlanMapper>(schemas);
        AddType<PipelineExecutionPlanProvenanceRequirement>(schemas);
        AddType<PipelineExecutionPlanRecoveryModel>(schemas);
        AddType<ExtractorPipelineExecutionPreview>(schemas);
        AddType<PipelineExecutionDestination>(schemas);
        AddType<PipelineExecutionStoreCollectionSet>(schemas);
        AddType<PipelineExecutionQueuePreview>(schemas);
        AddType<PipelineExecutionBounds>(schemas);
        AddType<ExtractorPipelineExecutionStartResult>(schemas);
        AddType<ExtractorPipelineExecutionStatusResult>(schemas);
        AddType<PipelineWorkflowLifecycleSummary>(schemas);
        AddType<PipelineDownstreamQueueSummary>(schemas);
        AddType<PipelineDownstreamPreview>(schemas);
        AddType<PipelineDownstreamStartResult>(schemas);
        AddType<PipelineDownstreamStatusResult>(schemas);
        AddType<PipelineExecutionControlPreview>(schemas);
        AddType<PipelineExecutionControlResult>(schemas);
        AddType<PipelineExecutionResultsPage>(schemas);
        AddType<PipelineExecutionResultDetail>(schemas);
        AddType<PipelineExecutionResultSummary>(schemas);
        AddType<PipelineExecutionEvidenceSummary>(schemas);
        AddType<PipelineExecutionValidationSummary>(schemas);
        AddType<PipelineExecutionDestinationWriteSummary>(schemas);
        AddType<PipelineExecutionErrorSummary>(schemas);
        AddType<PipelineExecutionCounts>(schemas);
        AddType<PipelineExecutionItemSummary>(schemas);
        AddType<RemoteOpsPipelineExecutionEvidenceExportResult>(schemas);
        AddType<RemoteOpsPipelineExecutionEvidenceExportFile>(schemas);
        AddType<RemoteOpsMapperInventoryResult>(schemas);
        AddType<RemoteOpsMapperDetailResult>(schemas);
        AddType<RemoteOpsMapperValidationResult>(schemas);
        AddType<PipelineMapperSummary>(schemas);
        AddType<PipelineMapperRuleSummary>(schemas);
        AddType<PipelineMapperDiagnosticsSummary>(schemas);
        AddType<PipelineMapperDiagnostic>(schemas);
        AddType<PipelineMapperSampleTransformResult>(schemas);
        AddType<PipelineMapperSampleDiagnostic>(schemas);
        AddType<RemoteOpsValidationGateInventoryResult>(schemas);
        AddType<RemoteOpsValidationGateDetailResult>(schemas);
        AddType<RemoteOpsValidationGateValidationResult>(schemas);
        AddType<PipelineValidationGateSummary>(schemas);
        AddType<PipelineValidationGateSchemaSummary>(schemas);
        AddType<PipelineValidationGateRuleSummary>(schemas);
        AddType<PipelineBusinessRuleDeclaration>(schemas);
        AddType<PipelineValidationGateDiagnosticsSummary>(schemas);
        AddType<PipelineValidationGateDiagnostic>(schemas);
        AddType<PipelineValidationSampleCheckResult>(schemas);
        // The worker, tool, task, queue, ledger, store, search, browser, Remote View and audit
        // results are registered by simple name in the same way. None of them is generic, so the
        // generic AddType<T> is enough.
        AddType<RemoteOpsWorkerPoolsResult>(schemas);
        AddType<RemoteOpsWorkerCommandResult>(schemas);
        AddType<WorkerRunOneResult>(schemas);
        AddType<RemoteOpsToolsListResult>(schemas);
        AddType<RemoteOpsToolTrustEvaluation>(schemas);
        AddType<RemoteOpsToolRunResult>(schemas);
        AddType<RemoteOpsTasksListResult>(schemas);
        AddType<RemoteOpsTaskSnapshot>(schemas);
        AddType<RemoteOpsTaskCancelResult>(schemas);
        AddType<RemoteOpsCapturedResultsPage>(schemas);
        AddType<RemoteOpsCapturedResultDetail>(schemas);
        AddType<RemoteOpsQueuesListResult>(schemas);
        AddType<RemoteOpsQueueCountResult>(schemas);
        AddType<RemoteOpsQueueItemsPage>(schemas);
        AddType<RemoteOpsQueueItemDeletePreview>(schemas);
        AddType<RemoteOpsQueueItemDeleteResult>(schemas);
        AddType<RemoteOpsQueueEnqueueResult>(schemas);
        AddType<RemoteOpsQueueDeadLettersPage>(schemas);
        AddType<RemoteOpsQueueDeadLetterRetryResult>(schemas);
        AddType<RemoteOpsLedgerRunsPage>(schemas);
        AddType<RemoteOpsLedgerRunDetail>(schemas);
        AddType<RemoteOpsLedgerRunCounts>(schemas);
        AddType<RemoteOpsLedgerRunReconciliationResult>(schemas);
        AddType<RemoteOpsLedgerRetentionPreview>(schemas);
        AddType<RemoteOpsLedgerRetentionPruneResult>(schemas);
        AddType<RemoteOpsLedgerItemsPage>(schemas);
        AddType<RemoteOpsStoreCollectionsResult>(schemas);
        AddType<RemoteOpsStoreDocumentsPage>(schemas);
        AddType<RemoteOpsStoreDocumentGetResult>(schemas);
        AddType<RemoteOpsSearchCollectionsResult>(schemas);
        AddType<RemoteOpsSearchQueryResult>(schemas);
        AddType<RemoteOpsBrowserTabsResult>(schemas);
        AddType<RemoteOpsBrowserCommandResult>(schemas);
        AddType<RemoteOpsBrowserTabCommandResult>(schemas);
        AddType<RemoteOpsNavigationResult>(schemas);
        AddType<RemoteOpsBrowserViewportResult>(schemas);
        AddType<RemoteOpsScreenshotResult>(schemas);
        AddType<RemoteOpsPageContentResult>(schemas);
        AddType<RemoteOpsPageElementsResult>(schemas);
        AddType<RemoteViewStartResult>(schemas);
        AddType<RemoteViewStopResult>(schemas);
        AddType<RemoteViewStatusResult>(schemas);
        AddType<RemoteOpsAuditEntriesPage>(schemas);
        AddType<RemoteOpsAuditEntryDetail>(schemas);
        AddType<RemoteOpsAuditSummary>(schemas);
    }

    /// <summary>
    /// Hand-built parameter schemas, one key per parameter shape. Every entry comes from Object or
    /// one of its wrappers, so each is a closed object: undeclared members are rejected, and only
    /// members marked required: true appear in the required array. Method descriptors' ParamsSchema
    /// values must match these keys exactly.
    /// </summary>
    private static void AddParameterSchemas(IDictionary<string, JsonNode> schemas)
    {
        // A schema with no required members accepts an empty object, so a caller may send {} and
        // let every option default.
        Add(schemas, "DashboardSnapshotParams", Object(
            "Dashboard snapshot parameters.",
            P("forceReload", Boolean())));
        // Element types are set per list: supportedSchemaVersions takes integers, while the
        // protocol versions, methods, schemas, capabilities and effects lists take strings. A list
        // mixing numbers and strings fails the items schema.
        Add(schemas, "SystemCompatibilityCheckParams", Object(
            "Remote Ops client compatibility check parameters.",
            P("clientName", String()),
            P("clientVersion", String()),
            P("supportedSchemaVersions", ArrayOf(Integer())),
            P("supportedProtocolVersions", ArrayOf(String())),
            P("requiredMethods", ArrayOf(String())),
            P("requiredSchemas", ArrayOf(String())),
            P("requiredHostCapabilities", ArrayOf(String())),
            P("requiredEffects", ArrayOf(String())),
            P("requirePolicyAllowed", Boolean())));
        // afterSequence and take are integers. since is a plain string schema with no format
        // keyword, so any string passes schema validation.
        Add(schemas, "TelemetryEventsRecentParams", Object(
            "Bounded recent telemetry event query parameters.",
            P("afterSequence", Integer()),
            P("take", Integer()),
            P("eventTypes", ArrayOf(String())),
            P("categories", ArrayOf(String())),
            P("severities", ArrayOf(String())),
            P("since", String())));
        Add(schemas, "DashboardFailuresParams", Object(
            "Recent failure summary parameters.",
            P("take", Integer())));
        Add(schemas, "DashboardAttentionParams", Object(
            "Operational attention summary parameters.",
            P("runId", String()),
            P("take", Integer())));
        // Only path, recursive and take are allowed, none required. Sending a query member here
        // fails because Object sets additionalProperties to false.
        Add(schemas, "WorkspaceFilesTreeParams", Object(
            "Workspace file tree parameters.",
            P("path", String()),
            P("recursive", Boolean()),
            P("take", Integer())));
        // PathOnly gives a closed object with one required path member. Stat, read and context
        // share that shape but remain separate keys, so each method can name its own schema.
        Add(schemas, "WorkspaceFilesStatParams", PathOnly(
            "Workspace file stat parameters."));
        Add(schemas, "WorkspaceFilesReadParams", PathOnly(
            "Workspace file read parameters."));
        // query is required. extensions uses anyOf, so both a single string and an array of
        // strings validate.
        Add(schemas, "WorkspaceFilesSearchParams", Object(
            "Workspace file search parameters.",
            P("query", String(), required: true),
            P("path", String()),
            P("take", Integer()),
            P("extensions", StringOrStringArray())));
        // Diff and write share required path and content plus optional expectedHash. Write alone
        // adds create, so sending create to the diff schema fails as an undeclared member.
        Add(schemas, "WorkspaceFilesDiffParams", Object(
            "Workspace file diff parameters.",
            P("path", String(), required: true),
            P("content", String(), required: true),
            P("expectedHash", String())));
        Add(schemas, "WorkspaceFilesWriteParams", Object(
            "Workspace file write parameters.",
            P("path", String(), required: true),
            P("content", String(), required: true),
            P("expectedHash", String()),
            P("create", Boolean())));
        Add(schemas, "WorkspaceFilesContextParams", PathOnly(
            "Workspace file context parameters."));
        // scope is restricted by an enum to the four listed strings. Any other string, or a
        // different casing, fails validation.
        Add(schemas, "WorkspaceRuntimeReloadParams", Object(
            "Workspace runtime reload parameters.",
            P("scope", String(["auto", "workspace", "activeWorkflow", "all"])),
            P("path", String()),
            P("includeWorkflow", Boolean()),
            P("dryRun", Boolean())));
        // Filter names come in alternatives such as workflow and workflowName, or queue, queueName
        // and workerQueueName. The schema types them all and does not make them mutually
        // exclusive.
        Add(schemas, "WorkspaceExtractorsListParams", Object(
            "Workspace extractor descriptor list parameters.",
            P("skip", Integer()),
            P("take", Integer()),
            P("includeDiagnostics", Boolean()),
            P("workflow", String()),
            P("workflowName", String()),
            P("queue", String()),
            P("queueName", String()),
            P("workerQueueName", String()),
            P("maturity", String()),
            P("certifiable", Boolean()),
            P("search", String())));
        // id is the only required member, so a request with only includeDiagnostics fails
        // validation.
        Add(schemas, "WorkspaceExtractorsGetParams", Object(
            "Workspace extractor descriptor get parameters.",
            P("id", String(), required: true),
            P("includeDiagnostics", Boolean())));
        Add(schemas, "WorkspaceExtractorsValidateParams", Object(
            "Workspace extractor descriptor validation parameters.",
            P("take", Integer())));
        // This list filter carries both paired spellings, such as pipelineReady and
        // pipelineReadyOnly or invalidContractsOnly and invalidOnly, each typed separately and all
        // optional.
        Add(schemas, "WorkspaceExtractorsContractsListParams", Object(
            "Workspace extractor contract list parameters.",
            P("skip", Integer()),
            P("take", Integer()),
            P("id", String()),
            P("extractorId", String()),
            P("workflow", String()),
            P("workflowName", String()),
            P("queue", String()),
            P("queueName", String()),
            P("workerQueueName", String()),
            P("maturity", String()),
            P("certifiable", Boolean()),
            P("pipelineReady", Boolean()),
            P("pipelineReadyOnly", Boolean()),
            P("invalidContractsOnly", Boolean()),
            P("invalidOnly", Boolean()),
            P("inputType", String()),
            P("outputType", String()),
            P("itemType", String()),
            P("search", String())));
        Add(schemas, "WorkspaceExtractorsContractsGetParams", Object(
            "Workspace extractor contract get parameters.",
            P("id", String(), required: true)));
        Add(schemas, "WorkspaceExtractorsContractsValidateParams", Object(
            "Workspace extractor contract validation parameters.",
            P("take", Integer())));
        // All six members are optional and none excludes another. source and target are $ref
        // objects built by Ref, pointing at the ExtractorContractEndpointSummary key as
        // #/schemas/ExtractorContractEndpointSummary.
        Add(schemas, "WorkspaceExtractorsContractsCompatibilityCheckParams", Object(
            "Workspace extractor contract compatibility check parameters.",
            P("sourceExtractorId", String()),
            P("targetExtractorId", String()),
            P("sourceId", String()),
            P("targetId", String()),
            P("source", Ref("ExtractorContractEndpointSummary")),
            P("target", Ref("ExtractorContractEndpointSummary"))));
        // Every filter is optional. The boolean pairs, such as unavailable and unavailableOnly,
        // are both accepted together by the schema.
        Add(schemas, "WorkspaceDestinationsListParams", Object(
            "Workspace destination contract list parameters.",
            P("skip", Integer()),
            P("take", Integer()),
            P("id", String()),
            P("destinationId", String()),
            P("kind", String()),
            P("workflow", String()),
            P("workflowName", String()),
            P("target", String()),
            P("status", String()),
            P("tag", String()),
            P("pipelineReady", Boolean()),
            P("pipelineReadyOnly", Boolean()),
            P("unavailable", Boolean()),
            P("unavailableOnly", Boolean()),
            P("search", String())));
        // Neither id nor destinationId is required, so an empty object passes schema validation.
        Add(schemas, "WorkspaceDestinationsGetParams", Object(
            "Workspace destination contract get parameters.",
            P("id", String()),
            P("destinationId", String())));
        Add(schemas, "WorkspaceDestinationsValidateParams", Object(
            "Workspace destination contract validation parameters.",
            P("take", Integer())));
        // Three endpoint members (source, target and destination) reference the same
        // ExtractorContractEndpointSummary key. Each Ref call builds its own node, so they can sit
        // side by side in one properties object.
        Add(schemas, "WorkspaceDestinationsCompatibilityCheckParams", Object(
            "Workspace destination compatibility check parameters.",
            P("sourceExtractorId", String()),
            P("sourceId", String()),
            P("destinationId", String()),
            P("targetId", String()),
            P("source", Ref("ExtractorContractEndpointSummary")),
            P("target", Ref("ExtractorContractEndpointSummary")),
            P("destination", Ref("ExtractorContractEndpointSummary"))));
        // sourceKind and origin are limited by enums, while status and healthState stay free
        // strings. staleAfterDays is an integer, so a fractional value such as 1.5 fails.
        Add(schemas, "WorkspaceExtractorsHealthListParams", Object(
            "Workspace extractor health list parameters.",
            P("skip", Integer()),
            P("take", Integer()),
            P("includeDiagnostics", Boolean()),
            P("workflow", String()),
            P("workflowName", String()),
            P("queue", String()),
            P("queueName", String()),
            P("workerQueueName", String()),
            P("maturity", String()),
            P("certifiable", Boolean()),
            P("healthState", String()),
            P("status", String()),
            P("sourceKind", String(["standaloneCertification", "pipelineExecution"])),
            P("origin", String(["extractor", "pipeline"])),
            P("eligibleForExtractorLatest", Boolean()),
            P("stale", Boolean()),
            P("staleOnly", Boolean()),
            P("neverCertifiedOnly", Boolean()),
            P("brokenOnly", Boolean()),
            P("search", String()),
            P("staleAfterDays", Integer())));
        Add(schemas, "WorkspaceExtractorsHealthGetParams", Object(
            "Workspace extractor health get parameters.",
            P("id", String(), required: true),
            P("includeDiagnostics", Boolean()),
            P("staleAfterDays", Integer())));
        // It reuses the same sourceKind and origin value lists as the health list. Each String
        // call builds a fresh enum array, so no node is shared between schemas.
        Add(schemas, "WorkspaceExtractorsHealthRunsListParams", Object(
            "Workspace extractor certification run list parameters. extractorId scopes runs through immutable result records.",
            P("skip", Integer()),
            P("take", Integer()),
            P("extractorId", String()),
            P("runId", String()),
            P("sourceKind", String(["standaloneCertification", "pipelineExecution"])),
            P("origin", String(["extractor", "pipeline"])),
            P("pipelineRunId", String()),
            P("pipelineId", String()),
            P("search", String()),
            P("includeDiagnostics", Boolean()),
            P("staleAfterDays", Integer())));
        // recordKind accepts only result, latest or all. It is optional, so omitting it passes
        // validation.
        Add(schemas, "WorkspaceExtractorsHealthResultsListParams", Object(
            "Workspace extractor certification result list parameters. recordKind defaults to immutable result history.",
            P("skip", Integer()),
            P("take", Integer()),
            P("recordKind", String(["result", "latest", "all"])),
            P("extractorId", String()),
            P("runId", String()),
            P("status", String()),
            P("healthState", String()),
            P("sourceKind", String(["standaloneCertification", "pipelineExecution"])),
            P("origin", String(["extractor", "pipeline"])),
            P("pipelineRunId", String()),
            P("pipelineId", String()),
            P("eligibleForExtractorLatest", Boolean()),
            P("search", String()),
            P("includeDiagnostics", Boolean()),
            P("staleAfterDays", Integer())));
        Add(schemas, "WorkspaceExtractorsHealthValidateParams", Object(
            "Workspace extractor health validation parameters.",
            P("take", Integer()),
            P("staleAfterDays", Integer())));
        // Every member is optional. from and to are plain strings with no date format keyword.
        Add(schemas, "WorkspaceExtractorsStatsListParams", Object(
            "Workspace extractor run stats list parameters.",
            P("extractorId", String()),
            P("sourceKind", String()),
            P("pipelineId", String()),
            P("mode", String()),
            P("status", String()),
            P("healthState", String()),
            P("inputSignature", String()),
            P("from", String()),
            P("to", String()),
            P("skip", Integer()),
            P("take", Integer())));
        Add(schemas, "WorkspaceExtractorsStatsGetParams", Object(
            "Workspace extractor run stats get parameters.",
            P("statId", String(), required: true)));
        // This differs from the plain stats list only in that extractorId is required.
        Add(schemas, "WorkspaceExtractorsStatsHistoryListParams", Object(
            "Workspace extractor run stats history parameters.",
            P("extractorId", String(), required: true),
            P("sourceKind", String()),
            P("pipelineId", String()),
            P("mode", String()),
            P("status", String()),
            P("healthState", String()),
            P("inputSignature", String()),
            P("from", String()),
            P("to", String()),
            P("skip", Integer()),
            P("take", Integer())));
        // Types are split by meaning: ratios and percentages are number, which allows fractions
        // such as 0.5, while windows, minimum counts and item thresholds are integer and reject
        // 0.5.
        Add(schemas, "WorkspaceExtractorsStatsAnomaliesListParams", Object(
            "Workspace extractor run anomaly list parameters.",
            P("extractorId", String()),
            P("sourceKind", String()),
            P("pipelineId", String()),
            P("mode", String()),
            P("inputSignature", String()),
            P("severity", String()),
            P("skip", Integer()),
            P("take", Integer()),
            P("historyWindow", Integer()),
            P("minBaselineRuns", Integer()),
            P("minAbsoluteDelta", Integer()),
            P("dropRatio", Number()),
            P("spikeRatio", Number()),
            P("dropWarningPercent", Number()),
            P("dropWarningMinItems", Integer()),
            P("dropErrorPercent", Number()),
            P("dropErrorMinItems", Integer()),
            P("spikeWarningPercent", Number()),
            P("spikeWarningMinItems", Integer()),
            P("requireTraversalComplete", Boolean())));
        // The list and due-list schemas share MonitoringTargetListParams, so both get identical
        // members and enums under two different keys.
        Add(schemas, "WorkspaceMonitoringTargetsListParams", MonitoringTargetListParams(
            "Monitoring target list parameters."));
        // Only id is required. asOf is a plain string without a format keyword.
        Add(schemas, "WorkspaceMonitoringTargetsGetParams", Object(
            "Monitoring target detail parameters.",
            P("id", String(), required: true),
            P("targetKind", String()),
            P("asOf", String()),
            P("includeDiagnostics", Boolean())));
        Add(schemas, "WorkspaceMonitoringTargetsValidateParams", Object(
            "Monitoring target validation parameters.",
            P("take", Integer()),
            P("asOf", String())));
        Add(schemas, "WorkspaceMonitoringDueListParams", MonitoringTargetListParams(
            "Due monitoring target list parameters."));
        // state is a free string here, unlike the enum-limited state on finding updates.
        Add(schemas, "WorkspaceMonitoringCampaignsListParams", Object(
            "Monitoring campaign list parameters.",
            P("state", String()),
            P("skip", Integer()),
            P("take", Integer())));
        Add(schemas, "WorkspaceMonitoringCampaignsGetParams", Object(
            "Monitoring campaign detail parameters.",
            P("campaignId", String(), required: true),
            P("skip", Integer()),
            P("take", Integer())));
        Add(schemas, "WorkspaceMonitoringCampaignPlanParams", MonitoringCampaignPlanParams(
            "Monitoring campaign plan parameters."));
        // Start repeats the plan members except skip and take. It adds confirm and
        // confirmationHash as required, so a start request missing either one fails.
        // idempotencyKey stays optional.
        Add(schemas, "WorkspaceMonitoringCampaignStartParams", Object(
            "Monitoring campaign start parameters.",
            P("targetIds", ArrayOf(String())),
            P("dueOnly", Boolean()),
            P("includeNotDue", Boolean()),
            P("maxTargets", Integer()),
            P("maxApiConcurrency", Integer()),
            P("maxBrowserConcurrency", Integer()),
            P("confirm", Boolean(), required: true),
            P("confirmationHash", String(), required: true),
            P("idempotencyKey", String())));
        Add(schemas, "WorkspaceMonitoringCampaignStatusParams", Object(
            "Monitoring campaign status parameters.",
            P("campaignId", String(), required: true),
            P("skip", Integer()),
            P("take", Integer())));
        // The preview needs only the campaign id. The confirmed cancel below additionally requires
        // confirm and previewHash.
        Add(schemas, "WorkspaceMonitoringCampaignCancelPreviewParams", Object(
            "Monitoring campaign cancellation preview parameters.",
            P("campaignId", String(), required: true)));
        Add(schemas, "WorkspaceMonitoringCampaignCancelParams", Object(
            "Confirmed monitoring campaign cancellation parameters.",
            P("campaignId", String(), required: true),
            P("confirm", Boolean(), required: true),
            P("previewHash", String(), required: true)));
        Add(schemas, "WorkspaceMonitoringObservationsListParams", Object(
            "Monitoring observation list parameters.",
            P("campaignId", String()),
            P("targetId", String()),
            P("targetKind", String()),
            P("state", String()),
            P("status", String()),
            P("from", String()),
            P("to", String()),
            P("skip", Integer()),
            P("take", Integer())));
        Add(schemas, "WorkspaceMonitoringObservationsGetParams", Object(
            "Monitoring observation detail parameters.",
            P("observationId", String(), required: true)));
        Add(schemas, "WorkspaceMonitoringFindingsListParams", Object(
            "Monitoring finding list parameters.",
            P("targetId", String()),
            P("targetKind", String()),
            P("kind", String()),
            P("severity", String()),
            P("state", String()),
            P("skip", Integer()),
            P("take", Integer())));
        Add(schemas, "WorkspaceMonitoringFindingsGetParams", Object(
            "Monitoring finding detail parameters.",
            P("findingId", String(), required: true)));
        // state is required and limited to open, acknowledged or dismissed. The confirmed update
        // below repeats these members and adds required confirm and previewHash.
        Add(schemas, "WorkspaceMonitoringFindingsUpdatePreviewParams", Object(
            "Monitoring finding state update preview parameters.",
            P("findingId", String(), required: true),
            P("state", String(["open", "acknowledged", "dismissed"]), required: true),
            P("actor", String())));
        Add(schemas, "WorkspaceMonitoringFindingsUpdateParams", Object(
            "Confirmed monitoring finding state update parameters.",
            P("findingId", String(), required: true),
            P("state", String(["open", "acknowledged", "dismissed"]), required: true),
            P("actor", String()),
            P("confirm", Boolean(), required: true),
            P("previewHash", String(), required: true)));
        // History policy filters are all optional. id and extractorId can both be sent, since the
        // schema does not make them exclusive.
        Add(schemas, "WorkspaceExtractorsHistoryPolicyListParams", Object(
            "Workspace extractor history policy list parameters.",
            P("skip", Integer()),
            P("take", Integer()),
            P("id", String()),
            P("extractorId", String()),
            P("profile", String()),
            P("search", String()),
            P("includeDiagnostics", Boolean())));
        Add(schemas, "WorkspaceExtractorsHistoryPolicyGetParams", Object(
            "Workspace extractor history policy get parameters.",
            P("id", String()),
            P("extractorId", String()),
            P("includeDiagnostics", Boolean())));
        // Plan and start share ExtractorCertificationRunParams. Plan adds skip and take; start
        // adds required confirm and planHash. Each ends up with 21 properties, and only start has
        // a required array.
        Add(schemas, "WorkspaceExtractorsCertificationPlanParams", ExtractorCertificationRunParams(
            "Plan live extractor certification parameters.",
            includeConfirmation: false,
            includePage: true));
        Add(schemas, "WorkspaceExtractorsCertificationStartParams", ExtractorCertificationRunParams(
            "Start live extractor certification parameters.",
            includeConfirmation: true,
            includePage: false));
        // runId is required; skip and take page the per-item status.
        Add(schemas, "WorkspaceExtractorsCertificationStatusParams", Object(
            "Extractor certification status parameters.",
            P("runId", String(), required: true),
            P("skip", Integer()),
            P("take", Integer())));
        Add(schemas, "WorkspaceExtractorsCertificationCancelParams", Object(
            "Extractor certification cancellation parameters.",
            P("runId", String(), required: true),
            P("extractorId", String())));
        // confirm is the only required member. Every other member is an optional filter, include
        // switch or size bound.
        Add(schemas, "WorkspaceExtractorsCertificationEvidenceExportParams", Object(
            "Export existing extractor certification evidence to bounded workspace files without rerunning extractors.",
            P("id", String()),
            P("extractorId", String()),
            P("ids", ArrayOf(String())),
            P("extractorIds", ArrayOf(String())),
            P("runId", String()),
            P("mode", String(["quick", "coverage"])),
            P("latestOnly", Boolean()),
            P("includeLatest", Boolean()),
            P("includeRuns", Boolean()),
            P("includeResults", Boolean()),
            P("includeInputSummary", Boolean()),
            P("includeItemSamples", Boolean()),
            P("includeFailureDetails", Boolean()),
            P("includeOperationDetail", Boolean()),
            P("skip", Integer()),
            P("take", Integer()),
            P("maxFiles", Integer()),
            P("maxBytes", Integer()),
            P("maxSamples", Integer()),
            P("maxSampleBytes", Integer()),
            P("maxDetailBytes", Integer()),
            P("staleAfterDays", Integer()),
            P("confirm", Boolean(), required: true)));
        // Each filter is optional, and the alternative names (id and pipelineId, blocked and
        // blockedOnly, and so on) are typed separately.
        Add(schemas, "WorkspacePipelinesListParams", Object(
            "Workspace pipeline list parameters.",
            P("skip", Integer()),
            P("take", Integer()),
            P("id", String()),
            P("pipelineId", String()),
            P("workflow", String()),
            P("workflowName", String()),
            P("status", String()),
            P("tag", String()),
            P("stageKind", String()),
            P("extractorId", String()),
            P("destinationId", String()),
            P("origin", String()),
            P("preflightReady", Boolean()),
            P("preflightReadyOnly", Boolean()),
            P("blocked", Boolean()),
            P("blockedOnly", Boolean()),
            P("search", String())));
        Add(schemas, "WorkspacePipelinesGetParams", Object(
            "Workspace pipeline get parameters.",
            P("id", String()),
            P("pipelineId", String())));
        Add(schemas, "WorkspacePipelinesValidateParams", Object(
            "Workspace pipeline validation parameters.",
            P("take", Integer())));
        Add(schemas, "WorkspacePipelinesPreflightParams", Object(
            "Workspace pipeline preflight parameters.",
            P("id", String()),
            P("pipelineId", String())));
        // Identifiers are optional and the numeric bounds are integers; no member is required.
        Add(schemas, "WorkspacePipelinesExecutionPlanParams", Object(
            "Workspace pipeline execution-plan preview parameters.",
            P("id", String()),
            P("pipelineId", String()),
            P("maxItems", Integer()),
            P("maxConcurrency", Integer()),
            P("stopAfterFailures", Integer()),
            P("includeDiagnostics", Boolean()),
            P("includeStageDetails", Boolean()),
            P("includeHealth", Boolean())));
        // The four authoring variants differ only in their flags. Draft gets the 15 shared
        // members; Diff adds includeContent for 16. Upsert adds confirm, replace, runPreflight,
        // runExecutionPlan and runValidation for 20. Delete keeps only id, pipelineId,
        // expectedHash, confirm and runValidation.
        Add(schemas, "WorkspacePipelinesDraftParams", PipelineAuthoringParams(
            "Workspace semantic pipeline draft parameters.",
            includeMutation: false,
            includeDelete: false,
            includeDiff: false));
        Add(schemas, "WorkspacePipelinesDiffParams", PipelineAuthoringParams(
            "Workspace semantic pipeline diff parameters.",
            includeMutation: false,
            includeDelete: false,
            includeDiff: true));
        Add(schemas, "WorkspacePipelinesUpsertParams", PipelineAuthoringParams(
            "Workspace semantic pipeline upsert parameters.",
            includeMutation: true,
            includeDelete: false,
            includeDiff: false));
        Add(schemas, "WorkspacePipelinesDeleteParams", PipelineAuthoringParams(
            "Workspace semantic pipeline delete parameters.",
            includeMutation: true,
            includeDelete: true,
            includeDiff: false));
        // The preview gets the 19 shared execution members with none required. Start adds
        // previewHash, confirm and idempotencyKey, all required, for 22.
        Add(schemas, "WorkspacePipelinesExecutionPreviewParams", PipelineExecutionParams(
            "Workspace pipeline extractor execution preview parameters.",
            includeConfirmAndInput: false));
        Add(schemas, "WorkspacePipelinesExecutionStartParams", PipelineExecutionParams(
            "Workspace pipeline extractor execution start parameters. idempotencyKey uses v1:<unix-seconds>:<nonce> and expires after 30 days.",
            includeConfirmAndInput: true));
        // Status and lifecycle lookups each take a single required runId.
        Add(schemas, "WorkspacePipelinesExecutionStatusParams", Object(
            "Workspace pipeline execution status parameters.",
            P("runId", String(), required: true)));
        Add(schemas, "WorkspacePipelinesExecutionLifecycleGetParams", Object(
            "Workspace pipeline workflow lifecycle parameters.",
            P("runId", String(), required: true)));
        Add(schemas, "WorkspacePipelinesExecutionDownstreamPreviewParams", Object(
            "Bounded exact-workflow-run downstream preview parameters.",
            P("runId", String(), required: true),
            P("maxItems", Integer()),
            P("concurrency", Integer())));
        // Unlike the downstream preview, this start schema requires previewHash, idempotencyKey
        // and confirm alongside runId. maxItems and concurrency stay optional integers.
        Add(schemas, "WorkspacePipelinesExecutionDownstreamStartParams", Object(
            "Confirmed bounded exact-workflow-run downstream start parameters. idempotencyKey uses v1:<unix-seconds>:<nonce> and expires after 30 days.",
            P("runId", String(), required: true),
            P("previewHash", String(), required: true),
            P("idempotencyKey", String(), required: true),
            P("confirm", Boolean(), required: true),
            P("maxItems", Integer()),
            P("concurrency", Integer())));
        Add(schemas, "WorkspacePipelinesExecutionDownstreamStatusParams", Object(
            "Pipeline downstream action status parameters.",
            P("actionId", String(), required: true)));
        // The action enum comes from PipelineExecutionControlActions.All. String adds an enum only
        // when that list is non-null and non-empty; otherwise action accepts any string.
        Add(schemas, "WorkspacePipelinesExecutionControlPreviewParams", Object(
            "Run-scoped pipeline lifecycle action preview parameters.",
            P("runId", String(), required: true),
            P("action", String(PipelineExecutionControlActions.All)),
            P("itemIds", ArrayOf(String())),
            P("maxItems", Integer())));
        // reason is capped at 1000 characters through maxLength and is optional here. In the queue
        // item delete schemas the same bounded reason is required.
        Add(schemas, "WorkspacePipelinesExecutionControlExecuteParams", Object(
            "Confirmed idempotent run-scoped pipeline lifecycle action parameters. idempotencyKey uses v1:<unix-seconds>:<nonce> and expires after 30 days.",
            P("runId", String(), required: true),
            P("action", String(PipelineExecutionControlActions.All)),
            P("previewHash", String(), required: true),
            P("idempotencyKey", String(), required: true),
            P("confirm", Boolean(), required: true),
            P("itemIds", ArrayOf(String())),
            P("maxItems", Integer()),
            P("reason", BoundedString(1000))));
        // All filters are optional, so an empty object lists without filtering as far as the
        // schema is concerned.
        Add(schemas, "WorkspacePipelinesExecutionResultsListParams", Object(
            "Workspace pipeline execution result list parameters.",
            P("runId", String()),
            P("pipelineId", String()),
            P("extractorId", String()),
            P("status", String()),
            P("skip", Integer()),
            P("take", Integer())));
        Add(schemas, "WorkspacePipelinesExecutionResultsGetParams", Object(
            "Workspace pipeline execution result get parameters.",
            P("resultId", String(), required: true)));
        // confirm is the only required member, matching the certification evidence export. The
        // size bounds are integers.
        Add(schemas, "WorkspacePipelinesExecutionEvidenceExportParams", Object(
            "Workspace pipeline execution evidence export parameters.",
            P("runId", String()),
            P("resultId", String()),
            P("pipelineId", String()),
            P("extractorId", String()),
            P("status", String()),
            P("includeRuns", Boolean()),
            P("includeResults", Boolean()),
            P("includeOperationDetail", Boolean()),
            P("skip", Integer()),
            P("take", Integer()),
            P("maxFiles", Integer()),
            P("maxBytes", Integer()),
            P("confirm", Boolean(), required: true)));
        // Mapper filters include both identifier spellings and the blocked and pipelineReady
        // pairs, all optional.
        Add(schemas, "WorkspaceMappersListParams", Object(
            "Workspace mapper list parameters.",
            P("skip", Integer()),
            P("take", Integer()),
            P("id", String()),
            P("mapperId", String()),
            P("pipelineId", String()),
            P("stageId", String()),
            P("workflow", String()),
            P("workflowName", String()),
            P("mode", String()),
            P("pipelineReady", Boolean()),
            P("pipelineReadyOnly", Boolean()),
            P("blocked", Boolean()),
            P("blockedOnly", Boolean()),
            P("schemaPath", String()),
            P("search", String())));
        Add(schemas, "WorkspaceMappersGetParams", Object(
            "Workspace mapper get parameters.",
            P("id", String()),
            P("mapperId", String()),
            P("pipelineId", String()),
            P("stageId", String())));
        Add(schemas, "WorkspaceMappersValidateParams", Object(
            "Workspace mapper validation parameters.",
            P("take", Integer())));
        // sample and payload both take the true schema, so any JSON value, including null or an
        // array, passes. Neither is required, and the schema does not make them exclusive.
        Add(schemas, "WorkspaceMappersSampleTransformParams", Object(
            "Workspace mapper sample transform parameters.",
            P("id", String()),
            P("mapperId", String()),
            P("pipelineId", String()),
            P("stageId", String()),
            P("sample", Any()),
            P("payload", Any()),
            P("maxItems", Integer()),
            P("maxDiagnostics", Integer()),
            P("includeOutputSample", Boolean())));
        Add(schemas, "WorkspaceValidationGatesListParams", Object(
            "Workspace validation-gate list parameters.",
            P("skip", Integer()),
            P("take", Integer()),
            P("id", String()),
            P("gateId", String()),
            P("pipelineId", String()),
            P("stageId", String()),
            P("workflow", String()),
            P("workflowName", String()),
            P("pipelineReady", Boolean()),
            P("pipelineReadyOnly", Boolean()),
            P("blocked", Boolean()),
            P("blockedOnly", Boolean()),
            P("ruleType", String()),
            P("schemaPath", String()),
            P("search", String())));
        Add(schemas, "WorkspaceValidationGatesGetParams", Object(
            "Workspace validation-gate get parameters.",
            P("id", String()),
            P("gateId", String()),
            P("pipelineId", String()),
            P("stageId", String())));
        Add(schemas, "WorkspaceValidationGatesValidateParams", Object(
            "Workspace validation-gate validation parameters.",
            P("take", Integer())));
        // It mirrors the mapper sample transform without maxItems or includeOutputSample. sample
        // and payload again accept any value.
        Add(schemas, "WorkspaceValidationGatesSampleCheckParams", Object(
            "Workspace validation-gate sample check parameters.",
            P("id", String()),
            P("gateId", String()),
            P("pipelineId", String()),
            P("stageId", String()),
            P("sample", Any()),
            P("payload", Any()),
            P("maxDiagnostics", Integer())));
        Add(schemas, "WorkflowsActiveControlRoomGetParams", Object(
            "Active workflow Control Room parameters.",
            P("includeSamples", Boolean()),
            P("maxHints", Integer()),
            P("maxFailures", Integer()),
            P("maxDeadLetters", Integer()),
            P("maxCapturedResults", Integer())));
        // queueNames is an array of strings. The scan and sample limits are integers with no
        // minimum keyword, so zero or negative values pass schema validation.
        Add(schemas, "WorkflowsActiveConsistencyGetParams", Object(
            "Active workflow queue/ledger consistency diagnostic parameters.",
            P("workflow", String()),
            P("workflowName", String()),
            P("runId", String()),
            P("stage", String()),
            P("queueNames", ArrayOf(String())),
            P("includeDeadLetters", Boolean()),
            P("queueScanLimit", Integer()),
            P("ledgerScanLimit", Integer()),
            P("sampleLimit", Integer())));
        Add(schemas, "WorkflowsActiveRecoveryPlanParams", Object(
            "Active workflow recovery plan parameters.",
            P("maxActions", Integer())));
        // Preview requires only actionId. Execute below requires actionId and confirm, while
        // previewHash stays optional.
        Add(schemas, "WorkflowsActiveRecoveryPreviewParams", Object(
            "Active workflow recovery preview parameters.",
            P("actionId", String(), required: true),
            P("limit", Integer())));
        Add(schemas, "WorkflowsActiveRecoveryExecuteParams", Object(
            "Active workflow recovery execution parameters.",
            P("actionId", String(), required: true),
            P("previewHash", String()),
            P("limit", Integer()),
            P("confirm", Boolean(), required: true)));
        // Start, stop and run-one share the QueueNameOnly shape, whose single queueName member is
        // required.
        Add(schemas, "WorkersStartPoolParams", QueueNameOnly(
            "Start worker pool parameters."));
        Add(schemas, "WorkersStopPoolParams", QueueNameOnly(
            "Stop worker pool parameters."));
        Add(schemas, "WorkersRunOneParams", QueueNameOnly(
            "Run-one worker parameters."));
        Add(schemas, "ToolsTrustEvaluateParams", Object(
            "Workspace tool trust evaluation parameters.",
            P("toolName", String(), required: true)));
        // toolName is required. arguments and parameters both accept any JSON value and may be
        // sent together.
        Add(schemas, "ToolsRunParams", Object(
            "Workspace tool execution parameters.",
            P("toolName", String(), required: true),
            P("arguments", Any()),
            P("parameters", Any()),
            P("await", Boolean())));
        // Uses the shared 19-member captured-result filter list, with none required.
        Add(schemas, "WorkerResultsListParams", CapturedResultsListParams(
            "Captured worker result list parameters."));
        Add(schemas, "WorkerResultsGetParams", Object(
            "Captured worker result get parameters.",
            P("resultId", String(), required: true)));
        // TakeOnly leaves take optional, so an empty object is accepted.
        Add(schemas, "TasksListParams", TakeOnly(
            "Task list parameters."));
        Add(schemas, "TasksGetParams", Object(
            "Task detail parameters.",
            P("taskId", String(), required: true),
            P("includeLogs", Boolean())));
        Add(schemas, "TasksResultGetParams", Object(
            "Task result parameters.",
            P("taskId", String(), required: true)));
        Add(schemas, "TasksCancelParams", Object(
            "Task cancellation parameters.",
            P("taskId", String(), required: true)));
        // PageParams gives optional skip and take. Queue, store collection and search collection
        // listings all share this shape.
        Add(schemas, "QueuesListParams", PageParams(
            "Queue list parameters."));
        Add(schemas, "QueuesCountParams", QueueNameOnly(
            "Queue count parameters."));
        // state is limited to pending, checkedOut, completed or deadLetter, and only queueName is
        // required.
        Add(schemas, "QueuesItemsListParams", Object(
            "Queue item list parameters.",
            P("queueName", String(), required: true),
            P("state", String(["pending", "checkedOut", "completed", "deadLetter"])),
            P("skip", Integer()),
            P("take", Integer())));
        // Preview and delete both require queueName, itemId and a reason of at most 1000
        // characters. The confirmed delete below also requires previewHash and confirm.
        Add(schemas, "QueuesItemsDeletePreviewParams", Object(
            "Exact pending queue item delete preview parameters.",
            P("queueName", String(), required: true),
            P("itemId", String(), required: true),
            P("reason", BoundedString(1000), required: true)));
        Add(schemas, "QueuesItemsDeleteParams", Object(
            "Confirmed exact pending queue item delete parameters.",
            P("queueName", String(), required: true),
            P("itemId", String(), required: true),
            P("reason", BoundedString(1000), required: true),
            P("previewHash", String(), required: true),
            P("confirm", Boolean(), required: true)));
        // payload is required but takes the true schema, so any value, including null, satisfies
        // it. Required only demands that the member be present.
        Add(schemas, "QueuesEnqueueParams", Object(
            "Queue enqueue parameters.",
            P("queueName", String(), required: true),
            P("key", String()),
            P("payload", Any(), required: true),
            P("priority", Integer()),
            P("maxRetries", Integer()),
            P("groupKey", String())));
        Add(schemas, "QueuesDeadLettersListParams", Object(
            "Dead-letter list parameters.",
            P("queueName", String(), required: true),
            P("skip", Integer()),
            P("take", Integer())));
        Add(schemas, "QueuesDeadLettersRetryParams", Object(
            "Dead-letter retry parameters.",
            P("queueName", String(), required: true),
            P("itemKey", String(), required: true)));
        // Both filters and both paging members are optional.
        Add(schemas, "LedgerRunsListParams", Object(
            "Ledger run list parameters.",
            P("workflow", String()),
            P("status", String()),
            P("skip", Integer()),
            P("take", Integer())));
        // The run detail, counts and reconcile schemas share RunIdOnly with a required runId.
        Add(schemas, "LedgerRunGetParams", RunIdOnly(
            "Ledger run detail parameters."));
        Add(schemas, "LedgerRunCountsParams", RunIdOnly(
            "Ledger run counts parameters."));
        Add(schemas, "LedgerRunReconcileParams", RunIdOnly(
            "Ledger reconciliation parameters."));
        // workflow and olderThanUtc are required. olderThanUtc has no format keyword, so any
        // string passes the schema.
        Add(schemas, "LedgerRetentionPreviewParams", Object(
            "Workflow-scoped terminal ledger-retention preview parameters.",
            P("workflow", String(), required: true),
            P("olderThanUtc", String(), required: true),
            P("includeStandaloneTerminalItems", Boolean()),
            P("vacuum", Boolean())));
        // Repeats the preview members and adds required previewHash and confirm. The vacuum and
        // includeStandaloneTerminalItems switches stay optional.
        Add(schemas, "LedgerRetentionPruneParams", Object(
            "Confirmed workflow-scoped terminal ledger-retention prune parameters.",
            P("workflow", String(), required: true),
            P("olderThanUtc", String(), required: true),
            P("includeStandaloneTerminalItems", Boolean()),
            P("vacuum", Boolean()),
            P("previewHash", String(), required: true),
            P("confirm", Boolean(), required: true)));
        // The boolean filters (problems, retryReady, running, leased, terminal) are independent
        // optional switches.
        Add(schemas, "LedgerItemsListParams", Object(
            "Ledger item list parameters.",
            P("workflow", String()),
            P("runId", String()),
            P("stage", String()),
            P("state", String()),
            P("searchText", String()),
            P("problems", Boolean()),
            P("retryReady", Boolean()),
            P("running", Boolean()),
            P("leased", Boolean()),
            P("terminal", Boolean()),
            P("skip", Integer()),
            P("take", Integer())));
        Add(schemas, "StoreCollectionsParams", PageParams(
            "Store collection list parameters."));
        // collection is required. sortBy accepts only updatedAt, createdAt or key.
        Add(schemas, "StoreDocumentsListParams", Object(
            "Store document list parameters.",
            P("collection", String(), required: true),
            P("skip", Integer()),
            P("take", Integer()),
            P("sortBy", String(["updatedAt", "createdAt", "key"])),
            P("ascending", Boolean())));
        Add(schemas, "StoreDocumentsGetParams", Object(
            "Store document get parameters.",
            P("collection", String(), required: true),
            P("key", String(), required: true)));
        Add(schemas, "SearchCollectionsParams", PageParams(
            "Search collection list parameters."));
        // query and queryString, and fields and searchFields, are parallel names. None is
        // required, so an empty object validates. The field lists accept either a string or an
        // array of strings.
        Add(schemas, "SearchQueryParams", Object(
            "Search query parameters.",
            P("query", String()),
            P("queryString", String()),
            P("collection", String()),
            P("skip", Integer()),
            P("take", Integer()),
            P("fields", StringOrStringArray()),
            P("searchFields", StringOrStringArray())));
        Add(schemas, "BrowserTabsCreateParams", Object(
            "Browser tab create parameters.",
            P("name", String()),
            P("url", String()),
            P("activate", Boolean()),
            P("waitForLoad", Boolean())));
        Add(schemas, "BrowserTabsActivateParams", Object(
            "Browser tab activation parameters.",
            P("tabId", String(), required: true)));
        // Only url is required; tabId and the switches are optional.
        Add(schemas, "BrowserNavigateParams", Object(
            "Browser navigation parameters.",
            P("url", String(), required: true),
            P("tabId", String()),
            P("waitForLoad", Boolean()),
            P("stealth", Boolean()),
            P("detectRedirects", Boolean())));
        Add(schemas, "BrowserViewportGetParams", TabIdOnly(
            "Browser viewport read parameters."));
        // width and height are integers with no bounds; preset is a free string.
        Add(schemas, "BrowserViewportSetParams", Object(
            "Browser viewport set parameters.",
            P("tabId", String()),
            P("preset", String()),
            P("width", Integer()),
            P("height", Integer())));
        // transport is an enum with the single value websocket, so any other transport string
        // fails.
        Add(schemas, "BrowserRemoteViewStartParams", Object(
            "Remote View start parameters.",
            P("tabId", String()),
            P("transport", String(["websocket"])),
            P("allowInput", Boolean()),
            P("quality", Integer()),
            P("maxWidth", Integer()),
            P("maxHeight", Integer()),
            P("maxFps", Integer())));
        // Stop requires sessionId, while status below leaves it optional.
        Add(schemas, "BrowserRemoteViewStopParams", Object(
            "Remote View stop parameters.",
            P("sessionId", String(), required: true),
            P("reason", String())));
        Add(schemas, "BrowserRemoteViewStatusParams", Object(
            "Remote View status parameters.",
            P("sessionId", String())));
        Add(schemas, "ScreenshotsViewportParams", Object(
            "Viewport screenshot parameters.",
            P("tabId", String()),
            P("path", String())));
        Add(schemas, "ScreenshotsFullPageParams", Object(
            "Full-page screenshot parameters.",
            P("tabId", String()),
            P("path", String()),
            P("clean", Boolean())));
        // selector is required. selectorType accepts only css or xpath.
        Add(schemas, "PageContentExtractParams", Object(
            "Page content extraction parameters.",
            P("tabId", String()),
            P("selector", String(), required: true),
            P("selectorType", String(["css", "xpath"])),
            P("maxChars", Integer())));
        Add(schemas, "PageElementsListParams", Object(
            "Page element list parameters.",
            P("tabId", String()),
            P("skip", Integer()),
            P("take", Integer())));
        Add(schemas, "PageWaitForDomStableParams", Object(
            "DOM stability wait parameters.",
            P("tabId", String()),
            P("timeoutMs", Integer()),
            P("quietPeriodMs", Integer())));
        // includePaging is passed by name in its own first position, ahead of the positional
        // description, which C# allows for non-trailing named arguments. The list variant gets
        // skip and take; the summary does not.
        Add(schemas, "AuditEntriesListParams", AuditFilterParams(
            includePaging: true,
            "Audit entry list parameters."));
        Add(schemas, "AuditEntriesGetParams", Object(
            "Audit entry get parameters.",
            P("id", String(), required: true)));
        Add(schemas, "AuditSummaryParams", AuditFilterParams(
            includePaging: false,
            "Audit summary parameters."));
    }

    /// <summary>
    /// Checks each method's ParamsSchema and ResultSchema against the built keys. Only the params
    /// name has an escape value: the literal None, compared ordinally and therefore
    /// case-sensitively, means the method takes no parameters. Result names have no escape, so
    /// every method must name a registered result schema.
    /// </summary>
    private static void EnsureMethodSchemasResolve(
        IReadOnlyList<RemoteOpsMethodDescriptor> methods,
        IReadOnlyDictionary<string, JsonNode> schemas)
    {
        // Collects every gap instead of stopping at the first, so a single exception reports all
        // of them.
        var missing = new List<string>();

        foreach (var method in methods)
        {
            // none or NONE is not the escape value and would be looked up as a key. A null
            // ParamsSchema reaches ContainsKey, which throws ArgumentNullException on a
            // SortedDictionary rather than recording it as missing.
            if (!string.Equals(
                    method.ParamsSchema,
                    "None",
                    StringComparison.Ordinal) &&
                !schemas.ContainsKey(method.ParamsSchema))
            {
                // Example: a method named a.b with ParamsSchema FooParams and no such key adds the
                // entry a.b params 'FooParams'.
                missing.Add(method.Name + " params '" + method.ParamsSchema + "'");
            }

            if (!schemas.ContainsKey(method.ResultSchema))
            {
                missing.Add(method.Name + " result '" + method.ResultSchema + "'");
            }
        }

        // Throws only after the whole method list has been scanned, so the catalog is never
        // returned when any reference is unresolved.
        if (missing.Count > 0)
        {
            // Entries are joined with a comma and a space. For example, two gaps produce "missing
            // definitions: a.b params 'FooParams', a.b result 'FooResult'".
            throw new InvalidOperationException(
                "Remote Ops schema registry is missing definitions: " +
                string.Join(", ", missing));
        }
    }

    /// <summary>
    /// Builds the 12 shared audit filters as a List so paging can be appended. With includePaging
    /// the list grows to 14, and none of the members is required.
    /// </summary>
    private static JsonObject AuditFilterParams(bool includePaging, string description)
    {
        var parameters = new List<SchemaProperty>
        {
            P("method", String()),
            P("domain", String()),
            P("kind", String()),
            P("risk", String()),
            P("effect", String()),
            P("effects", ArrayOf(String())),
            P("errorsOnly", Boolean()),
            P("sessionId", String()),
            P("taskId", String()),
            P("from", String()),
            P("to", String()),
            P("query", String())
        };

        if (includePaging)
        {
            parameters.Add(P("skip", Integer()));
            parameters.Add(P("take", Integer()));
        }

        // The List binds directly to Object's params IEnumerable<SchemaProperty> parameter and is
        // enumerated once there.
        return Object(description, parameters);
    }

    /// <summary>
    /// Fixed captured-result filter with 19 optional members. The created and updated bounds are
    /// plain strings with no format keyword.
    /// </summary>
    private static JsonObject CapturedResultsListParams(string description) => Object(
        description,
        P("sourceKind", String()),
        P("status", String()),
        P("taskId", String()),
        P("toolName", String()),
        P("scriptPath", String()),
        P("queueName", String()),
        P("queueItemKey", String()),
        P("workflow", String()),
        P("workflowName", String()),
        P("runId", String()),
        P("ledgerItemId", String()),
        P("stage", String()),
        P("state", String()),
        P("createdAfter", String()),
        P("createdBefore", String()),
        P("updatedAfter", String()),
        P("updatedBefore", String()),
        P("skip", Integer()),
        P("take", Integer()));

    private static JsonObject PageParams(string description) => Object(
        description,
        P("skip", Integer()),
        P("take", Integer()));

    /// <summary>
    /// targetKind accepts extractor or source. lifecycle and dueState are limited to their listed
    /// values, and all members are optional.
    /// </summary>
    private static JsonObject MonitoringTargetListParams(string description) => Object(
        description,
        P("skip", Integer()),
        P("take", Integer()),
        P("id", String()),
        P("search", String()),
        P("targetKind", String(["extractor", "source"])),
        P("lifecycle", String([
            "active",
            "monitor_only",
            "parked",
            "retired"])),
        P("dueState", String([
            "due",
            "deferred",
            "backoff",
            "disabled",
            "retired",
            "invalid"])),
        P("enabled", Boolean()),
        P("dueOnly", Boolean()),
        P("asOf", String()),
        P("includeDiagnostics", Boolean()));

    /// <summary>
    /// Campaign plan members with optional paging. The start schema repeats the same names without
    /// skip and take.
    /// </summary>
    private static JsonObject MonitoringCampaignPlanParams(string description) => Object(
        description,
        P("targetIds", ArrayOf(String())),
        P("dueOnly", Boolean()),
        P("includeNotDue", Boolean()),
        P("maxTargets", Integer()),
        P("maxApiConcurrency", Integer()),
        P("maxBrowserConcurrency", Integer()),
        P("skip", Integer()),
        P("take", Integer()));

    /// <summary>
    /// Shared certification member list for plan and start. The two flags append paging or
    /// confirmation, and only the confirmation members are required.
    /// </summary>
    private static JsonObject ExtractorCertificationRunParams(
        string description,
        bool includeConfirmation,
        bool includePage)
    {
        var properties = new List<SchemaProperty>
        {
            P("id", String()),
            P("extractorId", String()),
            P("ids", ArrayOf(String())),
            P("extractorIds", ArrayOf(String())),
            P("mode", String(["quick", "coverage"])),
            P("maxExtractors", Integer()),
            P("timeoutMs", Integer()),
            P("maxItems", Integer()),
            P("maxSamples", Integer()),
            P("maxSampleBytes", Integer()),
            P("maxEvidenceBytes", Integer()),
            P("maxDiagnostics", Integer()),
            P("maxApiConcurrency", Integer()),
            P("maxBrowserConcurrency", Integer()),
            P("maxPages", Integer()),
            P("maxSections", Integer()),
            P("requireTraversalComplete", Boolean()),
            P("input", Any()),
            P("inputs", Any())
        };

        // Paging is appended before confirmation. JsonObject keeps insertion order, so the
        // serialized properties follow this order, which has no effect on validation.
        if (includePage)
        {
            properties.Add(P("skip", Integer()));
            properties.Add(P("take", Integer()));
        }

        if (includeConfirmation)
        {
            // Both confirmation members are required, so start's required array is exactly confirm
            // followed by planHash.
            properties.Add(P("confirm", Boolean(), required: true));
            properties.Add(P("planHash", String(), required: true));
        }

        return Object(description, properties);
    }

    /// <summary>
    /// Shared pipeline execution member list. One flag decides whether the three start-only members
    /// are appended.
    /// </summary>
    private static JsonObject PipelineExecutionParams(
        string description,
        bool includeConfirmAndInput)
    {
        // destinationKind is limited to store or queue, and workflowRunStrategy to isolated or
        // existing. workflowRunId is an independent optional string.
        var properties = new List<SchemaProperty>
        {
            P("id", String()),
            P("pipelineId", String()),
            P("extractorId", String()),
            P("destinationKind", String(["store", "queue"])),
            P("destinationCollection", String()),
            P("mode", String(["quick", "coverage"])),
            P("timeoutMs", Integer()),
            P("maxItems", Integer()),
            P("maxSamples", Integer()),
            P("maxSampleBytes", Integer()),
            P("maxEvidenceBytes", Integer()),
            P("maxDiagnostics", Integer()),
            P("maxPages", Integer()),
            P("maxSections", Integer()),
            P("requireTraversalComplete", Boolean()),
            P("input", Any()),
            P("inputs", Any()),
            P("workflowRunStrategy", String(
                [
                    "isolated",
                    "existing"
                ])),
            P("workflowRunId", String())
        };

        // All three start-only members are required, giving a required array of previewHash,
        // confirm and idempotencyKey in that order. The preview has no required array at all,
        // because Object omits an empty one.
        if (includeConfirmAndInput)
        {
            properties.Add(P("previewHash", String(), required: true));
            properties.Add(P("confirm", Boolean(), required: true));
            properties.Add(P("idempotencyKey", String(), required: true));
        }

        return Object(description, properties);
    }

    /// <summary>
    /// Composes the draft, diff, upsert and delete shapes from three flags. Delete starts from
    /// identifiers only; the other variants start from the full editable member list.
    /// </summary>
    private static JsonObject PipelineAuthoringParams(
        string description,
        bool includeMutation,
        bool includeDelete,
        bool includeDiff)
    {
        var properties = new List<SchemaProperty>();
        // With includeDelete the base list holds only id and pipelineId. The mutation branch below
        // then adds expectedHash for delete, since delete's base list lacks it.
        if (includeDelete)
        {
            properties.Add(P("id", String()));
            properties.Add(P("pipelineId", String()));
        }
        else
        {
            // bounds and pipeline are $ref members pointing at keys registered in
            // AddResultSchemas. The non-delete base list already contains expectedHash.
            properties.AddRange(
            [
                P("id", String()),
                P("pipelineId", String()),
                P("extractorId", String()),
                P("destinationId", String()),
                P("destinationKind", String()),
                P("validatorId", String()),
                P("mapperId", String()),
                P("label", String()),
                P("name", String()),
                P("description", String()),
                P("workflow", String()),
                P("workflowName", String()),
                P("bounds", Ref(nameof(PipelineAuthoringBounds))),
                P("expectedHash", String()),
                P("pipeline", Ref(nameof(PipelineDefinition)))
            ]);
        }

        // includeContent is appended only for the diff variant.
        if (includeDiff)
        {
            properties.Add(P("includeContent", Boolean()));
        }

        if (includeMutation)
        {
            // expectedHash is added only for delete, because every non-delete variant already has
            // it from the base list. A second add of the same name would overwrite the same slot
            // in Object, not duplicate it.
            if (includeDelete)
            {
                properties.Add(P("expectedHash", String()));
            }

            // confirm is the only required member in both mutating variants.
            properties.Add(P("confirm", Boolean(), required: true));
            // replace, runPreflight and runExecutionPlan apply only to upsert. runValidation
            // follows for both upsert and delete.
            if (!includeDelete)
            {
                properties.Add(P("replace", Boolean()));
                properties.Add(P("runPreflight", Boolean()));
                properties.Add(P("runExecutionPlan", Boolean()));
            }

            properties.Add(P("runValidation", Boolean()));
        }

        return Object(description, properties);
    }

    /// <summary>
    /// Single-member wrappers. TakeOnly and TabIdOnly leave their member optional, while PathOnly,
    /// QueueNameOnly and RunIdOnly mark theirs required.
    /// </summary>
    private static JsonObject TakeOnly(string description) => Object(
        description,
        P("take", Integer()));

    private static JsonObject PathOnly(string description) => Object(
        description,
        P("path", String(), required: true));

    private static JsonObject QueueNameOnly(string description) => Object(
        description,
        P("queueName", String(), required: true));

    private static JsonObject RunIdOnly(string description) => Object(
        description,
        P("runId", String(), required: true));

    private static JsonObject TabIdOnly(string description) => Object(
        description,
        P("tabId", String()));

    /// <summary>
    /// Keys the exported schema by typeof(T).Name, the simple name without namespace. Generic types
    /// therefore go through the overload below with an explicit name.
    /// </summary>
    private static void AddType<T>(IDictionary<string, JsonNode> schemas) =>
        AddType(schemas, typeof(T).Name, typeof(T));

    /// <summary>
    /// Exports the type's schema with the shared web serializer options and exporter options. The
    /// exporter walks the serialization contract, so property names, nullability and nested shapes
    /// follow what System.Text.Json would serialize.
    /// </summary>
    private static void AddType(
        IDictionary<string, JsonNode> schemas,
        string name,
        Type type) =>
        Add(schemas, name, JsonSchemaExporter.GetJsonSchemaAsNode(
            SchemaJsonOptions,
            type,
            ExporterOptions));

    /// <summary>
    /// Rejects a null node before storing it. The indexer assignment then replaces any existing
    /// entry with the same name instead of throwing, as Dictionary.Add would.
    /// </summary>
    private static void Add(IDictionary<string, JsonNode> schemas, string name, JsonNode schema)
    {
        if (schema is null)
        {
            // The message names the key. For example, a null export for FooResult reads "Schema
            // 'FooResult' exporter returned null."
            throw new InvalidOperationException(
                "Schema '" + name + "' exporter returned null.");
        }

        schemas[name] = schema;
    }

    /// <summary>
    /// Stores a boolean schema: true accepts every JSON value and false rejects every value. The
    /// node is created here, so it has no parent yet.
    /// </summary>
    private static void Add(IDictionary<string, JsonNode> schemas, string name, bool schema) =>
        schemas[name] = JsonValue.Create(schema);

    /// <summary>
    /// Builds a closed object schema from property entries. Because additionalProperties is false,
    /// any request member outside the listed properties fails validation, so every accepted member
    /// has to be declared here.
    /// </summary>
    private static JsonObject Object(
        string description,
        params IEnumerable<SchemaProperty> properties)
    {
        // type, description and additionalProperties are set first, so they come before properties
        // and required in the serialized object.
        var schema = new JsonObject
        {
            ["type"] = ObjectType,
            ["description"] = description,
            ["additionalProperties"] = false
        };
        // properties is always written, even when empty. required is collected separately and
        // written only if something is required.
        var propertyObject = new JsonObject();
        var required = new JsonArray();

        foreach (var property in properties)
        {
            // Attaching a node gives it a parent, and a System.Text.Json node can belong to only
            // one parent. Each property therefore needs a freshly built schema, which the factory
            // methods below supply by creating a new node on every call.
            propertyObject[property.Name] = property.Schema;
            // The description is written only when the property's schema is a JsonObject. The true
            // schema from Any() is a JsonValue and has no slot for one.
            if (!string.IsNullOrWhiteSpace(property.Description) &&
                propertyObject[property.Name] is JsonObject propertyDefinition)
            {
                propertyDefinition["description"] = property.Description;
            }

            // Required names are collected in declaration order, so the required array follows the
            // order of the P calls.
            if (property.Required)
            {
                required.Add(property.Name);
            }
        }

        schema["properties"] = propertyObject;
        // An empty required array is left out, so schemas whose members are all optional carry no
        // required key.
        if (required.Count > 0)
        {
            schema["required"] = required;
        }

        return schema;
    }

    /// <summary>
    /// Factory for one property entry. required defaults to false and description to null, so most
    /// call sites pass only the name and a schema.
    /// </summary>
    private static SchemaProperty P(
        string name,
        JsonNode schema,
        bool required = false,
        string? description = null) => new(
            name,
            schema,
            required,
            description);

    /// <summary>
    /// Returns a new true value on each call. As a schema it accepts any JSON value, including
    /// null, and it must be fresh because each node gets its own parent.
    /// </summary>
    private static JsonNode Any() => JsonValue.Create(true);

    /// <summary>
    /// Plain string type, optionally restricted to an enum. A null or empty list adds no enum, so
    /// String([]) and String() produce the same schema.
    /// </summary>
    private static JsonObject String(IReadOnlyList<string>? enumValues = null)
    {
        var schema = new JsonObject
        {
            ["type"] = StringType
        };

        if (enumValues is not null && enumValues.Count > 0)
        {
            // Values are copied one by one into a new JsonArray in list order, so the caller's
            // list stays separate from the node tree.
            var values = new JsonArray();
            foreach (var value in enumValues)
            {
                values.Add(value);
            }

            schema["enum"] = values;
        }

        return schema;
    }

    /// <summary>
    /// Wraps a plain string schema with maxLength. For example, BoundedString(1000) yields
    /// {"type":"string","maxLength":1000}, so a 1001-character reason fails.
    /// </summary>
    private static JsonObject BoundedString(int maxLength)
    {
        var schema = String();
        schema["maxLength"] = maxLength;
        return schema;
    }

    /// <summary>
    /// Const("2.0") accepts only the string "2.0". The number 2.0 fails the string type, and "2"
    /// fails the const.
    /// </summary>
    private static JsonObject Const(string value) => new()
    {
        ["type"] = StringType,
        ["const"] = value
    };

    /// <summary>
    /// Boolean, Integer and Number each return a new single-keyword node. Integer rejects
    /// fractional numbers, while Number accepts them.
    /// </summary>
    private static JsonObject Boolean() => new()
    {
        ["type"] = BooleanType
    };

    private static JsonObject Integer() => new()
    {
        ["type"] = IntegerType
    };

    private static JsonObject Number() => new()
    {
        ["type"] = NumberType
    };

    /// <summary>
    /// The item schema becomes a child of the new array schema, so it must not already be attached
    /// elsewhere. Callers pass a freshly built node such as Integer().
    /// </summary>
    private static JsonObject ArrayOf(JsonNode itemSchema) => new()
    {
        ["type"] = "array",
        ["items"] = itemSchema
    };

    /// <summary>
    /// Ref("PipelineDefinition") gives {"$ref":"#/schemas/PipelineDefinition"}. The name is not
    /// checked against the dictionary, either here or in EnsureMethodSchemasResolve.
    /// </summary>
    private static JsonObject Ref(string schemaName) =>
        new()
        {
            ["$ref"] = "#/schemas/" + schemaName
        };

    /// <summary>
    /// anyOf passes a value that matches either branch. "cs" and ["cs","json"] pass, while a number
    /// or an array containing a number fails both branches.
    /// </summary>
    private static JsonObject StringOrStringArray() => new()
    {
        ["anyOf"] = new JsonArray(String(), ArrayOf(String()))
    };

    /// <summary>
    /// Web defaults give camelCase property names, so exported result schemas use the same casing
    /// as the hand-built parameter schemas. The default reflection resolver supplies the type
    /// metadata the exporter reads. Static initializers run before first use of the field, so
    /// placement at the end of the class does not matter.
    /// </summary>
    private static readonly JsonSerializerOptions SchemaJsonOptions = new(JsonSerializerDefaults.Web)
    {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver()
    };

    /// <summary>
    /// Reference types whose nullability is not annotated are exported as non-nullable, so such
    /// properties get a single type instead of also allowing null.
    /// </summary>
    private static readonly JsonSchemaExporterOptions ExporterOptions = new()
    {
        TreatNullObliviousAsNonNullable = true
    };

    /// <summary>
    /// Carries one property from P to Object. Object attaches Schema under its properties object,
    /// so a given SchemaProperty can be placed in only one Object call.
    /// </summary>
    private sealed record SchemaProperty(
        string Name,
        JsonNode Schema,
        bool Required,
        string? Description);
}
