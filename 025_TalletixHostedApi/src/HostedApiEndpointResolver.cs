using System.Net;
using Talletix.Data;

namespace Talletix.Services;

/// <summary>
/// Decides whether the hosted API runs and where it listens. Launch options win over the saved
/// settings; Remote Ops defaults to 127.0.0.1:9631, the MCP-only host to 127.0.0.1:9315.
/// </summary>
public static class HostedApiEndpointResolver
{
    public const int DefaultRemoteOpsPort = 9631;
    public const int DefaultMcpPort = 9315;

    /// <summary>
    /// An explicit --remote-ops or --no-remote-ops wins; otherwise the "RemoteOpsEnabled" setting,
    /// off when there are no settings.
    /// </summary>
    public static bool IsRemoteOpsEnabled(TalletixLaunchOptions launchOptions, IAppSettingsRepository? appSettings) =>
        launchOptions.RemoteOpsEnabledOverride ?? (launchOptions.RemoteOpsEnabled || (appSettings?.Get("RemoteOpsEnabled", false) ?? false));

    /// <summary>
    /// The host runs for Remote Ops or for the MCP server ("McpServerEnabled").
    /// </summary>
    public static bool ShouldRunServer(TalletixLaunchOptions launchOptions, IAppSettingsRepository appSettings) =>
        IsRemoteOpsEnabled(launchOptions, appSettings) || appSettings.Get("McpServerEnabled", false);

    public static IPAddress ResolveServerBindAddress(TalletixLaunchOptions launchOptions, IAppSettingsRepository appSettings) =>
        ResolveBindAddress(launchOptions.RemoteOpsHost ?? appSettings.Get("RemoteOpsBindAddress", IPAddress.Loopback.ToString()));

    public static int ResolveServerPort(TalletixLaunchOptions launchOptions, IAppSettingsRepository appSettings) =>
        launchOptions.RemoteOpsPort ?? (IsRemoteOpsEnabled(launchOptions, appSettings)
            ? appSettings.Get("RemoteOpsPort", DefaultRemoteOpsPort)
            : appSettings.Get("McpServerPort", DefaultMcpPort));

    /// <summary>
    /// "localhost" and a blank host mean loopback; anything else must be an IP literal.
    /// </summary>
    public static IPAddress ResolveBindAddress(string host)
    {
        var trimmed = host.Trim();
        if (trimmed.Length == 0 || string.Equals(trimmed, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return IPAddress.Loopback;
        }

        return IPAddress.TryParse(trimmed.Trim('[', ']'), out var address)
            ? address
            : throw new ArgumentException($"Hosted API bind address '{host}' is not an IP address.", nameof(host));
    }
}
