using System;
using System.Collections.Generic;
using Talletix.Scripting;
using Talletix.Services;

namespace Talletix.RemoteOps;

/// <summary>
/// Caller-specific Remote Ops capability and policy snapshot.
/// </summary>
public sealed record RemoteOpsCapabilitiesResult(
    bool RemoteOpsEnabled,
    int RemoteOpsSchemaVersion,
    string RemoteOpsProtocolVersion,
    string ApplicationVersion,
    DateTimeOffset ApplicationStartedAt,
    TalletixHostInfo Host,
    string HostMode,
    IReadOnlyCollection<string> HostCapabilities,
    IReadOnlyList<ScriptLanguageEngineCapability> ScriptEngines,
    IReadOnlyList<ScriptIntegrationCapability> ScriptIntegrations,
    IReadOnlyList<RemoteOpsMethodCapability> Methods,
    RemoteOpsLimits Limits,
    RemoteOpsPolicySnapshot Policy,
    RemoteOpsToolTrustPosture ToolTrust,
    RemoteOpsSecurityCapabilities Security);
