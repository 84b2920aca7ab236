using System.Text.Json;

namespace Talletix.Data;

/// <summary>
/// One declared move. A field left out (or "*") matches any value; only a transition naming all
/// four fields can be drawn as a graph edge.
/// </summary>
public sealed record WorkflowLedgerSchemaTransition(string? FromStage, string? FromState, string? ToStage, string? ToState)
{
    public bool IsConcrete => FromStage is not null && FromState is not null && ToStage is not null && ToState is not null;

    public bool Matches(string fromStage, string fromState, string toStage, string toState)
        => Field(FromStage, fromStage) && Field(FromState, fromState) && Field(ToStage, toStage) && Field(ToState, toState);

    private static bool Field(string? pattern, string value) => pattern is null || string.Equals(pattern, value, StringComparison.Ordinal);
}

/// <summary>
/// When a run counts as done: every item in a success or failure state. An empty run succeeds only
/// when EmptyRunSucceeds; FailOnAnyFailure fails a drained run that has any failed item.
/// </summary>
public sealed record WorkflowRunCompletionPolicy(
    IReadOnlyList<string> SuccessStates,
    IReadOnlyList<string> FailureStates,
    bool EmptyRunSucceeds,
    bool FailOnAnyFailure)
{
    public bool IsSuccess(string state) => SuccessStates.Contains(state, StringComparer.Ordinal);

    public bool IsFailure(string state) => FailureStates.Contains(state, StringComparer.Ordinal);
}

/// <summary>
/// A workflow's <c>workflow-ledger.schema.json</c>:
/// <code>
/// { "initial": [ { "stage": "fetch", "state": "pending" } ],
///   "transitions": [ { "fromStage": "fetch", "fromState": "pending", "toStage": "fetch", "toState": "running" } ],
///   "runCompletion": { "successStates": ["completed"], "failureStates": ["dead"], "emptyRunSucceeds": true, "failOnAnyFailure": false } }
/// </code>
/// Without "initial" any creation is allowed; without "runCompletion" there is no policy.
/// </summary>
public sealed class WorkflowLedgerSchemaDefinition
{
    private readonly WorkflowRunCompletionPolicy? _runCompletion;

    private WorkflowLedgerSchemaDefinition(
        IReadOnlyList<WorkflowLedgerSchemaTransition>? initial,
        IReadOnlyList<WorkflowLedgerSchemaTransition> transitions,
        WorkflowRunCompletionPolicy? runCompletion)
    {
        Initial = initial;
        NormalizedTransitions = transitions;
        _runCompletion = runCompletion;
    }

    /// <summary>
    /// Allowed creation points, as transitions whose To fields name the stage and state; null allows any.
    /// </summary>
    public IReadOnlyList<WorkflowLedgerSchemaTransition>? Initial { get; }

    public IReadOnlyList<WorkflowLedgerSchemaTransition> NormalizedTransitions { get; }

    public WorkflowRunCompletionPolicy? GetRunCompletionPolicy() => _runCompletion;

    /// <summary>
    /// Staying on the same stage and state is always allowed.
    /// </summary>
    public bool AllowsTransition(string fromStage, string fromState, string toStage, string toState)
        => (string.Equals(fromStage, toStage, StringComparison.Ordinal) && string.Equals(fromState, toState, StringComparison.Ordinal))
           || NormalizedTransitions.Any(transition => transition.Matches(fromStage, fromState, toStage, toState));

    public bool AllowsCreation(string stage, string state)
        => Initial is null || Initial.Any(entry => entry.Matches("", "", stage, state));

    /// <summary>
    /// Throws JsonException or FormatException when the document is not a valid schema.
    /// </summary>
    public static WorkflowLedgerSchemaDefinition Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new FormatException("The schema must be a JSON object.");

        var transitions = new List<WorkflowLedgerSchemaTransition>();
        foreach (var entry in Array(root, "transitions"))
        {
            var transition = new WorkflowLedgerSchemaTransition(
                Text(entry, "fromStage"), Text(entry, "fromState"), Text(entry, "toStage"), Text(entry, "toState"));
            if (transition.ToStage is null && transition.ToState is null)
                throw new FormatException("Each transition must name toStage or toState.");
            transitions.Add(transition);
        }

