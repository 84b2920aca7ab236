/*
 * Answers node-level remote requests: a health snapshot, a capabilities listing, a check of a
 * client's stated requirements against this node, and the advertised runtime limits. Results are
 * built at call time from the injected services; the method lists and schema names come from the
 * caller instead. Schema version 3 and protocol "remote-ops.rpc.v1" are written as literals in
 * health, capabilities and the compatibility check, so any change must be made in all of them.
 * GetLimits combines byte limits read from app settings with page-size caps taken from other
 * handlers' public constants and from the telemetry buffer.
 */
using System.Text.Json;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Services;
using static Talletix.RemoteOps.RemoteOpsParameterReader;

namespace Talletix.RemoteOps;

public sealed class RemoteOpsSystemHandler
{
    private readonly IOperationalDashboardSnapshotService _dashboard;
    private readonly IAppSettingsRepository _appSettings;
    private readonly TalletixLaunchOptions _launchOptions;
    private readonly ITalletixHostInfoProvider _hostInfo;
    /// <summary>
    /// Within this class the worker queue handler is used only to read its payload limit in
    /// GetLimits.
    /// </summary>
    private readonly RemoteOpsWorkerQueueHandler _workerQueue;
    private readonly IOperationalTelemetryEventBuffer _telemetryEvents;
    private readonly IRemoteOpsPolicyService _policy;
    private readonly IRemoteOpsToolTrustService _toolTrust;
    private readonly ScriptLanguageEngineRegistry _engineRegistry;
    private readonly IScriptIntegrationCapabilityProvider _scriptIntegrations;

    public RemoteOpsSystemHandler(
        IOperationalDashboardSnapshotService dashboard,
        IAppSettingsRepository appSettings,
        TalletixLaunchOptions launchOptions,
        ITalletixHostInfoProvider hostInfo,
        RemoteOpsWorkerQueueHandler workerQueue,
        IOperationalTelemetryEventBuffer telemetryEvents,
        IRemoteOpsPolicyService policy,
        IRemoteOpsToolTrustService toolTrust,
        ScriptLanguageEngineRegistry engineRegistry,
        IScriptIntegrationCapabilityProvider scriptIntegrations)
    {
        _dashboard = dashboard;
        _appSettings = appSettings;
        _launchOptions = launchOptions;
        _hostInfo = hostInfo;
        _workerQueue = workerQueue;
        _telemetryEvents = telemetryEvents;
        _policy = policy;
        _toolTrust = toolTrust;
        _engineRegistry = engineRegistry;
        _scriptIntegrations = scriptIntegrations;
    }

    /// <summary>
    /// Ok is a fixed true: answering at all counts as healthy. The identity fields are sent both as
    /// the whole NodeIdentity object and flattened into top-level fields.
    /// </summary>
    public RemoteOpsHealthResult GetHealth()
    {
        DashboardNodeIdentity identity = _dashboard.NodeIdentity;
        TalletixHostInfo host = _hostInfo.Current;
        return new RemoteOpsHealthResult(
            Ok: true,
            GeneratedAt: DateTimeOffset.UtcNow,
            RemoteOpsEnabled: IsRemoteOpsEnabled,
            RemoteOpsSchemaVersion: 3,
            RemoteOpsProtocolVersion: "remote-ops.rpc.v1",
            ApplicationVersion: _dashboard.ApplicationVersion,
            ApplicationStartedAt: _dashboard.ApplicationStartedAt,
            Host: host,
            HostMode: host.Mode.ToString(),
            HostCapabilities: host.Capabilities,
            NodeIdentity: identity,
            NodeId: identity.NodeId,
            NodeName: identity.NodeName,
            NodeRole: identity.NodeRole,
            MachineName: identity.MachineName);
    }

