/*
 * Builds the self-description documents that Remote Ops serves: a compact index covering all
 * registered methods and a detail document for a single method. Both read limits from the system
 * handler and method descriptors from the registry at the time of each call. Both are stamped with
 * the current UTC time, the application version and the host mode. The index lists schema names
 * only. The detail document carries deep copies of the schemas the chosen method references and a
 * filtered error list. Static helpers supply the fixed tables of endpoints, error codes, events
 * and the Remote View contract, and both documents reuse them.
 */
using System.Text.Json.Nodes;
using Talletix.Services;

namespace Talletix.RemoteOps;

public sealed class RemoteOpsSchemaHandler
{
    /// <summary>
    /// Both documents emit these version values so clients can detect contract changes.
    /// </summary>
    public const int SchemaVersion = 3;
    public const string ProtocolVersion = "remote-ops.rpc.v1";
    /// <summary>
    /// Listed as an endpoint and included in the index. The per-method links in the method
    /// contracts use the same "/api/ops/schema/" prefix with the escaped name appended.
    /// </summary>
    private const string MethodDetailRouteTemplate = "/api/ops/schema/{method}";
    private readonly RemoteOpsSystemHandler _system;
    private readonly RemoteOpsMethodRegistry _methods;
    private readonly IOperationalDashboardSnapshotService _dashboard;
    private readonly ITalletixHostInfoProvider _hostInfo;

    public RemoteOpsSchemaHandler(
        RemoteOpsSystemHandler system,
        RemoteOpsMethodRegistry methods,
        IOperationalDashboardSnapshotService dashboard,
        ITalletixHostInfoProvider hostInfo)
    {
        _system = system;
        _methods = methods;
        _dashboard = dashboard;
        _hostInfo = hostInfo;
    }

    /// <summary>
    /// The index gives each method's params and result schema names and the combined list of schema
    /// names from RemoteOpsSchemaRegistry. Schema bodies are left to the per-method route.
    /// </summary>
    public RemoteOpsSchemaIndexDocument GetSchema()
    {
        var limits = _system.GetLimits();
        var methodDescriptors = _methods.MethodDescriptors;
        return new RemoteOpsSchemaIndexDocument(
            SchemaVersion,
            ProtocolVersion,
            DateTimeOffset.UtcNow,
            _dashboard.ApplicationVersion,
            _hostInfo.Current.Mode.ToString(),
            GetEndpoints(),
            CreateJsonRpcContract(limits),
            methodDescriptors.Select(CreateMethodIndexContract).ToArray(),
            RemoteOpsSchemaRegistry.GetSchemaNames(methodDescriptors).ToArray(),
            GetErrors(),
            GetEvents(),
            GetRemoteView(),
            limits,
            MethodDetailRouteTemplate,
            [
                "/api/ops/schema is a compact method index; fetch /api/ops/schema/{method} for one method's detailed contract and schemas.",
                "system.capabilities describes live node posture and local policy.",
                "Remote Ops does not authenticate clients in this MVP. Secure the channel externally.",
                "Schema responses do not include workspace data, script source, file contents, queue payloads, captured-result payloads, screenshots, or secrets."
            ]);
    }

