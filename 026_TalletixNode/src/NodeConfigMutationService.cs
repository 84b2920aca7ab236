/*
 * Declares two immutable records: one carries the settings to save as flat values, and the other
 * carries back the outcome of that save.
 */
namespace Talletix.Node;

using System.Collections.Generic;

/// <summary>
/// A positional record, so every setting is a required constructor argument and two requests with
/// equal values compare equal; the port, retention days and buffer size are plain ints with no
/// range checks here.
/// </summary>
public sealed record NodeSettingsSaveRequest(
    string NodeName,
    string NodeRole,
    bool RemoteOpsEnabled,
    string RemoteOpsBindAddress,
    int RemoteOpsPort,
    string RemoteOpsPolicyMode,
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
    bool KeepBrowserSurfacesVisibleDuringWorkers,
    bool RequireDomainWhitelist,
    bool AutoApproveWhitelistedNavigation,
    string AllowedDomainsText,
    bool RemoteOpsAuditEnabled,
    int McpAuditRetentionDays,
    int ActivityLogBufferSize);

/// <summary>
/// Errors is exposed read-only; Success and RestartRequired are independent flags, and nothing in
/// the record ties them to each other or to Errors being empty.
/// </summary>
public sealed record NodeSettingsSaveResult(
    bool Success,
    IReadOnlyList<string> Errors,
    bool RestartRequired);
