namespace Talletix.Data;

/// <summary>
/// The run-scoped lifecycle actions a pipeline execution control preview or execute request may name.
/// </summary>
public static class PipelineExecutionControlActions
{
    public const string Pause = "pause";
    public const string Resume = "resume";
    public const string Cancel = "cancel";
    public const string Retry = "retry";
    public const string Reconcile = "reconcile";

    public static readonly IReadOnlyList<string> All = [Pause, Resume, Cancel, Retry, Reconcile];
}
