/*
 * Immutable record of a focus area's stages, queues, status counts and actions, with computed
 * one-line summaries of scope and actions.
 */
namespace Talletix.Services;

public sealed record WorkflowOperationFocusAreaState(
    string Id,
    string Title,
    string Description,
    IReadOnlyList<string> Stages,
    IReadOnlyList<string> Queues,
    int PendingCount,
    int RunningCount,
    int CompletedCount,
    int ProblemCount,
    IReadOnlyList<WorkflowOperationActionState> Actions)
{
    public string ScopeText
    {
        get
        {
            var scopes = new List<string>();
            if (Stages.Count > 0)
                scopes.Add("stages: " + string.Join(", ", Stages));
            if (Queues.Count > 0)
                scopes.Add("queues: " + string.Join(", ", Queues));

            // Empty lists are skipped, e.g. Stages [a, b] with no Queues gives "stages: a, b";
            // neither gives "".
            return scopes.Count == 0 ? "" : string.Join("; ", scopes);
        }
    }

    /// <summary>
    /// Joins action titles with commas, or gives "" when there are none.
    /// </summary>
    public string ActionsText => Actions.Count == 0 ? "" : string.Join(", ", Actions.Select(action => action.Title));
}
