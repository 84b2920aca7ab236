namespace Talletix.Services;

/// <summary>Small shared rules for building workflow operation and control-room state.</summary>
internal static class WorkflowOperationStateRules
{
    private static readonly string[] RunningStates = ["running", "processing", "claimed", "leased"];

    /// <summary>Trimmed text, or null for null, empty or whitespace.</summary>
    public static string? TrimToNull(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Case-insensitive match of value against any of the candidates; null matches none.</summary>
    public static bool EqualsAny(string? value, params string[] candidates)
        => value is not null && candidates.Any(candidate => string.Equals(value, candidate, StringComparison.OrdinalIgnoreCase));

    /// <summary>A ledger item state that means work is in progress on the item.</summary>
    public static bool IsRunningState(string? state) => EqualsAny(state, RunningStates);

    /// <summary>Sort rank for attention severities: Error first, then Warning, then everything else.</summary>
    public static int AttentionSeverityRank(string? severity)
        => EqualsAny(severity, "Error") ? 0 : EqualsAny(severity, "Warning") ? 1 : 2;
}
