/*
 * Holds a node's settings as one immutable value: identity, the remote operations endpoint and
 * method policy, startup and browser-surface behaviour, domain whitelist rules, audit retention
 * and log buffer sizes, plus a NodeSettingOverrides value for launch overrides.
 */
using System.Text.Json;

namespace Talletix.Node;

/// <summary>
/// As a positional record it compares by value, member by member, and its properties are init-only.
/// A changed snapshot is therefore made with a with expression, which leaves the original
/// unchanged.
/// </summary>
public sealed record NodeSettingsSnapshot(
    string NodeName,
    string NodeRole,
    string NodeId,
    string MachineName,
    string ApplicationVersion,
    bool RemoteOpsEnabled,
    string RemoteOpsBindAddress,
    int RemoteOpsPort,
    string RemoteOpsUrl,
    string RemoteOpsPolicyMode,
    string RemoteOpsPolicyRequestedMode,
    string RemoteOpsPolicyWarning,
    string RemoteOpsAllowedMethodsText,
    string RemoteOpsDeniedMethodsText,
    string RemoteOpsAllowedHighRiskMethodsText,
    string RemoteOpsDeniedEffectsText,
    bool RemoteOpsWorkspaceFileWritesEnabled,
    bool StartupWorkspaceEnabled,
    string StartupWorkspacePath,
    bool StartAtLogin,
    bool StartMinimized,
    bool ShowBrowserSurfacesOnStartup,
    bool HideBrowserSurfacesAfterStartup,
    bool ShowStatusOnStartup,
    string ObserverUrl,
    string WebViewUserDataDirectory,
    string EffectiveWebViewUserDataDirectory,
    bool KeepBrowserSurfacesVisibleDuringWorkers,
    bool RequireDomainWhitelist,
    bool AutoApproveWhitelistedNavigation,
    string AllowedDomainsText,
    bool RemoteOpsAuditEnabled,
    int McpAuditRetentionDays,
    int ActivityLogBufferSize,
    NodeSettingOverrides LaunchOverrides);
