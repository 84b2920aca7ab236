/*
 * Holds workspace state: open flag, name, path and optional active workflow.
 */
namespace Talletix.RemoteOps;

public sealed record RemoteOpsWorkflowControlRoomWorkspace(
    bool Open,
    string Name,
    string Path,
    string? ActiveWorkflowName);
