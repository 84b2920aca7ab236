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
    private bool _disposed;

    public string? DefaultVoice { get; set; }
    public int DefaultRate { get; set; } = 0;

    public TtsService()
    {
        // A single handler completes whichever task is current; a cancelled utterance cancels its
        // own awaiting caller.
        _synth.SpeakCompleted += (_, e) =>
        {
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

        // Cancelling first raises SpeakCompleted with Cancelled for the previous call, ending its
        // await before _speakTcs is replaced.
        _synth.SpeakAsyncCancelAll();

        var useVoice = voice ?? DefaultVoice;
        if (useVoice != null)
            _synth.SelectVoice(useVoice);

        _synth.Rate = rate ?? DefaultRate;

        _speakTcs = new TaskCompletionSource<bool>();
        _synth.SpeakAsync(text);
        try
        {
            // Errors from the synthesizer are rethrown here; only cancellation is swallowed.
            await _speakTcs.Task;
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
