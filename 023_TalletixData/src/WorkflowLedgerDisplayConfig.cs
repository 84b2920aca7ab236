/*
 * Turns each workflow's display JSON into two lists of outcome paths and keeps them by workflow
 * name. FromJsonByWorkflow parses every entry once and stores either the configuration or the
 * parse error message, so one bad file does not stop the others from loading. Lookups then only
 * read those two dictionaries and never parse again.
 */
using System.Text.Json;

namespace Talletix.Data;

/// <summary>
/// A workflow's <c>workflow-ledger.display.json</c>:
/// <c>{ "outcome": { "reasonPaths": ["lastErrorType", "metadata.reason"], "cohortPaths": ["itemType"] } }</c>.
/// The paths group a run's outcomes in reconciliation.
/// </summary>
public sealed record WorkflowLedgerDisplayConfiguration(
    IReadOnlyList<string> OutcomeReasonPaths,
    IReadOnlyList<string> OutcomeCohortPaths)
{
    public static WorkflowLedgerDisplayConfiguration Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new FormatException("The display config must be a JSON object.");
        // A missing outcome section is valid and yields two empty lists.
        if (!document.RootElement.TryGetProperty("outcome", out var outcome))
            return new([], []);
        if (outcome.ValueKind != JsonValueKind.Object)
            throw new FormatException("outcome must be an object.");
        return new(Paths(outcome, "reasonPaths"), Paths(outcome, "cohortPaths"));
    }

    private static IReadOnlyList<string> Paths(JsonElement outcome, string name)
    {
        if (!outcome.TryGetProperty(name, out var value))
            return [];
        // The whole array is checked before any value is taken, so the 3 in ["a", 3] rejects the
        // list instead of being dropped.
        if (value.ValueKind != JsonValueKind.Array || value.EnumerateArray().Any(entry => entry.ValueKind != JsonValueKind.String))
            throw new FormatException($"outcome.{name} must be an array of strings.");
        return value.EnumerateArray().Select(entry => entry.GetString()!).ToList();
    }
}

/// <summary>
/// Per-workflow display configs, names compared case-insensitively; invalid files keep their
/// error instead of a config.
/// </summary>
public sealed class WorkflowLedgerDisplayConfigProvider : IWorkflowLedgerDisplayConfigProvider
{
    /// <summary>
    /// Names differing only in case share one slot, so the later of two such input names overwrites
    /// the earlier one.
    /// </summary>
    private readonly Dictionary<string, WorkflowLedgerDisplayConfiguration> _configs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _errors = new(StringComparer.OrdinalIgnoreCase);

    public static WorkflowLedgerDisplayConfigProvider Empty { get; } = new();

    public static WorkflowLedgerDisplayConfigProvider FromJsonByWorkflow(IReadOnlyDictionary<string, string> jsonByWorkflow)
    {
        ArgumentNullException.ThrowIfNull(jsonByWorkflow);
        var provider = new WorkflowLedgerDisplayConfigProvider();
        foreach (var (workflowName, json) in jsonByWorkflow)
        {
            try
            {
                // Malformed JSON surfaces as JsonException from JsonDocument.Parse and shape
                // errors as FormatException from Parse; other exceptions are not caught.
                provider._configs[workflowName] = WorkflowLedgerDisplayConfiguration.Parse(json);
            }
            catch (Exception ex) when (ex is JsonException or FormatException)
            {
                provider._errors[workflowName] = ex.Message;
            }
        }
        return provider;
    }

    /// <summary>
    /// A null name is looked up as the empty string instead of throwing.
    /// </summary>
    public bool TryGetConfig(string workflowName, out WorkflowLedgerDisplayConfiguration config)
        => _configs.TryGetValue(workflowName ?? "", out config!);

    public bool TryGetInvalidConfigError(string workflowName, out string error)
        => _errors.TryGetValue(workflowName ?? "", out error!);
}
