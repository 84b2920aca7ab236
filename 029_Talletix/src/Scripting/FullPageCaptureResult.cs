namespace Talletix.Scripting;

/// <summary>
/// The outcome of a full-page capture. Success is set only once a whole image is in ImageData;
/// otherwise Error or WasCancelled tells why not. Sizes are in device pixels.
/// </summary>
public sealed class FullPageCaptureResult
{
    public bool Success { get; set; }
    public byte[]? ImageData { get; set; }
    public string? Error { get; set; }
    public bool WasCancelled { get; set; }
    public bool WasTruncated { get; set; }
    public int CaptureSteps { get; set; }
    public int CapturedWidth { get; set; }
    public int CapturedHeight { get; set; }
    public int OriginalViewportWidth { get; set; }
    public int OriginalViewportHeight { get; set; }
}
