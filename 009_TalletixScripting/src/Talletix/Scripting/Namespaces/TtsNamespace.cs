/*
 * Exposes text to speech as g.tts, with every function fetching the context's TTS service per call
 * and failing with a feature-unavailable message when the host has none.
 */
using System.ComponentModel;

namespace Talletix.Scripting.Namespaces;

/// <summary>g.tts: text to speech through the host's ITtsService (feature local.tts).</summary>
[ScriptNamespace("tts", "Text to speech (feature local.tts).")]
public sealed class TtsNamespace(ScriptContext ctx)
{
    /// <summary>
    /// Read on each access rather than in the constructor, so ScriptApi can build this namespace
    /// even on hosts without TTS, and only calls to it fail.
    /// </summary>
    private ITtsService Tts => ctx.Tts ?? throw new InvalidOperationException("TTS service not available. Feature 'local.tts' is unavailable.");

    /// <summary>The service is checked before the text, as in Janet.</summary>
    [Description("Speaks the text, in the named voice and at the rate given (0 is normal); returns true.")]
    public bool speak(string? text = null, string? voice = null, int rate = 0)
    {
        var tts = Tts;
        tts.Speak(text ?? throw new InvalidOperationException("Usage: (g.tts.speak \"text\" [opts])"), voice, rate);
        return true;
    }

    [Description("Returns the names of the installed voices.")]
    public IReadOnlyList<string> getVoices() => Tts.GetVoices();

    [Description("Stops speaking; returns true.")]
    public bool stop()
    {
        Tts.Stop();
        return true;
    }
}