    /// <summary>
    /// Returns null for a blank name or a name with no registered descriptor. The lookup trims the
    /// input but is case-sensitive, so " system.capabilities " matches and "System.Capabilities"
    /// does not. The full schema registry is built on each call, and SelectMethodSchemas then
    /// copies only the relevant entries.
    /// </summary>
    public RemoteOpsMethodSchemaDocument? GetMethodSchema(string method)
    {
        if (string.IsNullOrWhiteSpace(method))
        {
            return null;
        }

        var descriptor = _methods.MethodDescriptors.FirstOrDefault(candidate =>
            string.Equals(candidate.Name, method.Trim(), StringComparison.Ordinal));
        if (descriptor is null)
        {
            return null;
        }

        var limits = _system.GetLimits();
        var allSchemas = RemoteOpsSchemaRegistry.Build(_methods.MethodDescriptors);
        var schemas = SelectMethodSchemas(descriptor, allSchemas);
        return new RemoteOpsMethodSchemaDocument(
            SchemaVersion,
            ProtocolVersion,
            DateTimeOffset.UtcNow,
            _dashboard.ApplicationVersion,
            _hostInfo.Current.Mode.ToString(),
            CreateMethodContract(descriptor),
            schemas,
            GetErrors().Where(error => descriptor.ErrorCodes.Contains(error.Code) || error.Code is -32700 or >= -32603 and <= -32600).ToArray(),
            [
                "Method schema detail is scoped to the selected method.",
                $"Global JSON-RPC limits are available from /api/ops/schema; default timeout for this node is {limits.DefaultTimeoutMs} ms.",
                "Schema responses do not include workspace data, script source, file contents, queue payloads, captured-result payloads, screenshots, or secrets."
            ]);
    }

    /// <summary>
    /// These four envelope names match the schema names that SelectMethodSchemas always tries to
    /// include.
    /// </summary>
    private static RemoteOpsJsonRpcContract CreateJsonRpcContract(RemoteOpsLimits limits) =>
        new(
            "2.0",
            "RemoteOpsJsonRpcRequest",
            "RemoteOpsJsonRpcSuccess",
            "RemoteOpsJsonRpcFailure",
            "RemoteOpsJsonRpcError",
            limits.MaxRequestBytes,
            limits.MaxResponseBytes,
            limits.DefaultTimeoutMs);

    /// <summary>
    /// The link escapes the method name with Uri.EscapeDataString. Dotted names such as
    /// "browser.remoteView.start" stay unchanged, while a space would become %20.
    /// </summary>
    private static RemoteOpsMethodIndexContract CreateMethodIndexContract(RemoteOpsMethodDescriptor descriptor) =>
        new(
            descriptor.Name,
            descriptor.Domain,
            descriptor.Description,
            descriptor.Kind,
            descriptor.Risk,
            descriptor.Effects,
            descriptor.RequiresWorkspace,
            descriptor.RequiresBrowser,
            descriptor.RequiredHostCapabilities,
            descriptor.SupportedHostModes,
            descriptor.ParamsSchema,
            descriptor.ResultSchema,
            descriptor.ErrorCodes,
            "/api/ops/schema/" + Uri.EscapeDataString(descriptor.Name));

    private static RemoteOpsMethodContract CreateMethodContract(RemoteOpsMethodDescriptor descriptor) =>
        new(
            descriptor.Name,
            descriptor.Domain,
            descriptor.Description,
            descriptor.Kind,
            descriptor.Risk,
            descriptor.Effects,
            descriptor.RequiresWorkspace,
            descriptor.RequiresBrowser,
            descriptor.RequiredHostCapabilities,
            descriptor.SupportedHostModes,
            descriptor.ParamsSchema,
            descriptor.ResultSchema,
            descriptor.ErrorCodes,
            "/api/ops/schema/" + Uri.EscapeDataString(descriptor.Name));

    /// <summary>
    /// The stream route and the schema detail route contain placeholders that clients must fill in.
    /// Only the detail route shares the template constant.
    /// </summary>
    private static IReadOnlyList<RemoteOpsEndpointSchema> GetEndpoints() =>
        [
            new("GET", "/api/ops/health", "HTTP", "status", "Return Remote Ops health, version, host, and node identity."),
            new("GET", "/api/ops/schema", "HTTP", "contract", "Return the compact Remote Ops method index."),
            new("GET", MethodDetailRouteTemplate, "HTTP", "contract", "Return one Remote Ops method contract with its relevant schemas."),
            new("POST", "/api/ops/rpc", "HTTP", "jsonRpc", "Execute JSON-RPC 2.0 Remote Ops methods."),
            new("GET", "/api/ops/events", "SSE", "events", "Stream compact invalidation, status, telemetry, and audit hints."),
            new("GET", "/api/ops/metrics", "HTTP", "metrics", "Return Prometheus-compatible small-deployment metrics."),
            new("GET", "/api/ops/remote-view/{sessionId}/stream", "WebSocket", "remoteView", "Stream Remote View frames and accept control input for an existing session.")
        ];

