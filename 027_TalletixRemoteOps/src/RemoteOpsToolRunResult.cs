using Talletix.Services;

namespace Talletix.RemoteOps;

/// <summary>
/// Outcome of <c>RemoteOpsApi.RunTool(...)</c>. <para>When <see cref="Awaited"/> is
/// <c>true</c>, <see cref="Task"/> is the final terminal snapshot (the tool's
/// result in <see cref="Talletix.Services.RemoteOpsTaskManager.GetTaskSnapshot"/>'s
/// <c>Result</c>). When <c>false</c>, it's the running snapshot obtained
/// immediately and the caller is expected to poll via <c>RemoteOpsApi.GetTask(taskId)</c>.</para>
/// </summary>
public sealed record RemoteOpsToolRunResult(
      string                        ToolName
    , string                        TaskId
    , bool                          Awaited
    , RemoteOpsTaskSnapshot         Task
    , RemoteOpsToolTrustEvaluation  Trust     // the per-execution trust verdict
);
