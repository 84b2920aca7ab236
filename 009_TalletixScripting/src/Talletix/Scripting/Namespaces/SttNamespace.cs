using System.ComponentModel;

namespace Talletix.Scripting.Namespaces;

/// <summary>g.stt: speech to text through the host's Whisper service (feature local.stt).</summary>
[ScriptNamespace("stt", "Speech to text with a Whisper model (feature local.stt).")]
public sealed class SttNamespace(ScriptContext ctx)
{
    private IWhisperService Stt => ctx.Stt ?? throw new InvalidOperationException("STT service not available. Feature 'local.stt' is unavailable.");

    /// <summary>The service is checked before the path, as in Janet.</summary>
    [Description("Loads the Whisper model file at modelPath.")]
    public void loadModel(string? modelPath = null)
    {
        var stt = Stt;
        stt.LoadModelAsync(modelPath ?? throw new InvalidOperationException("loadModel requires a model path")).GetAwaiter().GetResult();
        if (!stt.IsLoaded)
            throw new InvalidOperationException("Failed to load Whisper model");
    }

    /// <summary>As in Janet, the duration may come first or second; a number second wins, and the default is 5 seconds.</summary>
    [Description("Records from the microphone for the given seconds (default 5) and returns the text, or null when nothing was heard.")]
    public string? listen(object? seconds = null, double? duration = null)
    {
        var stt = Stt;
        if (!stt.GetInputDevices().Any())
            throw new InvalidOperationException("No microphone device available");
        var text = stt.ListenAsync(TimeSpan.FromSeconds(duration ?? seconds as double? ?? 5), ctx.CancellationToken).GetAwaiter().GetResult();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    [Description("Transcribes an audio file; returns its text, or null when there is none.")]
    public string? transcribeFile(string? filePath = null)
    {
        var stt = Stt;
        using var audio = File.OpenRead(filePath!);
        var text = string.Join(" ", stt.TranscribeAsync(audio, ctx.CancellationToken).GetAwaiter().GetResult().Select(r => r.Text)).Trim();
        return text.Length > 0 ? text : null;
    }
}
