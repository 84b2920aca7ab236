/*
 * Immutable positional record bundling one point-in-time reading of a node's identity, workspace,
 * remote operations, worker activity and health.
 */
using System;

namespace Talletix.Node;

/// <summary>
/// Value equality across all parameters means identical readings compare equal; counts are
/// unchecked ints, so nothing here rejects negatives.
/// </summary>
public sealed record NodeStatusSnapshot(
    string NodeName,
    string NodeRole,
    string MachineName,
    string Version,
    DateTimeOffset ApplicationStartedAt,
    Talletix.Services.TalletixHostMode HostMode,
    string WorkspaceName,
    string WorkspacePath,
    string ActiveWorkflowName,
    bool RemoteOpsEnabled,
    bool RemoteOpsRunning,
    string RemoteOpsUrl,
    bool WorkersRunning,
    bool WorkersPaused,
    int RunningTaskCount,
    int WorkerPoolCount,
    int ActiveWorkerCount,
    int ActiveRunOneCount,
    int InFlightItemCount,
    int ActiveRemoteViewSessionCount,
    bool BrowserSurfacesVisible,
    bool Degraded,
    string LastError);
