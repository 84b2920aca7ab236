namespace Talletix.Scripting;

/// <summary>
/// Outcome of a navigation: what was asked for, what was observed while it ran, and where it ended.
/// </summary>
public sealed class NavigationOperationResult
{
    public int Version { get; init; } = 1;
    public bool Success { get; init; }
    public string? Error { get; init; }
    public string? RequestedUrl { get; init; }
    public string? FinalUrl { get; init; }
    public string? NavigationId { get; init; }
    public bool Started { get; init; }
    public bool CompletionObserved { get; init; }
    public bool ContentLoadingObserved { get; init; }
    public bool NavigationSucceeded { get; init; }
    public int? StatusCode { get; init; }
    public string? StatusSource { get; init; }
    public string? WebErrorStatus { get; init; }
    public bool RedirectDetected { get; init; }
    public bool MetaRefresh { get; init; }
}

/// <summary>Optional human-like pacing applied around a navigation.</summary>
public sealed class StealthOptions
{
    public bool Enabled { get; set; }
    public int MinDelayMs { get; set; }
    public int MaxDelayMs { get; set; }
}

/// <summary>A screen region of a tab to read text from; an empty region means the whole view.</summary>
public sealed class OcrOptions
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string? Lang { get; set; }
    public string? BrowserTabId { get; set; }
}

public sealed class OcrResult
{
    public string? Text { get; init; }
    public float Confidence { get; init; }
}

/// <summary>Text recognition over a captured image.</summary>
public interface IOcrService
{
    Task<OcrResult> RecognizeAsync(byte[] image, string? lang = null);
}