    /// <summary>
    /// The method list is supplied by the caller and passed through unchanged. HasToken is always
    /// reported as false here, whatever token configuration exists.
    /// </summary>
    public RemoteOpsCapabilitiesResult GetCapabilities(IReadOnlyList<RemoteOpsMethodCapability> methods)
    {
        TalletixHostInfo host = _hostInfo.Current;
        return new RemoteOpsCapabilitiesResult(
            RemoteOpsEnabled: IsRemoteOpsEnabled,
            RemoteOpsSchemaVersion: 3,
            RemoteOpsProtocolVersion: "remote-ops.rpc.v1",
            ApplicationVersion: _dashboard.ApplicationVersion,
            ApplicationStartedAt: _dashboard.ApplicationStartedAt,
            Host: host,
            HostMode: host.Mode.ToString(),
            HostCapabilities: host.Capabilities,
            ScriptEngines: _engineRegistry.Capabilities,
            ScriptIntegrations: _scriptIntegrations.Capabilities,
            Methods: methods,
            Limits: GetLimits(),
            Policy: _policy.GetSnapshot(),
            ToolTrust: _toolTrust.GetPosture(),
            Security: new RemoteOpsSecurityCapabilities(HasToken: false, EnvelopeTokenSupported: true, AuthTokenSupported: true));
    }

