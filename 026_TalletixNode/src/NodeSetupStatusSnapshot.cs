using System.Collections.Generic;

namespace Talletix.Node;

/// <summary>
/// Side-effect-free setup status snapshot consumed by WPF and browser setup/status views.
/// </summary>
/// <param name="NeedsSetup"><see langword="true"/> when any setup-focused workflow should be shown.</param>
/// <param name="RemoteOpsReady"><see langword="true"/> when Remote Ops exposes an actionable ChatGPT operator bridge.</param>
/// <param name="WorkspaceConfigured"><see langword="true"/> when a local workspace is selected.</param>
/// <param name="ControlUrlConfigured"><see langword="true"/> when the ChatGPT/operator connector path is configured.</param>
/// <param name="RestartRequired"><see langword="true"/> when a setting changed but the running process may need restart.</param>
/// <param name="HasPrivateBindAddress"><see langword="true"/> when a local/private bind address suggestion is available.</param>
/// <param name="SetupState">Stable setup state identifier (<c>not_ready</c>, <c>actionable</c>, <c>running_restart_required</c>, <c>ready</c>, <c>starting</c>, or <c>error</c>).</param>
/// <param name="SetupStateText">Human-readable setup state label.</param>
/// <param name="RemoteOpsEnabled">Current persisted Remote Ops enabled setting.</param>
/// <param name="RemoteOpsRunning">Whether the Remote Node host is loaded in this process.</param>
/// <param name="NodeIdentityText">Human-readable node identity line.</param>
/// <param name="WorkspaceText">Human-readable selected workspace line.</param>
/// <param name="StartupWorkspaceText">Human-readable cwd-resolution hint (workspace -> TALLETIX_STARTUP_WORKSPACE -> script folder -> Talletix root -> process cwd).</param>
/// <param name="RemoteOpsText">Human-readable Remote Ops status line.</param>
/// <param name="RemoteOpsBaseUrl">Localhost Remote Ops base URL used for health/action URLs.</param>
/// <param name="ControlUrlText">Human-readable ChatGPT control URL line.</param>
/// <param name="ControlUrlScopeText">Short wording reminding setup/status consumers this URL is a ChatGPT/operator connector URL, not a browser dashboard.</param>
/// <param name="RestartRequiredText">Human-readable restart guidance line.</param>
/// <param name="DashboardStatusUrl">Neutral Node-owned status page URL that groups every operator entry point.</param>
/// <param name="RemoteOpsHealthUrl">Node-owned Server / Remote Ops health browser URL suggestion.</param>
/// <param name="RemoteOpsSchemaUrl">Node-owned Server / Remote Ops schema browser URL suggestion.</param>
/// <param name="BrowserRuntimeText">Human-readable Browser runtime diagnostic line surfaced read-only here. Node will not initialize CEF when Browser is the main app.</param>
/// <param name="SafetyText">Human-readable confirmation that localhost default, private bind guidance, modes, workspace boundaries, fixed runners, and secret redaction remain in force.</param>
/// <param name="BindAddressText">Current configured bind address text (may be empty).</param>
/// <param name="SetupMessages">Ordered setup-relevant status messages (persisted settings reconciliation, stderr log readiness, startup state) suitable for non-silent WPF display.</param>
/// <param name="BindAddressSuggestions">Copyable private IPv4 bind suggestions with <c>:8765</c>.</param>
public sealed record NodeSetupStatusSnapshot(
    bool NeedsSetup,
    bool RemoteOpsReady,
    bool WorkspaceConfigured,
    bool ControlUrlConfigured,
    bool RestartRequired,
    bool HasPrivateBindAddress,
    string SetupState,
    string SetupStateText,
    bool RemoteOpsEnabled,
    bool RemoteOpsRunning,
    string NodeIdentityText,
    string WorkspaceText,
    string StartupWorkspaceText,
    string RemoteOpsText,
    string RemoteOpsBaseUrl,
    string ControlUrlText,
    string ControlUrlScopeText,
    string RestartRequiredText,
    string DashboardStatusUrl,
    string RemoteOpsHealthUrl,
    string RemoteOpsSchemaUrl,
    string BrowserRuntimeText,
    string SafetyText,
    string BindAddressText,
    IReadOnlyList<string> SetupMessages,
    IReadOnlyList<string> BindAddressSuggestions);
