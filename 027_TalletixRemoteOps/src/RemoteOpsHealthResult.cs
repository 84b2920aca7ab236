using System;
using System.Collections.Generic;
using Talletix.Services;

namespace Talletix.RemoteOps;

/// <summary>
/// Authenticated Remote Ops liveness summary.
/// </summary>
public sealed record RemoteOpsHealthResult(
    bool Ok,
    DateTimeOffset GeneratedAt,
    bool RemoteOpsEnabled,
    int RemoteOpsSchemaVersion,
    string RemoteOpsProtocolVersion,
    string ApplicationVersion,
    DateTimeOffset ApplicationStartedAt,
    TalletixHostInfo Host,
    string HostMode,
    IReadOnlyCollection<string> HostCapabilities,
    DashboardNodeIdentity NodeIdentity,
    string NodeId,
    string NodeName,
    string NodeRole,
    string MachineName);