    /// <summary>
    /// Each failed requirement adds an error, and the node is compatible only when no errors
    /// remain. Required methods are checked for registration against the descriptors, while
    /// availability, policy and effects are checked against the capabilities. A required method
    /// that has a descriptor but no capability entry is therefore neither reported missing nor
    /// checked further.
    /// </summary>
    public RemoteOpsCompatibilityResult CheckCompatibility(
        JsonElement? parameters,
        IReadOnlyList<RemoteOpsMethodDescriptor> methodDescriptors,
        IReadOnlyList<RemoteOpsMethodCapability> methodCapabilities,
        IReadOnlyCollection<string> schemaNames)
    {
        RejectUnknownParams(parameters, ["clientName", "clientVersion", "supportedSchemaVersions", "supportedProtocolVersions", "requiredMethods", "requiredSchemas", "requiredHostCapabilities", "requiredEffects", "requirePolicyAllowed"]);
        IReadOnlyList<int> clientSchemaVersions = GetIntArrayParam(parameters, "supportedSchemaVersions");
        IReadOnlyList<string> clientProtocolVersions = GetStringArrayParam(parameters, "supportedProtocolVersions");
        IReadOnlyList<string> requiredMethods = GetStringArrayParam(parameters, "requiredMethods");
        IReadOnlyList<string> requiredSchemas = GetStringArrayParam(parameters, "requiredSchemas");
        IReadOnlyList<string> requiredHostCapabilities = GetStringArrayParam(parameters, "requiredHostCapabilities");
        IReadOnlyList<string> requiredEffects = GetStringArrayParam(parameters, "requiredEffects");
        // Policy denials count as errors unless the client explicitly passes false.
        bool requirePolicyAllowed = GetBoolParam(parameters, "requirePolicyAllowed", true);
        TalletixHostInfo host = _hostInfo.Current;
        HashSet<string> hostCapabilities = host.Capabilities.ToHashSet(StringComparer.Ordinal);
        // Lookups are ordinal and case-sensitive, and ToDictionary throws if two descriptors or
        // two capabilities share a name.
        Dictionary<string, RemoteOpsMethodDescriptor> methodsByName = methodDescriptors.ToDictionary(descriptor => descriptor.Name, StringComparer.Ordinal);
        Dictionary<string, RemoteOpsMethodCapability> capabilitiesByName = methodCapabilities.ToDictionary(capability => capability.Name, StringComparer.Ordinal);
        HashSet<string> schemas = schemaNames.ToHashSet(StringComparer.Ordinal);
        List<string> errors = [];
        List<string> warnings = [];

        int[] unsupportedSchemaVersions = [];
        // An empty client list places no constraint. For [1, 2], the check fails and both values
        // are reported as unsupported; for [2, 3], it passes.
        if (clientSchemaVersions.Count > 0 && !clientSchemaVersions.Contains(3))
        {
            unsupportedSchemaVersions = [.. clientSchemaVersions];
            errors.Add("Remote Ops schema version 3 is not supported by the client.");
        }

        string[] unsupportedProtocolVersions = [];
        if (clientProtocolVersions.Count > 0 && !clientProtocolVersions.Contains("remote-ops.rpc.v1", StringComparer.Ordinal))
        {
            unsupportedProtocolVersions = [.. clientProtocolVersions];
            errors.Add("Remote Ops protocol version 'remote-ops.rpc.v1' is not supported by the client.");
        }

        string[] missingMethods = requiredMethods.Where(method => !methodsByName.ContainsKey(method)).ToArray();
        foreach (string method in missingMethods)
        {
            errors.Add($"Method {method} is not registered.");
        }

        string[] missingSchemas = requiredSchemas.Where(schema => !schemas.Contains(schema)).ToArray();
        foreach (string schema in missingSchemas)
        {
            errors.Add($"Schema {schema} is not registered.");
        }

        string[] missingHostCapabilities = requiredHostCapabilities.Where(capability => !hostCapabilities.Contains(capability)).ToArray();
        foreach (string capability in missingHostCapabilities)
        {
            errors.Add($"Host capability {capability} is not available.");
        }

        // Capabilities are taken in requiredMethods order, and a method required twice appears
        // twice, which also repeats its errors.
        RemoteOpsMethodCapability[] selectedCapabilities = requiredMethods
            .Where(capabilitiesByName.ContainsKey)
            .Select(method => capabilitiesByName[method])
            .ToArray();
        RemoteOpsCompatibilityMethodProblem[] unavailableRequiredMethods = selectedCapabilities
            .Where(capability => !capability.Available)
            .Select(capability => new RemoteOpsCompatibilityMethodProblem(capability.Name, capability.UnavailableReason ?? "Method is unavailable on this node."))
            .ToArray();
        foreach (RemoteOpsCompatibilityMethodProblem problem in unavailableRequiredMethods)
        {
            errors.Add($"Method {problem.Method} is unavailable: {problem.Reason}");
        }

        // This array stays empty unless the client requires policy approval; otherwise the denials
        // are folded into one warning with no errors.
        RemoteOpsCompatibilityMethodProblem[] policyDeniedRequiredMethods = [];
        if (requirePolicyAllowed)
        {
            policyDeniedRequiredMethods = selectedCapabilities
                .Where(capability => !capability.PolicyAllowed)
                .Select(capability => new RemoteOpsCompatibilityMethodProblem(capability.Name, capability.PolicyDeniedReason ?? $"Remote Ops policy mode is {capability.PolicyMode}."))
                .ToArray();
            foreach (RemoteOpsCompatibilityMethodProblem problem in policyDeniedRequiredMethods)
            {
                errors.Add($"Method {problem.Method} is policy-denied: {problem.Reason}");
            }
        }
        else
        {
            string[] deniedRequired = selectedCapabilities.Where(capability => !capability.PolicyAllowed).Select(capability => capability.Name).ToArray();
            if (deniedRequired.Length > 0)
            {
                warnings.Add($"Some required methods are currently policy-denied, but requirePolicyAllowed is false: {string.Join(", ", deniedRequired)}.");
            }
        }

        // Provided effects are the union over the required methods only. With no required methods,
        // every required effect is reported missing.
        HashSet<string> providedEffects = selectedCapabilities.SelectMany(capability => capability.Effects).ToHashSet(StringComparer.Ordinal);
        string[] missingEffects = requiredEffects.Where(effect => !providedEffects.Contains(effect)).ToArray();
        foreach (string effect in missingEffects)
        {
            errors.Add($"Effect {effect} is not provided by the required methods.");
        }

        bool compatible = errors.Count == 0;
        // Errors take priority over warnings. For example, no errors and one policy warning gives
        // compatible true with severity "warning".
        string severity = errors.Count > 0 ? "error" : warnings.Count > 0 ? "warning" : "ok";
        return new RemoteOpsCompatibilityResult(
            compatible,
            severity,
            ResultSchemaVersion: 1,
            Node: new RemoteOpsCompatibilityNode(
                TalletixVersion: _dashboard.ApplicationVersion,
                Mode: host.Mode.ToString(),
                RemoteOpsSchemaVersion: 3,
                ProtocolVersion: "remote-ops.rpc.v1",
                Capabilities: host.Capabilities),
            Errors: errors,
            Warnings: warnings,
            MissingMethods: missingMethods,
            MissingSchemas: missingSchemas,
            MissingHostCapabilities: missingHostCapabilities,
            UnsupportedSchemaVersions: unsupportedSchemaVersions,
            UnsupportedProtocolVersions: unsupportedProtocolVersions,
            PolicyDeniedRequiredMethods: policyDeniedRequiredMethods,
            UnavailableRequiredMethods: unavailableRequiredMethods,
            MissingEffects: missingEffects);
    }

