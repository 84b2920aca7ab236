using Talletix.Services;

namespace Talletix.Node;

/// <summary>
/// Which settings the launch arguments fix for this run; those are shown read-only and never
/// saved over.
/// </summary>
public sealed record NodeSettingOverrides(
    bool NodeName,
    bool NodeRole,
    bool RemoteOpsEnabled,
    bool RemoteOpsBindAddress,
    bool RemoteOpsPort,
    bool WorkspacePath,
    bool WebViewUserDataDirectory,
    bool BrowserSurfaceVisibility)
{
    public static NodeSettingOverrides From(TalletixLaunchOptions options) => new(
        options.NodeName is not null,
        options.NodeRole is not null,
        options.HasRemoteOpsEnabledOverride,
        options.RemoteOpsHost is not null,
        options.RemoteOpsPort is not null,
        options.WorkspacePath is not null,
        options.EffectiveWebViewUserDataDirectory is not null,
        // --start-minimized and --show-window decide the startup visibility of the browser window.
        options.StartMinimized is not null);
}
