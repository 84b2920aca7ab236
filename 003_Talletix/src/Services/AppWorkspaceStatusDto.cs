/*
 * Defines an immutable positional record that groups workspace, worker, notification, dashboard
 * and node fields into one value; only the first nine parameters are required, and every later one
 * defaults to null, false or zero, so callers can leave them out.
 */
using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace Talletix.Services;

/// <summary>
/// Two instances compare equal only when every field matches, and Errors and WorkerCountsByStatus
/// are compared by reference rather than by their contents.
/// </summary>
public sealed record AppWorkspaceStatusDto(
    DateTimeOffset GeneratedAt,
    bool WorkspaceOpen,
    string? WorkspaceName,
    string? WorkspacePath,
    string? ActiveWorkflowName,
    bool WorkersRunning,
    bool WorkersPaused,
    int RunningTaskCount,
    int UnreadNotificationCount,
    OperationalWorkflowRunSummary? ActiveRun = null,
    bool Degraded = false,
    IReadOnlyList<string>? Errors = null,
    long Version = 0,
    string? ApplicationVersion = null,
    DateTimeOffset? ApplicationStartedAt = null,
    string? DashboardBindAddress = null,
    int DashboardPort = 0,
    string? DashboardUrl = null,
    DashboardNodeIdentity? NodeIdentity = null,
    string? NodeId = null,
    string? NodeName = null,
    string? NodeRole = null,
    string? MachineName = null,
    IReadOnlyDictionary<string, int>? WorkerCountsByStatus = null,
    int WorkerRunningCount = 0,
    int WorkerPausedCount = 0,
    int WorkerFailedCount = 0,
    int WorkerIdleCount = 0,
    int WorkerStoppedCount = 0,
    int WorkerStalledCount = 0,
    string? ObserverUrl = null);
