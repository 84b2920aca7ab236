namespace Talletix.Scripting;

/// <summary>
/// Text recognition where this host has no OCR engine: every call fails with the reason. The
/// desktop app registers its own OcrService after the shared runtime registration.
/// </summary>
public sealed class UnavailableOcrService : IOcrService
{
    public Task<OcrResult> RecognizeAsync(byte[] image, string? lang = null)
        => Task.FromException<OcrResult>(new InvalidOperationException("OCR is not available in this host."));
}

/// <summary>Text to speech where this host has no speech engine: no voices, speaking fails.</summary>
public sealed class UnavailableTtsService : ITtsService
{
    public void Speak(string text, string? voice = null, int rate = 0)
        => throw new InvalidOperationException("Text to speech is not available in this host.");

    public IReadOnlyList<string> GetVoices() => [];

    public void Stop()
    {
    }
}

/// <summary>Speech to text where this host has no Whisper runtime or microphone: no devices, every load, listen or transcription fails.</summary>
public sealed class UnavailableWhisperService : IWhisperService
{
    public bool IsLoaded => false;
    public string? DefaultDeviceId { get; set; }
    public IEnumerable<(string Id, string Name)> GetInputDevices() => [];
    public Task LoadModelAsync(string modelPath, CancellationToken ct = default) => Task.FromException(Unavailable());
    public Task<IEnumerable<WhisperResult>> TranscribeAsync(Stream audioStream, CancellationToken ct = default) => Task.FromException<IEnumerable<WhisperResult>>(Unavailable());
    public Task<string> ListenAsync(TimeSpan duration, CancellationToken ct = default) => Task.FromException<string>(Unavailable());

    private static InvalidOperationException Unavailable() => new("Speech to text is not available in this host.");
}
