namespace Talletix.Scripting;

/// <summary>
/// What the services know about a task beyond its script: the event pattern that triggered it and
/// the workflow ledger item a queue worker is processing.
/// </summary>
public sealed partial class ScriptTask
{
    public string? TriggerPattern { get; set; }
    public string? RunId { get; set; }
    public string? LedgerItemId { get; set; }
    public string? WorkflowStage { get; set; }
    public string? WorkflowState { get; set; }
}
