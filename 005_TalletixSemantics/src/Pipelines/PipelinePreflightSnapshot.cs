namespace Talletix.Semantics.Pipelines;

/// <summary>Shared checks of stored pipeline preflight snapshots.</summary>
public static class PipelinePreflightSnapshot
{
    /// <summary>Adds a problem under name when value is not a trimmed, non-empty id of at most 256 characters.</summary>
    public static void AddRequiredId(IDictionary<string, string[]> problems, string name, string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Trim() != value || value.Length > 256 || value.Any(char.IsControl))
            problems[name] = [name + " is required and bounded."];
    }
}