    /// <summary>
    /// Always tries the four JSON-RPC envelope schemas and the result schema. The params schema is
    /// added unless it is the literal "None". Names that are missing from the registry are skipped
    /// silently. DeepClone gives the returned document its own nodes, separate from the registry
    /// output.
    /// </summary>
    private static IReadOnlyDictionary<string, JsonNode?> SelectMethodSchemas(
        RemoteOpsMethodDescriptor descriptor,
        IReadOnlyDictionary<string, JsonNode?> schemas)
    {
        // A sorted set removes duplicates, such as a result schema named like an envelope, and
        // gives an ordinal order that the SortedDictionary below also keeps.
        var required = new SortedSet<string>(StringComparer.Ordinal)
        {
            "RemoteOpsJsonRpcRequest",
            "RemoteOpsJsonRpcSuccess",
            "RemoteOpsJsonRpcFailure",
            "RemoteOpsJsonRpcError"
        };
        if (!string.Equals(descriptor.ParamsSchema, "None", StringComparison.Ordinal))
        {
            required.Add(descriptor.ParamsSchema);
        }
        required.Add(descriptor.ResultSchema);

        var selected = new SortedDictionary<string, JsonNode?>(StringComparer.Ordinal);
        foreach (var name in required)
        {
            if (schemas.TryGetValue(name, out var schema))
            {
                selected[name] = schema!.DeepClone();
            }
        }

        return selected;
    }

    /// <summary>
    /// Codes -32700 to -32600 are the standard JSON-RPC 2.0 errors, grouped as "jsonRpc". Codes
    /// -32004 to -32012 are Remote Ops errors. GetMethodSchema filters this table by each method's
    /// ErrorCodes.
    /// </summary>
    private static IReadOnlyList<RemoteOpsErrorCodeContract> GetErrors() =>
        [
            new(-32700, "ParseError", "jsonRpc", "The request body is not valid JSON."),
            new(-32600, "InvalidRequest", "jsonRpc", "The JSON-RPC envelope is invalid."),
            new(-32601, "MethodNotFound", "jsonRpc", "The requested Remote Ops method is not registered."),
            new(-32602, "InvalidParams", "jsonRpc", "The method parameters are missing, unknown, or invalid."),
            new(-32603, "InternalError", "jsonRpc", "The method failed unexpectedly."),
            new(-32004, "WorkspaceUnavailable", "remoteOps", "The method requires an open workspace or workspace service that is unavailable."),
            new(-32005, "DomainBlocked", "remoteOps", "A browser/navigation operation was blocked by local domain policy."),
            new(-32006, "ApprovalRequired", "remoteOps", "A local approval is required before the operation can continue."),
            new(-32007, "Timeout", "remoteOps", "The method exceeded the local Remote Ops timeout."),
            new(-32008, "Conflict", "remoteOps", "The requested mutation conflicts with current state, such as a stale file hash."),
            new(-32009, "PayloadTooLarge", "remoteOps", "The request payload or mutation payload exceeds local limits."),
            new(-32010, "ResultTooLarge", "remoteOps", "The response exceeded the local maximum response size."),
            new(-32011, "PolicyDenied", "remoteOps", "The method is denied by local Remote Ops policy."),
            new(-32012, "TrustDenied", "remoteOps", "The workspace tool did not satisfy local trusted-tool requirements.")
        ];

