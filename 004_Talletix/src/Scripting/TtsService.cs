using System;
using System.Linq;
using System.Speech.Synthesis;
using System.Threading.Tasks;

namespace Talletix.Scripting;

/// <summary>
/// Windows built-in TTS implementation using System.Speech.Synthesis.
/// </summary>
public sealed class TtsService : ITtsService, IDisposable
{
    private readonly SpeechSynthesizer _synth = new();
    private TaskCompletionSource<bool>? _speakTcs;
    private Prompt? _speakPrompt;
    private bool _disposed;

    public string? DefaultVoice { get; set; }
    public int DefaultRate { get; set; } = 0;

    public TtsService()
    {
        // A single handler completes the task of the current prompt; completions of earlier
        // prompts are ignored.
        _synth.SpeakCompleted += (_, e) =>
        {
            if (!ReferenceEquals(e.Prompt, _speakPrompt))
                return;
            if (e.Cancelled)
                _speakTcs?.TrySetCanceled();
            else if (e.Error != null)
                _speakTcs?.TrySetException(e.Error);
            else
                _speakTcs?.TrySetResult(true);
        };
    }

    /// <summary>
    /// Speak the given text using the installed Windows voices.
    /// Cancels any currently playing speech.
    /// </summary>
    public async Task SpeakAsync(string text, string? voice = null, int? rate = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return;

        // The previous call's await is ended here, before _speakTcs is replaced; its late
        // SpeakCompleted event is ignored.
        _speakTcs?.TrySetCanceled();
        _synth.SpeakAsyncCancelAll();

        var useVoice = voice ?? DefaultVoice;
        if (useVoice != null)
            _synth.SelectVoice(useVoice);

        _synth.Rate = rate ?? DefaultRate;

        var tcs = new TaskCompletionSource<bool>();
        _speakTcs = tcs;
        _speakPrompt = _synth.SpeakAsync(text);
        try
        {
            // Errors from the synthesizer are rethrown here; only cancellation is swallowed.
            await tcs.Task;
        }
        catch (TaskCanceledException)
        {
            // Ignore, canceled by next call
        }
    }

    /// <summary>Script calls speak without waiting; the interface's rate 0 is the normal rate.</summary>
    void ITtsService.Speak(string text, string? voice, int rate) => _ = SpeakAsync(text, voice, rate);

    IReadOnlyList<string> ITtsService.GetVoices() => GetVoices();

    /// <summary>
    /// Returns the names of all enabled TTS voices installed on the system.
    /// </summary>
    public string[] GetVoices()
    {
        return _synth.GetInstalledVoices()
            .Where(v => v.Enabled)
            .Select(v => v.VoiceInfo.Name)
            .ToArray();
    }

    /// <summary>
    /// Manually cancel any playing speech.
    /// </summary>
    public void Stop()
    {
        _synth.SpeakAsyncCancelAll();
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            _synth.SpeakAsyncCancelAll();
            _synth.Dispose();
            _disposed = true;
        }
    }
}
