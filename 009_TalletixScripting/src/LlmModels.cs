namespace Talletix.Scripting;

/// <summary>
/// One completed (or failed) LLM request, as raised by ILlmProvider.RequestCompleted.
/// </summary>
public sealed class LlmRequestInfo
{
    public string RequestId { get; set; } = "";
    public string Model { get; set; } = "";
    public string Prompt { get; set; } = "";
    public string? Response { get; set; }
    public DateTime Timestamp { get; set; }
    public string Source { get; set; } = "unknown";
    public bool HasImage { get; set; }
    public TimeSpan Duration { get; set; }
    public bool Success { get; set; }
    public string? Error { get; set; }
    public int PromptTokens { get; set; }
    public int ResponseTokens { get; set; }

    /// <summary>
    /// Response tokens per second of request time; 0 when no time was measured.
    /// </summary>
    public double TokensPerSecond => Duration.TotalSeconds > 0 ? ResponseTokens / Duration.TotalSeconds : 0;

    /// <summary>
    /// Rough estimate of about four characters per token, rounded up; null or empty text is 0.
    /// </summary>
    public static int EstimateTokens(string? text) => string.IsNullOrEmpty(text) ? 0 : (text.Length + 3) / 4;
}

/// <summary>
/// A locally installed model as listed by a provider's catalog.
/// </summary>
public sealed class LlmModelInfo
{
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public string Digest { get; set; } = "";
    public DateTime ModifiedAt { get; set; }
}

/// <summary>
/// One progress report of a model pull.
/// </summary>
public sealed class LlmModelPullProgress
{
    public string Status { get; set; } = "";
    public double PercentComplete { get; set; }
    public long Completed { get; set; }
    public long Total { get; set; }
}

/// <summary>
/// Typed generation controls; a null field leaves the provider's default.
/// </summary>
public sealed class LlmGenerationOptions
{
    public double? Temperature { get; init; }
    public int? ContextTokens { get; init; }
    public int? MaxOutputTokens { get; init; }
}