    /// <summary>
    /// Every event is marked as carrying no payload data. Each one is a hint to re-fetch state
    /// through RPC, not a carrier of the data itself.
    /// </summary>
    private static IReadOnlyList<RemoteOpsEventContract> GetEvents() =>
        [
            Event("status", "system", "SSE connection status.", false),
            Event("heartbeat", "system", "SSE heartbeat.", false),
            Event("dashboard.invalidated", "invalidation", "Dashboard or operational state should be refreshed through RPC.", false),
            Event("audit.recorded", "audit", "A compact Remote Ops audit record was recorded.", false),
            Event("task.started", "task", "A script or worker task started.", false),
            Event("task.updated", "task", "A script or worker task changed non-terminal status.", false),
            Event("task.finished", "task", "A script or worker task finished.", false),
            Event("task.log", "task", "A bounded task log hint was emitted.", false),
            Event("task.cleared", "task", "Task history was cleared.", false),
            Event("worker.started", "worker", "A worker pool started.", false),
            Event("worker.stopped", "worker", "A worker pool stopped.", false),
            Event("worker.paused", "worker", "Worker execution was paused.", false),
            Event("worker.resumed", "worker", "Worker execution was resumed.", false),
            Event("worker.item.started", "worker", "A worker item started.", false),
            Event("worker.item.completed", "worker", "A worker item completed.", false),
            Event("worker.item.failed", "worker", "A worker item failed.", false),
            Event("queue.changed", "queue", "A queue changed and bounded queue views should be refreshed through RPC.", false),
            Event("ledger.changed", "ledger", "Workflow ledger state changed and bounded ledger views should be refreshed through RPC.", false),
            Event("result.created", "result", "A captured result record was created; fetch payloads through RPC.", false),
            Event("result.updated", "result", "A captured result record changed; fetch payloads through RPC.", false),
            Event("result.failed", "result", "A captured result failure was recorded; fetch details through RPC.", false),
            Event("workspace.file.written", "workspace", "A workspace file was written through Remote Ops.", false),
            Event("workspace.runtime.reload.requested", "workspace", "A workspace runtime reload was requested.", false),
            Event("workspace.runtime.reload.completed", "workspace", "A workspace runtime reload completed.", false),
            Event("workspace.runtime.reload.failed", "workspace", "A workspace runtime reload failed.", false),
            Event("workspace.opened", "workspace", "A workspace opened.", false),
            Event("workspace.closed", "workspace", "A workspace closed.", false),
            Event("workspace.workflow.changed", "workspace", "The active workflow changed.", false),
            Event("notification.changed", "notification", "Notification state changed.", false)
        ];

    /// <summary>
    /// Every event contract names the same envelope type, "OperationalTelemetryEnvelope", so only
    /// the name, category, description and payload flag vary.
    /// </summary>
    private static RemoteOpsEventContract Event(
        string name,
        string category,
        string description,
        bool containsPayloadData) =>
        new(name, category, description, "OperationalTelemetryEnvelope", containsPayloadData);

    /// <summary>
    /// Describes the WebSocket stream route, the three RPC method names that start, stop and query
    /// a session, and the message types exchanged on the stream. A client must start a session
    /// through RPC before the stream accepts control input.
    /// </summary>
    private static RemoteOpsRemoteViewContract GetRemoteView() =>
        new(
            "websocket",
            "/api/ops/remote-view/{sessionId}/stream",
            "browser.remoteView.start",
            "browser.remoteView.stop",
            "browser.remoteView.status",
            "Remote View sessions stream JPEG frames over WebSocket and accept control messages only after a session is started by RPC.",
            [
                "session.started",
                "frame",
                "input.pointer",
                "input.wheel",
                "input.key",
                "input.text",
                "ping",
                "pong",
                "session.stopped",
                "error"
            ],
            [
                "Session creation and control remain governed by local Remote Ops policy.",
                "Frame bytes are streamed over the WebSocket and are not included in schema responses.",
                "Remote View input coordinates must follow the active Remote View protocol metadata."
            ]);
}
