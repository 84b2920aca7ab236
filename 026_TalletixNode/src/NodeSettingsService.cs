/*
 * Builds and saves the node's settings from two stores: INodeRuntimeSettingsStore holds identity,
 * endpoint, startup and browser values, and IAppSettingsRepository holds policy, whitelist and
 * audit keys. Launch options are laid over both. Load reads the store, copies endpoint and
 * identity into the app settings through SyncHostedApiSettings, then composes a snapshot;
 * CreateSaveRequest turns a snapshot back into a request. Save validates the request, writes the
 * store fields that launch options do not fix, reloads and re-syncs, writes the policy keys, then
 * toggles start at login. It reports whether a value that needs a restart changed. The port
 * helpers probe by binding a real socket.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Talletix.Data;
using Talletix.RemoteOps;
using Talletix.Services;

namespace Talletix.Node;

/// <summary>
/// The node's settings as one snapshot: identity, endpoint and startup values from
/// node-settings.json, policy, whitelist and audit values from the shared settings database, and
/// launch arguments over both. Saving writes each value back to the store it came from.
/// </summary>
public sealed class NodeSettingsService
{
    /// <summary>
    /// Writes to workspace files are the high-risk method the file-writes switch allowlists.
    /// </summary>
    public const string WorkspaceFileWriteMethod = "workspace.files.write";

    /// <summary>
    /// App settings keys the hosted API reads; SyncHostedApiSettings keeps them equal to
    /// node-settings.json.
    /// </summary>
    private const string RemoteOpsEnabledKey = "RemoteOpsEnabled";
    private const string RemoteOpsBindAddressKey = "RemoteOpsBindAddress";
    private const string RemoteOpsPortKey = "RemoteOpsPort";
    /// <summary>
    /// Keys held only in the app settings; Load and Save read and write them directly.
    /// </summary>
    private const string DomainWhitelistEnabledKey = "McpDomainWhitelistEnabled";
    private const string AutoApproveWhitelistedNavigationKey = "McpAutoApproveWhitelistedNavigation";
    private const string DomainWhitelistKey = "McpDomainWhitelist";
    private const string RemoteOpsAuditEnabledKey = "RemoteOpsAuditEnabled";
    private const string AuditRetentionDaysKey = "McpAuditRetentionDays";

    private readonly NodeRuntimePaths _paths;
    private readonly INodeRuntimeSettingsStore _store;
    private readonly IAppSettingsRepository _appSettings;
    private readonly TalletixLaunchOptions _launchOptions;
    private readonly INodeStartupRegistration _startup;
    private readonly ITalletixHostInfoProvider _hostInfo;

    public NodeSettingsService(
        NodeRuntimePaths paths,
        INodeRuntimeSettingsStore store,
        IAppSettingsRepository appSettings,
        TalletixLaunchOptions launchOptions,
        INodeStartupRegistration startup,
        ITalletixHostInfoProvider hostInfo)
    {
        _paths = paths;
        _store = store;
        _appSettings = appSettings;
        _launchOptions = launchOptions;
        _startup = startup;
        _hostInfo = hostInfo;
    }

    /// <summary>
    /// Reads every setting. The saved Remote Ops endpoint and node identity are also copied into the
    /// shared settings the hosted API reads, so loading before the API starts makes it listen where
    /// the node says and report the node's name.
    /// </summary>
    public NodeSettingsSnapshot Load()
    {
        var saved = _store.Load();
        // Runs on every Load, so any read can write to the app settings when they have drifted
        // from the store.
        SyncHostedApiSettings(saved);
        var overrides = NodeSettingOverrides.From(_launchOptions);
        // The requested mode may come back null; the snapshot then reports the effective mode in
        // its place.
        var (mode, requestedMode, modeWarning) = RemoteOpsPolicySettings.GetModeState(_appSettings.Get(RemoteOpsPolicyService.ModeSettingKey));
        // Read once because it feeds both the text box and the file-writes switch.
        var highRisk = ReadList(RemoteOpsPolicyService.AllowedHighRiskMethodsSettingKey);
        // Launch values win over saved ones for the endpoint and startup visibility.
        var bindAddress = _launchOptions.RemoteOpsHost ?? saved.RemoteOps.BindAddress;
        var port = _launchOptions.RemoteOpsPort ?? saved.RemoteOps.Port;
        var startMinimized = _launchOptions.StartMinimized ?? saved.Startup.StartMinimized;

        // A launch workspace path forces the startup workspace on. A visibility override derives
        // ShowBrowserSurfacesOnStartup from StartMinimized and forces the hide-after-startup flag
        // off; e.g. --start-minimized gives show false and hide false. The WebView2 profile comes
        // from the launch value, then a non-blank saved value, then the default folder. Missing
        // keys default to whitelist required, audit on and retention 0.
        return new NodeSettingsSnapshot(
            NodeName: _launchOptions.NodeName ?? saved.NodeName,
            NodeRole: _launchOptions.NodeRole ?? saved.NodeRole,
            NodeId: saved.NodeId,
            MachineName: Environment.MachineName,
            ApplicationVersion: _hostInfo.Current.ApplicationVersion,
            RemoteOpsEnabled: overrides.RemoteOpsEnabled ? _launchOptions.EffectiveRemoteOpsEnabled : saved.RemoteOps.Enabled,
            RemoteOpsBindAddress: bindAddress,
            RemoteOpsPort: port,
            RemoteOpsUrl: TryBuildRemoteOpsUrl(bindAddress, port),
            RemoteOpsPolicyMode: mode,
            RemoteOpsPolicyRequestedMode: requestedMode ?? mode,
            RemoteOpsPolicyWarning: modeWarning!,
            RemoteOpsAllowedMethodsText: JoinLines(ReadList(RemoteOpsPolicyService.AllowedMethodsSettingKey)),
            RemoteOpsDeniedMethodsText: JoinLines(ReadList(RemoteOpsPolicyService.DeniedMethodsSettingKey)),
            RemoteOpsAllowedHighRiskMethodsText: JoinLines(highRisk),
            RemoteOpsDeniedEffectsText: JoinLines(ReadList(RemoteOpsPolicyService.DeniedEffectsSettingKey)),
            RemoteOpsWorkspaceFileWritesEnabled: highRisk.Contains(WorkspaceFileWriteMethod, StringComparer.OrdinalIgnoreCase),
            StartupWorkspaceEnabled: overrides.WorkspacePath || saved.Workspace.AutoOpen,
            StartupWorkspacePath: _launchOptions.WorkspacePath ?? saved.Workspace.Path,
            StartAtLogin: _startup.IsEnabled(),
            StartMinimized: startMinimized,
            // --show-window shows the browser window whatever the saved startup choices say.
            ShowBrowserSurfacesOnStartup: overrides.BrowserSurfaceVisibility ? !startMinimized : saved.Startup.ShowBrowserSurfacesOnStartup,
            HideBrowserSurfacesAfterStartup: !overrides.BrowserSurfaceVisibility && saved.Startup.HideBrowserSurfacesAfterStartup,
            ShowStatusOnStartup: saved.Startup.ShowStatusOnStartup,
            ObserverUrl: saved.ObserverUrl,
            WebViewUserDataDirectory: saved.WebViewUserDataDirectory,
            EffectiveWebViewUserDataDirectory: _launchOptions.EffectiveWebViewUserDataDirectory
                ?? (string.IsNullOrWhiteSpace(saved.WebViewUserDataDirectory) ? _paths.DefaultWebViewUserDataDirectory : saved.WebViewUserDataDirectory),
            KeepBrowserSurfacesVisibleDuringWorkers: saved.KeepBrowserSurfacesVisibleDuringWorkers,
            RequireDomainWhitelist: _appSettings.Get(DomainWhitelistEnabledKey, true),
            AutoApproveWhitelistedNavigation: _appSettings.Get(AutoApproveWhitelistedNavigationKey, false),
            AllowedDomainsText: JoinLines(ReadList(DomainWhitelistKey)),
            RemoteOpsAuditEnabled: _appSettings.Get(RemoteOpsAuditEnabledKey, true),
            McpAuditRetentionDays: _appSettings.Get(AuditRetentionDaysKey, 0),
            ActivityLogBufferSize: saved.ActivityLogBufferSize,
            LaunchOverrides: overrides);
    }

    /// <summary>
    /// Carries only editable values; read-only fields such as NodeId, MachineName, version and URLs
    /// stay out.
    /// </summary>
    public static NodeSettingsSaveRequest CreateSaveRequest(NodeSettingsSnapshot snapshot) => new(
        snapshot.NodeName,
        snapshot.NodeRole,
        snapshot.RemoteOpsEnabled,
        snapshot.RemoteOpsBindAddress,
        snapshot.RemoteOpsPort,
        snapshot.RemoteOpsPolicyMode,
        snapshot.RemoteOpsAllowedMethodsText,
        snapshot.RemoteOpsDeniedMethodsText,
        snapshot.RemoteOpsAllowedHighRiskMethodsText,
        snapshot.RemoteOpsDeniedEffectsText,
        snapshot.RemoteOpsWorkspaceFileWritesEnabled,
        snapshot.StartupWorkspaceEnabled,
        snapshot.StartupWorkspacePath,
        snapshot.StartAtLogin,
        snapshot.StartMinimized,
        snapshot.ShowBrowserSurfacesOnStartup,
        snapshot.HideBrowserSurfacesAfterStartup,
        snapshot.ShowStatusOnStartup,
        snapshot.ObserverUrl,
        snapshot.WebViewUserDataDirectory,
        snapshot.KeepBrowserSurfacesVisibleDuringWorkers,
        snapshot.RequireDomainWhitelist,
        snapshot.AutoApproveWhitelistedNavigation,
        snapshot.AllowedDomainsText,
        snapshot.RemoteOpsAuditEnabled,
        snapshot.McpAuditRetentionDays,
        snapshot.ActivityLogBufferSize);

    public IReadOnlyList<string> Validate(NodeSettingsSaveRequest request)
    {
        var errors = new List<string>();
        // Zero and anything above 65535 are rejected.
        if (request.RemoteOpsPort is < 1 or > 65535)
        {
            errors.Add("Remote Ops port must be between 1 and 65535.");
        }

        // Whether the address is loopback or private is the hosted API's own check when it starts.
        if (!TryResolveBindAddress(request.RemoteOpsBindAddress, out _))
        {
            errors.Add("Remote Ops bind address must be an IP address or localhost.");
        }

        var observerUrl = request.ObserverUrl?.Trim() ?? string.Empty;
        if (observerUrl.Length > 0 &&
            !(Uri.TryCreate(observerUrl, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)))
        {
            errors.Add("Talletix Control URL must be an absolute http or https URL.");
        }

        // Blank or whitespace counts as missing.
        if (request.StartupWorkspaceEnabled && string.IsNullOrWhiteSpace(request.StartupWorkspacePath))
        {
            errors.Add("Startup workspace path is required when the workspace opens at startup.");
        }

        // Zero passes.
        if (request.McpAuditRetentionDays < 0)
        {
            errors.Add("Audit retention days cannot be negative.");
        }

        // 49 fails, 50 and 10000 pass.
        if (request.ActivityLogBufferSize is < 50 or > 10000)
        {
            errors.Add("Activity log buffer size must be between 50 and 10000.");
        }

        return errors;
    }

    /// <summary>
    /// Values fixed by launch arguments keep their saved value. Endpoint, startup workspace,
    /// WebView2 profile and activity buffer changes only take effect after a restart.
    /// </summary>
    public NodeSettingsSaveResult Save(NodeSettingsSaveRequest? request)
    {
        if (request is null)
        {
            return new NodeSettingsSaveResult(false, ["No settings to save."], false);
        }

        var errors = Validate(request);
        if (errors.Count > 0)
        {
            return new NodeSettingsSaveResult(false, errors, false);
        }

        // Starts from a fresh store read rather than the snapshot, so fields outside the request
        // keep their stored values.
        var overrides = NodeSettingOverrides.From(_launchOptions);
        var saved = _store.Load();
        // The values that only take effect after a restart, compared at the end as a tuple.
        var before = (saved.RemoteOps.Enabled, saved.RemoteOps.BindAddress, saved.RemoteOps.Port, saved.Workspace.AutoOpen, saved.Workspace.Path, saved.WebViewUserDataDirectory, saved.ActivityLogBufferSize);

        // A value fixed by a launch option keeps its stored value, and the request's value is
        // dropped.
        if (!overrides.NodeName) saved.NodeName = request.NodeName;
        if (!overrides.NodeRole) saved.NodeRole = request.NodeRole;
        if (!overrides.RemoteOpsEnabled) saved.RemoteOps.Enabled = request.RemoteOpsEnabled;
        if (!overrides.RemoteOpsBindAddress) saved.RemoteOps.BindAddress = request.RemoteOpsBindAddress;
        if (!overrides.RemoteOpsPort) saved.RemoteOps.Port = request.RemoteOpsPort;
        // The on/off flag and the path share one override, the launch workspace path.
        if (!overrides.WorkspacePath)
        {
            saved.Workspace.AutoOpen = request.StartupWorkspaceEnabled;
            saved.Workspace.Path = request.StartupWorkspacePath;
        }

        if (!overrides.WebViewUserDataDirectory) saved.WebViewUserDataDirectory = request.WebViewUserDataDirectory;
        // All three visibility values share the start-minimized override.
        if (!overrides.BrowserSurfaceVisibility)
        {
            saved.Startup.StartMinimized = request.StartMinimized;
            saved.Startup.ShowBrowserSurfacesOnStartup = request.ShowBrowserSurfacesOnStartup;
            saved.Startup.HideBrowserSurfacesAfterStartup = request.HideBrowserSurfacesAfterStartup;
        }

        // These have no launch override and are written unconditionally.
        saved.Startup.ShowStatusOnStartup = request.ShowStatusOnStartup;
        saved.ObserverUrl = request.ObserverUrl;
        saved.KeepBrowserSurfacesVisibleDuringWorkers = request.KeepBrowserSurfacesVisibleDuringWorkers;
        saved.ActivityLogBufferSize = request.ActivityLogBufferSize;
        _store.Save(saved);
        // Read back so the comparison sees the values as the store normalized them.
        saved = _store.Load();
        // Synced from the reloaded values, so the hosted API keys match what the store kept.
        SyncHostedApiSettings(saved);

        // Policy keys are written after node-settings.json is saved and before start at login is
        // attempted.
        _appSettings.Set(RemoteOpsPolicyService.ModeSettingKey, RemoteOpsPolicySettings.NormalizeModeForStorage(request.RemoteOpsPolicyMode));
        _appSettings.Set(RemoteOpsPolicyService.AllowedMethodsSettingKey, string.Join(",", RemoteOpsPolicySettings.NormalizeCsvItems(request.RemoteOpsAllowedMethodsText)));
        _appSettings.Set(RemoteOpsPolicyService.DeniedMethodsSettingKey, string.Join(",", RemoteOpsPolicySettings.NormalizeCsvItems(request.RemoteOpsDeniedMethodsText)));
        // The file-write method is removed from the typed list and re-added only when the switch
        // is on. For example, "a.b" plus "workspace.files.write" with the switch off stores "a.b".
        var highRisk = RemoteOpsPolicySettings.NormalizeCsvItems(request.RemoteOpsAllowedHighRiskMethodsText)
            .Where(method => !string.Equals(method, WorkspaceFileWriteMethod, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (request.RemoteOpsWorkspaceFileWritesEnabled)
        {
            highRisk.Add(WorkspaceFileWriteMethod);
        }

        _appSettings.Set(RemoteOpsPolicyService.AllowedHighRiskMethodsSettingKey, string.Join(",", highRisk));
        _appSettings.Set(RemoteOpsPolicyService.DeniedEffectsSettingKey, string.Join(",", RemoteOpsPolicySettings.NormalizeCsvItems(request.RemoteOpsDeniedEffectsText)));
        _appSettings.Set(DomainWhitelistEnabledKey, request.RequireDomainWhitelist);
        _appSettings.Set(AutoApproveWhitelistedNavigationKey, request.AutoApproveWhitelistedNavigation);
        _appSettings.Set(DomainWhitelistKey, string.Join(",", RemoteOpsPolicySettings.NormalizeCsvItems(request.AllowedDomainsText)));
        _appSettings.Set(RemoteOpsAuditEnabledKey, request.RemoteOpsAuditEnabled);
        _appSettings.Set(AuditRetentionDaysKey, request.McpAuditRetentionDays);

        // The start-at-login registration is touched only when the request differs from it.
        if (request.StartAtLogin != _startup.IsEnabled())
        {
            try
            {
                _startup.SetEnabled(request.StartAtLogin);
            }
            catch (Exception ex) when (ex is PlatformNotSupportedException or UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                // Both stores are already written at this point, yet the result reports failure
                // with the restart flag false.
                return new NodeSettingsSaveResult(false, ["Start at login could not be changed: " + ex.Message], false);
            }
        }

        // Built from the reloaded values. For example, changing the port from 9631 to 9632 flags a
        // restart, while changing only policy keys does not.
        var after = (saved.RemoteOps.Enabled, saved.RemoteOps.BindAddress, saved.RemoteOps.Port, saved.Workspace.AutoOpen, saved.Workspace.Path, saved.WebViewUserDataDirectory, saved.ActivityLogBufferSize);
        return new NodeSettingsSaveResult(true, [], before != after);
    }

    /// <summary>
    /// Tries to listen on the address and port for a moment; a refused bind means something else
    /// holds the port.
    /// </summary>
    public NodeRemoteOpsPortCheckResult CheckRemoteOpsPort(string bindAddress, int port)
    {
        if (port is < 1 or > 65535)
        {
            return new NodeRemoteOpsPortCheckResult(false, "Remote Ops port must be between 1 and 65535.");
        }

        if (!TryResolveBindAddress(bindAddress, out var address))
        {
            return new NodeRemoteOpsPortCheckResult(false, "Remote Ops bind address must be an IP address or localhost.");
        }

        // Formatted from the resolved address, so "localhost" shows as 127.0.0.1.
        var endpoint = FormatEndpoint(address, port);
        return IsPortFree(address, port)
            ? new NodeRemoteOpsPortCheckResult(true, $"{endpoint} is available.")
            : new NodeRemoteOpsPortCheckResult(false, $"{endpoint} is already in use or cannot be bound.");
    }

    /// <summary>
    /// Keeps a free port as it is; otherwise offers the next free one among the following 100.
    /// </summary>
    public NodeRemoteOpsPortCheckResult SuggestRemoteOpsPort(string bindAddress, int port)
    {
        var check = CheckRemoteOpsPort(bindAddress, port);
        // A range or address failure is returned as is; only an in-use port starts the search.
        if (check.Available || port is < 1 or > 65535 || !TryResolveBindAddress(bindAddress, out var address))
        {
            return check;
        }

        // From port 9631 this tries 9632 through 9731; the upper bound is capped at 65535.
        for (var candidate = port + 1; candidate <= Math.Min(port + 100, 65535); candidate++)
        {
            // Free only as of the probe; the socket is released again right away.
            if (IsPortFree(address, candidate))
            {
                return new NodeRemoteOpsPortCheckResult(
                    true,
                    $"Port {port.ToString(CultureInfo.InvariantCulture)} is in use; port {candidate.ToString(CultureInfo.InvariantCulture)} is free.",
                    candidate);
            }
        }

        return new NodeRemoteOpsPortCheckResult(false, $"Port {port.ToString(CultureInfo.InvariantCulture)} and the next 100 ports are in use.");
    }

    /// <summary>
    /// Written as the hosted API writes its own URL ("localhost" becomes 127.0.0.1, IPv6 in
    /// brackets), so the two compare equal when they name one endpoint. A bind address that is not
    /// an IP literal throws.
    /// </summary>
    public static string BuildRemoteOpsUrl(string bindAddress, int port)
    {
        var address = HostedApiEndpointResolver.ResolveBindAddress(bindAddress).ToString();
        return address.Contains(':') ? $"http://[{address}]:{port}" : $"http://{address}:{port}";
    }

    /// <summary>
    /// The workspace to open at startup, or null when none is set to open.
    /// </summary>
    public string? GetEffectiveStartupWorkspacePath()
    {
        // Goes through Load, so launch overrides apply and the hosted API keys are synced.
        var settings = Load();
        return settings.StartupWorkspaceEnabled && !string.IsNullOrWhiteSpace(settings.StartupWorkspacePath)
            ? settings.StartupWorkspacePath
            : null;
    }

    public string GetEffectiveWebViewUserDataDirectory() => Load().EffectiveWebViewUserDataDirectory;

    public string? GetObserverUrl()
    {
        // Reads the store directly, with no launch overrides and no sync.
        var url = _store.Load().ObserverUrl;
        return string.IsNullOrWhiteSpace(url) ? null : url;
    }

    public void OpenAppDataFolder()
    {
        // Created first so the shell has a folder to open; UseShellExecute opens it with the
        // system's handler.
        Directory.CreateDirectory(_paths.AppDataPath);
        Process.Start(new ProcessStartInfo { FileName = _paths.AppDataPath, UseShellExecute = true });
    }

    /// <summary>
    /// A plain-text summary for support requests; it holds no secrets, only identity, endpoint and
    /// runtime state.
    /// </summary>
    public string CreateDiagnosticsSummary(NodeStatusSnapshot status)
    {
        var settings = Load();
        var text = new StringBuilder();
        text.AppendLine($"Talletix Node {settings.ApplicationVersion} ({status.HostMode})");
        text.AppendLine($"Node: {settings.NodeName} | role {settings.NodeRole} | id {settings.NodeId} | machine {settings.MachineName}");
        text.AppendLine($"Started: {status.ApplicationStartedAt:O}");
        // Running takes precedence; otherwise the saved switch picks "enabled, not listening" or
        // "disabled".
        text.AppendLine($"Remote Ops: {(status.RemoteOpsRunning ? "running" : settings.RemoteOpsEnabled ? "enabled, not listening" : "disabled")} at {status.RemoteOpsUrl} | saved {settings.RemoteOpsUrl} | policy {settings.RemoteOpsPolicyMode}");
        text.AppendLine($"Workspace: {status.WorkspacePath ?? "none"} | workflow {status.ActiveWorkflowName ?? "global"}");
        text.AppendLine($"Startup workspace: {(settings.StartupWorkspaceEnabled ? settings.StartupWorkspacePath : "none")}");
        // Paused is reported only while running; not running reads "stopped".
        text.AppendLine($"Workers: {(status.WorkersRunning ? status.WorkersPaused ? "paused" : "running" : "stopped")} | pools {status.WorkerPoolCount} | active {status.ActiveWorkerCount} | in flight {status.InFlightItemCount}");
        text.AppendLine($"Tasks: {status.RunningTaskCount} | remote view sessions {status.ActiveRemoteViewSessionCount} | browser surfaces {(status.BrowserSurfacesVisible ? "visible" : "hidden")}");
        text.AppendLine($"WebView2 profile: {settings.EffectiveWebViewUserDataDirectory}");
        text.AppendLine($"Control URL: {(string.IsNullOrWhiteSpace(settings.ObserverUrl) ? "not configured" : settings.ObserverUrl)}");
        text.AppendLine($"App data: {_paths.AppDataPath}");
        text.Append($"Last error: {status.LastError ?? "none"}");
        return text.ToString();
    }

    private void SyncHostedApiSettings(NodeRuntimeSettings saved)
    {
        // Written only on change. A missing key reads as false.
        if (_appSettings.Get(RemoteOpsEnabledKey, false) != saved.RemoteOps.Enabled)
        {
            _appSettings.Set(RemoteOpsEnabledKey, saved.RemoteOps.Enabled);
        }

        SyncSetting(RemoteOpsBindAddressKey, saved.RemoteOps.BindAddress);

        // A missing key reads as 0, which never equals a valid saved port, so it gets written.
        if (_appSettings.Get(RemoteOpsPortKey, 0) != saved.RemoteOps.Port)
        {
            _appSettings.Set(RemoteOpsPortKey, saved.RemoteOps.Port);
        }

        // The node identity and Control URL that system.health, audit and telemetry report.
        SyncSetting(OperationalDashboardSnapshotService.DashboardNodeIdSettingKey, saved.NodeId);
        SyncSetting(OperationalDashboardSnapshotService.DashboardNodeNameSettingKey, saved.NodeName);
        SyncSetting(OperationalDashboardSnapshotService.DashboardNodeRoleSettingKey, saved.NodeRole);
        SyncSetting(OperationalDashboardSnapshotService.NodeObserverUrlSettingKey, saved.ObserverUrl);
    }

    /// <summary>
    /// Ordinal comparison; a stored value that differs only in case is rewritten.
    /// </summary>
    private void SyncSetting(string key, string value)
    {
        if (!string.Equals(_appSettings.Get(key), value, StringComparison.Ordinal))
        {
            _appSettings.Set(key, value);
        }
    }

    private IReadOnlyList<string> ReadList(string key) => RemoteOpsPolicySettings.NormalizeCsvItems(_appSettings.Get(key));

    private static string JoinLines(IEnumerable<string> items) => string.Join(Environment.NewLine, items);

    /// <summary>
    /// Falls back to raw text when the address is not an IP literal, so the snapshot still shows a
    /// URL.
    /// </summary>
    private static string TryBuildRemoteOpsUrl(string bindAddress, int port)
    {
        try
        {
            return BuildRemoteOpsUrl(bindAddress, port);
        }
        catch (ArgumentException)
        {
            return $"http://{bindAddress}:{port}";
        }
    }

    private static bool TryResolveBindAddress(string? bindAddress, out IPAddress address)
    {
        try
        {
            // Null is treated as blank, which resolves to loopback, so a blank bind address passes
            // validation.
            address = HostedApiEndpointResolver.ResolveBindAddress(bindAddress ?? string.Empty);
            return true;
        }
        catch (ArgumentException)
        {
            // The out value must be assigned; callers ignore it when false is returned.
            address = IPAddress.Loopback;
            return false;
        }
    }

    private static bool IsPortFree(IPAddress address, int port)
    {
        try
        {
            // The socket family follows the address. Bind and Listen succeed only on a free port,
            // and disposing the socket releases it.
            using var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            socket.Bind(new IPEndPoint(address, port));
            socket.Listen(1);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// IPv6 in brackets, e.g. "[::1]:9631"; the port is formatted with the invariant culture.
    /// </summary>
    private static string FormatEndpoint(IPAddress address, int port) =>
        address.AddressFamily == AddressFamily.InterNetworkV6
            ? $"[{address}]:{port.ToString(CultureInfo.InvariantCulture)}"
            : $"{address}:{port.ToString(CultureInfo.InvariantCulture)}";
}