    /// <summary>
    /// Page-size limits are read from the handlers' public constants so the advertised values
    /// match the enforced ones.
    /// </summary>
    public RemoteOpsLimits GetLimits()
        => new(
            DefaultTimeoutMs: RemoteOpsRuntimeLimits.GetDefaultTimeoutMs(_appSettings),
            MaxResponseBytes: RemoteOpsRuntimeLimits.GetMaxResponseBytes(_appSettings),
            MaxRequestBytes: RemoteOpsRuntimeLimits.GetMaxRequestBytes(_appSettings),
            MaxQueuePayloadBytes: _workerQueue.MaxQueuePayloadBytes,
            MaxQueuePageSize: RemoteOpsWorkerQueueHandler.MaxPageSize,
            MaxLedgerItemPageSize: RemoteOpsLedgerHandler.MaxItemPageSize,
            MaxStorePageSize: RemoteOpsStorageSearchHandler.MaxStorePageSize,
            MaxSearchPageSize: RemoteOpsStorageSearchHandler.MaxSearchPageSize,
            MaxCollectionPageSize: RemoteOpsStorageSearchHandler.MaxCollectionPageSize,
            MaxPageElementPageSize: RemoteOpsBrowserSurfaceHandler.MaxPageElementPageSize,
            MaxPageContentChars: RemoteOpsBrowserSurfaceHandler.MaxPageContentChars,
            MaxWorkspaceFileBytes: RemoteOpsWorkspaceFileHandler.MaxFileBytes,
            MaxWorkspaceFileTreeEntries: RemoteOpsWorkspaceFileHandler.MaxTreeEntries,
            MaxWorkspaceFileSearchResults: RemoteOpsWorkspaceFileHandler.MaxSearchResults,
            MaxWorkspaceFileSearchScannedFiles: RemoteOpsWorkspaceFileHandler.MaxSearchScannedFiles,
            MaxCapturedResultPageSize: RemoteOpsCapturedResultHandler.MaxResultPageSize,
            MaxCapturedResultInlinePayloadBytes: Talletix.Semantics.Results.CapturedResultProjectionLimits.MaximumInlinePayloadBytes,
            TelemetrySchemaVersion: OperationalTelemetryService.SchemaVersion,
            MaxTelemetryDataFields: OperationalTelemetryService.MaxDataFields,
            MaxPrometheusMetricSeries: OperationalTelemetryService.MaxPrometheusMetricSeries,
            MaxTelemetryEventBufferSize: _telemetryEvents.Capacity,
            MaxTelemetryEventPageSize: _telemetryEvents.MaxPageSize);

    /// <summary>
    /// This is evaluated again on every access, so a settings change is reflected in the next
    /// health or capabilities call.
    /// </summary>
    private bool IsRemoteOpsEnabled => HostedApiEndpointResolver.IsRemoteOpsEnabled(_launchOptions, _appSettings);
}
