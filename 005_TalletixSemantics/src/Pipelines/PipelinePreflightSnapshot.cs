using System.Text.Json;

namespace Talletix.Semantics.Pipelines;

/// <summary>One pipeline's stored preflight report, as a revision projects it.</summary>
public sealed record PipelinePreflightSnapshot(string PipelineId, JsonElement Report)
{
    /// <summary>Adds a problem under name when value is not a trimmed, non-empty id of at most 256 characters.</summary>
    public static void AddRequiredId(IDictionary<string, string[]> problems, string name, string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Trim() != value || value.Length > 256 || value.Any(char.IsControl))
            problems[name] = [name + " is required and bounded."];
    }
}
