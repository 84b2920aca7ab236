namespace Talletix.Panels;

/// <summary>The outcome of one vision analysis of the page, as LLM Insight lists it.</summary>
public sealed class LlmAnalysisResult
{
    public string Model { get; init; } = "";
    public string Prompt { get; init; } = "";
    public string? Response { get; init; }
    public TimeSpan Duration { get; init; }
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    public bool Success { get; init; }
    public string? Error { get; init; }
}
