namespace Talletix.Scripting;

/// <summary>Text copy and paste for scripts.</summary>
public interface IClipboardService
{
    void SetText(string text);
    string? GetText();
}

/// <summary>A clipboard kept in memory, for hosts without a system clipboard.</summary>
public sealed class NullClipboardService : IClipboardService
{
    public static NullClipboardService Instance { get; } = new();
    private string? _text;
    public void SetText(string text) => _text = text;
    public string? GetText() => _text;
}

public static class ScriptClipboardHelpers
{
    /// <summary>Copies the outer HTML of the first element matching the CSS selector.</summary>
    public static void CopyElementHtml(IClipboardService clipboard, ScriptContext ctx, string? selector)
    {
        var script = $"(() => {{ const el = document.querySelector({System.Text.Json.JsonSerializer.Serialize(selector ?? "")}); return el ? el.outerHTML : ''; }})()";
        var json = ctx.ScriptExecutor.ExecuteScriptAsync(script).GetAwaiter().GetResult();
        var html = json.StartsWith('"') ? System.Text.Json.JsonSerializer.Deserialize<string>(json) : json;
        if (string.IsNullOrEmpty(html)) throw new InvalidOperationException($"No element matches '{selector}'.");
        clipboard.SetText(html!);
    }
}

/// <summary>Text to speech.</summary>
public interface ITtsService
{
    void Speak(string text, string? voice = null, int rate = 0);
    IReadOnlyList<string> GetVoices();
    void Stop();
}

/// <summary>Speech to text (Whisper).</summary>
public interface IWhisperService
{
    bool IsMicrophoneAvailable { get; }
    string LoadModel(string path);
    string Listen(int seconds);
    string TranscribeFile(string path);
}