        List<WorkflowLedgerSchemaTransition>? initial = null;
        if (root.TryGetProperty("initial", out _))
            initial = Array(root, "initial").Select(entry => new WorkflowLedgerSchemaTransition(null, null, Text(entry, "stage"), Text(entry, "state"))).ToList();

        WorkflowRunCompletionPolicy? runCompletion = null;
        if (root.TryGetProperty("runCompletion", out var completion))
        {
            if (completion.ValueKind != JsonValueKind.Object)
                throw new FormatException("runCompletion must be an object.");
            runCompletion = new WorkflowRunCompletionPolicy(
                Strings(completion, "successStates", ["completed"]),
                Strings(completion, "failureStates", ["dead", "failed", "cancelled"]),
                Bool(completion, "emptyRunSucceeds"),
                Bool(completion, "failOnAnyFailure"));
        }

        return new WorkflowLedgerSchemaDefinition(initial, transitions, runCompletion);
    }

    private static IEnumerable<JsonElement> Array(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var value))
            return [];
        if (value.ValueKind != JsonValueKind.Array || value.EnumerateArray().Any(entry => entry.ValueKind != JsonValueKind.Object))
            throw new FormatException($"{name} must be an array of objects.");
        return value.EnumerateArray().ToList();
    }

    private static string? Text(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
            return null;
        if (value.ValueKind != JsonValueKind.String)
            throw new FormatException($"{name} must be a string.");
        var text = value.GetString()!.Trim();
        return text.Length == 0 || text == "*" ? null : text;
    }

    private static IReadOnlyList<string> Strings(JsonElement parent, string name, string[] fallback)
    {
        if (!parent.TryGetProperty(name, out var value))
            return fallback;
        if (value.ValueKind != JsonValueKind.Array || value.EnumerateArray().Any(entry => entry.ValueKind != JsonValueKind.String))
            throw new FormatException($"{name} must be an array of strings.");
        return value.EnumerateArray().Select(entry => entry.GetString()!.Trim()).Where(entry => entry.Length > 0).ToList();
    }

    private static bool Bool(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && (value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : throw new FormatException($"{name} must be true or false."));
}

/// <summary>
/// Holds the parsed schema of each workflow (names compare case-insensitively) and checks ledger
/// moves against it. A workflow without a schema, or whose schema is invalid, is not checked.
/// </summary>
public sealed class WorkflowLedgerSchemaValidator : IWorkflowLedgerTransitionValidator, IWorkflowLedgerSchemaProvider
{
    private readonly Dictionary<string, WorkflowLedgerSchemaDefinition> _schemas = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _errors = new(StringComparer.OrdinalIgnoreCase);

    public static WorkflowLedgerSchemaValidator FromJsonByWorkflow(IReadOnlyDictionary<string, string> jsonByWorkflow)
    {
        ArgumentNullException.ThrowIfNull(jsonByWorkflow);
        var validator = new WorkflowLedgerSchemaValidator();
        foreach (var (workflowName, json) in jsonByWorkflow)
        {
            try
            {
                validator._schemas[workflowName] = WorkflowLedgerSchemaDefinition.Parse(json);
            }
            catch (Exception ex) when (ex is JsonException or FormatException)
            {
                validator._errors[workflowName] = ex.Message;
            }
        }
        return validator;
    }

    public bool TryGetSchema(string workflowName, out WorkflowLedgerSchemaDefinition schema)
        => _schemas.TryGetValue(workflowName ?? "", out schema!);

    public bool TryGetInvalidSchemaError(string workflowName, out string error)
        => _errors.TryGetValue(workflowName ?? "", out error!);

    public void ValidateCreation(string workflowName, string itemKey, string stage, string state)
    {
        if (TryGetSchema(workflowName, out var schema) && !schema.AllowsCreation(stage, state))
            throw new WorkflowLedgerValidationException(
                $"Workflow '{workflowName}' schema does not allow creating item '{itemKey}' at {stage}/{state}.");
    }

    public void ValidateTransition(WorkflowItem current, string toStage, string toState, string operation)
    {
        if (TryGetSchema(current.WorkflowName, out var schema)
            && !schema.AllowsTransition(current.Stage, current.State, toStage, toState))
            throw new WorkflowLedgerValidationException(
                $"Workflow '{current.WorkflowName}' schema does not allow {operation} of item '{current.ItemKey}' from {current.Stage}/{current.State} to {toStage}/{toState}.");
    }
}
