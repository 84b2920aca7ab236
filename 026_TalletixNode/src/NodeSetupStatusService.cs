/*
 * Builds a setup status report for this node by comparing saved settings from NodeSettingsService
 * with the live runtime state from NodeStatusService. GetSnapshot reads each source once and
 * passes the same two snapshots to every static helper, so all flags, state codes and display
 * strings describe one moment. Restart need and the setup state code are worked out first, and the
 * text builders then depend on them. Bind address suggestions come from the machine's active
 * network adapters rather than from either snapshot, and an error while reading adapters leaves
 * only the loopback suggestion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Talletix.HostedApi;

namespace Talletix.Node;

public sealed class NodeSetupStatusService
{
    /// <summary>
    /// Source of the saved configuration; it is read again on every GetSnapshot call, with nothing
    /// cached here.
    /// </summary>
    private readonly NodeSettingsService _settings;
    private readonly NodeStatusService _status;

    public NodeSetupStatusService(NodeSettingsService settings, NodeStatusService status)
    {
        _settings = settings;
        _status = status;
    }

    /// <summary>
    /// Each call rebuilds the whole snapshot, including a fresh network adapter scan for bind
    /// address suggestions.
    /// </summary>
    public NodeSetupStatusSnapshot GetSnapshot()
    {
        var settings = _settings.Load();
        var status = _status.GetSnapshot();
        // The running URL is preferred because that is where the endpoint actually listens; the
        // saved URL is only a fallback when nothing is running. The dashboard, health and schema
        // URLs below are all derived from this choice.
        var remoteOpsBaseUrl = status.RemoteOpsRunning
            ? status.RemoteOpsUrl
            : settings.RemoteOpsUrl;

        // A startup path counts only while StartupWorkspaceEnabled is set, so a stored path with
        // the flag off still leaves the workspace unconfigured.
        var workspaceConfigured = !string.IsNullOrWhiteSpace(status.WorkspacePath)
                                 || (settings.StartupWorkspaceEnabled && !string.IsNullOrWhiteSpace(settings.StartupWorkspacePath));
        var remoteOpsReady = status.RemoteOpsEnabled && status.RemoteOpsRunning;
        var controlUrlConfigured = !string.IsNullOrWhiteSpace(settings.ObserverUrl);
        var restartRequired = IsRestartRequired(settings, status);
        // Any single missing piece raises attention, including a running node whose saved endpoint
        // no longer matches.
        var attentionRequired = !controlUrlConfigured || !remoteOpsReady || !workspaceConfigured || restartRequired;
        var hasPrivateNonLoopbackBindAddress = IsPrivateNonLoopbackBindAddress(settings.RemoteOpsBindAddress);
        var setupState = CreateSetupState(settings, status, controlUrlConfigured, remoteOpsReady, restartRequired);

        return new NodeSetupStatusSnapshot(
            attentionRequired,
            remoteOpsReady,
            workspaceConfigured,
            controlUrlConfigured,
            restartRequired,
            hasPrivateNonLoopbackBindAddress,
            setupState,
            CreateSetupStateText(setupState, settings, status, remoteOpsBaseUrl),
            status.RemoteOpsEnabled,
            status.RemoteOpsRunning,
            CreateNodeIdentityText(settings),
            CreateWorkspaceText(settings, status),
            CreateStartupWorkspaceText(settings),
            CreateRemoteOpsText(settings, status, remoteOpsBaseUrl),
            remoteOpsBaseUrl,
            CreateControlUrlText(settings),
            ClassifyUrlScope(settings.ObserverUrl),
            CreateRestartRequiredText(restartRequired, settings, status),
            AppendPath(remoteOpsBaseUrl, "/api/dashboard/status"),
            AppendPath(remoteOpsBaseUrl, "/api/ops/health"),
            AppendPath(remoteOpsBaseUrl, "/api/ops/schema"),
            CreateBrowserRuntimeText(settings, status),
            CreateSafetyText(settings),
            CreateBindAddressText(settings, hasPrivateNonLoopbackBindAddress),
            CreateSetupMessages(settings, status, workspaceConfigured, remoteOpsReady),
            GetBindAddressSuggestions());
    }

    public static string AppendPath(string baseUrl, string path)
    {
        return baseUrl.TrimEnd('/') + "/" + path.TrimStart('/');
    }

    private static string CreateNodeIdentityText(NodeSettingsSnapshot settings)
    {
        var role = string.IsNullOrWhiteSpace(settings.NodeRole) ? "role not configured" : $"role {settings.NodeRole}";
        return $"{settings.NodeName} ({role}) | {settings.NodeId} | {settings.MachineName} | {settings.ApplicationVersion}";
    }

    private static string CreateWorkspaceText(NodeSettingsSnapshot settings, NodeStatusSnapshot status)
    {
        if (!string.IsNullOrWhiteSpace(status.WorkspacePath))
        {
            return "Open workspace: " + status.WorkspacePath;
        }

        if (settings.StartupWorkspaceEnabled && !string.IsNullOrWhiteSpace(settings.StartupWorkspacePath))
        {
            return "No workspace open. Startup workspace configured: " + settings.StartupWorkspacePath;
        }

        return "No workspace open and no startup workspace configured.";
    }

    private static string CreateStartupWorkspaceText(NodeSettingsSnapshot settings)
    {
        return settings.StartupWorkspaceEnabled && !string.IsNullOrWhiteSpace(settings.StartupWorkspacePath)
            ? settings.StartupWorkspacePath
            : "No startup workspace configured.";
    }

    private static string CreateRemoteOpsText(
        NodeSettingsSnapshot settings,
        NodeStatusSnapshot status,
        string remoteOpsBaseUrl)
    {
        // Running comes from the live status, but "enabled" comes from saved settings. That is why
        // a node saved as enabled that is not listening reads "enabled, not listening".
        var runtimeState = status.RemoteOpsRunning
            ? "running"
            : settings.RemoteOpsEnabled
                ? "enabled, not listening"
                : "disabled";
        return $"{runtimeState} at {remoteOpsBaseUrl} | policy {settings.RemoteOpsPolicyMode}";
    }

    private static string CreateControlUrlText(NodeSettingsSnapshot settings)
    {
        return string.IsNullOrWhiteSpace(settings.ObserverUrl)
            ? "Not configured for Talletix Control."
            : "Configured for Talletix Control at " + settings.ObserverUrl + ".";
    }

    /// <summary>
    /// The checks run in priority order and the first match wins. For example, saved enabled with
    /// the running API disabled makes IsRestartRequired true, so the result is "restartRequired"
    /// even though Remote Ops is also not ready.
    /// </summary>
    private static string CreateSetupState(
        NodeSettingsSnapshot settings,
        NodeStatusSnapshot status,
        bool controlUrlConfigured,
        bool remoteOpsReady,
        bool restartRequired)
    {
        if (restartRequired)
        {
            return "restartRequired";
        }

        if (!settings.RemoteOpsEnabled)
        {
            return "remoteOpsDisabled";
        }

        if (!remoteOpsReady)
        {
            return "remoteOpsNotListening";
        }

        // "remoteOpsRunning" here means listening but without a Talletix Control URL; a fully set
        // up node gets "configured".
        if (!controlUrlConfigured)
        {
            return "remoteOpsRunning";
        }

        return "configured";
    }

    private static string CreateSetupStateText(
        string setupState,
        NodeSettingsSnapshot settings,
        NodeStatusSnapshot status,
        string remoteOpsBaseUrl)
    {
        // Turns each state code from CreateSetupState into the sentence shown to the user, filling
        // in the effective base URL or the Control URL.
        return setupState switch
        {
            "restartRequired" => "Restart required: saved setup differs from the running Node endpoint.",
            "remoteOpsDisabled" => "Remote Ops disabled: Talletix Control cannot reach this node until Remote Ops is enabled and the node is restarted if required.",
            "remoteOpsNotListening" => "Remote Ops enabled but not listening at " + remoteOpsBaseUrl + ". Check the activity log or restart after endpoint changes.",
            "remoteOpsRunning" => "Remote Ops is listening at " + remoteOpsBaseUrl + ". Talletix Control URL is not configured yet.",
            "configured" => $"Configured for Talletix Control at {settings.ObserverUrl}. Remote Ops is listening at {remoteOpsBaseUrl}.",
            _ => status.RemoteOpsRunning ? "Remote Ops is listening at " + remoteOpsBaseUrl + "." : "Review Node setup before unattended use."
        };
    }

    private static string CreateRestartRequiredText(
        bool restartRequired,
        NodeSettingsSnapshot settings,
        NodeStatusSnapshot status)
    {
        // This case is not a confirmed restart. IsRestartRequired compares URLs only while
        // running, so an enabled, stopped node passes that check yet still cannot be reached.
        if (!restartRequired && settings.RemoteOpsEnabled && !status.RemoteOpsRunning)
        {
            return "Restart may be required: Remote Ops is saved as enabled but this Node is not currently listening.";
        }

        if (!restartRequired)
        {
            return "No restart required for current setup state.";
        }

        // The reasons are checked in the same order as IsRestartRequired, so the text names the
        // difference that actually triggered the flag.
        if (settings.RemoteOpsEnabled != status.RemoteOpsEnabled)
        {
            return "Restart required: saved Remote Ops enabled state differs from the running Hosted API.";
        }

        // The comparison ignores case, matching IsRestartRequired, so URLs that differ only in
        // letter case never produce this message.
        if (!string.Equals(settings.RemoteOpsUrl, status.RemoteOpsUrl, StringComparison.OrdinalIgnoreCase))
        {
            return $"Restart required: saved Remote Ops URL is {settings.RemoteOpsUrl}, but this Node is currently listening at {status.RemoteOpsUrl}.";
        }

        return "Restart required: saved setup differs from the running Node process.";
    }

    private static string CreateBrowserRuntimeText(NodeSettingsSnapshot settings, NodeStatusSnapshot status)
    {
        var visibility = status.BrowserSurfacesVisible ? "browser surfaces visible" : "browser surfaces hidden locally";
        // The session count is formatted with the invariant culture, so the text does not change
        // with the machine's locale.
        return $"{visibility} | remote view sessions {status.ActiveRemoteViewSessionCount.ToString(CultureInfo.InvariantCulture)} | WebView2 profile {settings.EffectiveWebViewUserDataDirectory}";
    }

    private static string CreateSafetyText(NodeSettingsSnapshot settings)
    {
        var whitelist = settings.RequireDomainWhitelist ? "domain whitelist required" : "domain whitelist not required";
        var audit = settings.RemoteOpsAuditEnabled ? "Remote Ops audit enabled" : "Remote Ops audit disabled";
        var writes = settings.RemoteOpsWorkspaceFileWritesEnabled ? "workspace file writes enabled" : "workspace file writes disabled";
        return $"{whitelist} | {audit} | {settings.RemoteOpsPolicyMode} policy | {writes}";
    }

    private static string CreateBindAddressText(NodeSettingsSnapshot settings, bool hasPrivateBindAddress)
    {
        var scope = settings.RemoteOpsBindAddress is "127.0.0.1" or "::1" || settings.RemoteOpsBindAddress.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            ? "local only"
            : hasPrivateBindAddress
                ? "private/VPN address"
                : "configured address";
        return $"{settings.RemoteOpsBindAddress}:{settings.RemoteOpsPort.ToString(CultureInfo.InvariantCulture)} ({scope})";
    }

    /// <summary>
    /// Messages are added in a fixed order: Remote Ops, Control URL, workspace, then launch
    /// overrides. Because the first two groups always add one message each, the list never has
    /// fewer than two entries.
    /// </summary>
    private static IReadOnlyList<string> CreateSetupMessages(
        NodeSettingsSnapshot settings,
        NodeStatusSnapshot status,
        bool workspaceConfigured,
        bool remoteOpsReady)
    {
        var messages = new List<string>();

        if (!settings.RemoteOpsEnabled)
        {
            messages.Add("Remote Ops is disabled. Enable it only when this node should be controlled over a trusted private channel.");
        }
        else if (!remoteOpsReady)
        {
            messages.Add("Remote Ops is enabled but the Hosted API is not currently listening. Check the activity log or restart after changing bind/port settings.");
        }
        else
        {
            messages.Add("Remote Ops is ready for trusted-channel clients.");
        }

        if (string.IsNullOrWhiteSpace(settings.ObserverUrl))
        {
            messages.Add("Talletix Control URL is not configured. Generate a setup bundle in Talletix Control and paste it into this Node.");
        }
        else
        {
            messages.Add($"Talletix Control URL configured: {settings.ObserverUrl} ({ClassifyUrlScope(settings.ObserverUrl)}).");
        }

        if (!workspaceConfigured)
        {
            messages.Add("No workspace is configured. Choose a startup workspace if this node should resume work after launch.");
        }
        else if (string.IsNullOrWhiteSpace(status.WorkspacePath))
        {
            messages.Add("A startup workspace is configured but not currently open.");
        }

        // A single message covers all four overridable values; the specific overridden fields are
        // not named.
        if (settings.LaunchOverrides.RemoteOpsEnabled || settings.LaunchOverrides.RemoteOpsBindAddress || settings.LaunchOverrides.RemoteOpsPort || settings.LaunchOverrides.WorkspacePath)
        {
            messages.Add("Some setup values are controlled by launch arguments and are read-only in the UI.");
        }

        return messages;
    }

    /// <summary>
    /// An enabled-state mismatch always requires a restart. A URL mismatch counts only while Remote
    /// Ops is running, so changing the saved URL while it is stopped does not set this flag.
    /// </summary>
    private static bool IsRestartRequired(NodeSettingsSnapshot settings, NodeStatusSnapshot status)
    {
        if (settings.RemoteOpsEnabled != status.RemoteOpsEnabled)
        {
            return true;
        }

        return status.RemoteOpsRunning &&
               !string.Equals(settings.RemoteOpsUrl, status.RemoteOpsUrl, StringComparison.OrdinalIgnoreCase);
    }

    private static string ClassifyUrlScope(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return "not configured";
        }

        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return "invalid URL";
        }

        var host = uri.Host;
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            host == "::1" ||
            host.StartsWith("127.", StringComparison.Ordinal))
        {
            return "local only";
        }

        return IPAddress.TryParse(host, out var address) && HostedApiServerService.IsAllowedBindAddress(address)
            ? "private/VPN address"
            : "configured address";
    }

    /// <summary>
    /// The loopback entry is always listed first. After it come only IPv4, non-loopback addresses
    /// that HostedApiServerService.IsAllowedBindAddress accepts. Distinct removes repeats when the
    /// same address is reported by more than one adapter.
    /// </summary>
    private static IReadOnlyList<string> GetBindAddressSuggestions()
    {
        var suggestions = new List<string>
        {
            "127.0.0.1 (local only)"
        };

        foreach (var address in EnumerateUnicastAddresses())
        {
            if (address.AddressFamily == AddressFamily.InterNetwork &&
                !IPAddress.IsLoopback(address) &&
                HostedApiServerService.IsAllowedBindAddress(address))
            {
                suggestions.Add($"{address} (private/VPN)");
            }
        }

        return suggestions.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Only adapters whose operational status is Up contribute addresses. ToArray runs inside the
    /// try, so errors from reading adapters are caught here rather than later, while the caller is
    /// enumerating.
    /// </summary>
    private static IEnumerable<IPAddress> EnumerateUnicastAddresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                .Select(address => address.Address)
                .ToArray();
        }
        catch
        {
            return Array.Empty<IPAddress>();
        }
    }

    /// <summary>
    /// Host names such as "localhost" fail IPAddress.TryParse and return false, as do loopback
    /// addresses. Every other parsed address is judged solely by
    /// HostedApiServerService.IsAllowedBindAddress.
    /// </summary>
    private static bool IsPrivateNonLoopbackBindAddress(string bindAddress)
    {
        if (!IPAddress.TryParse(bindAddress, out var address) ||
            IPAddress.IsLoopback(address))
        {
            return false;
        }

        return HostedApiServerService.IsAllowedBindAddress(address);
    }
}
