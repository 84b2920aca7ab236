/*
 * Speech-to-text built on Whisper.net, with microphone capture through NAudio WASAPI.
 * LoadModelAsync builds the factory and processor under a semaphore, and it must finish before
 * TranscribeAsync or ListenAsync, which throw while no processor exists. ListenAsync records for a
 * fixed time at 16 kHz, 16-bit mono into an in-memory WAV, passes it to TranscribeAsync and joins
 * the segment texts. TestMicrophoneAsync and ListenAsync both pick their device from
 * DefaultDeviceId and report peak levels through VolumeChanged. Dispose and DisposeAsync release
 * the processor, factory and semaphore, and only the first call of either does anything.
 */
using System.IO;
using System.Text;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Whisper.net;
using Talletix.Services;

namespace Talletix.Scripting;

public sealed class WhisperService : IWhisperService, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Lets only one LoadModelAsync call at a time replace the factory and processor.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    private WhisperFactory? _factory;
    private WhisperProcessor? _processor;
    private readonly IConsoleLogger? _logger;
    /// <summary>
    /// Cleared before each load and set again only after the processor builds successfully.
    /// </summary>
    private string? _loadedModelPath;
    private bool _disposed;

    public bool IsLoaded => _processor != null;
    public bool IsLoading { get; private set; }
    public string? LoadedModelPath => _loadedModelPath;
    /// <summary>
    /// A null or empty value selects the system default capture device.
    /// </summary>
    public string? DefaultDeviceId { get; set; }

    public event Action? LoadingStarted;
    public event Action? LoadingFinished;
    public event Action<float>? VolumeChanged;

    public WhisperService(IConsoleLogger? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// If the configured device cannot be opened, the error is logged and the default device is
    /// used instead.
    /// </summary>
    private WasapiCapture GetCaptureDevice()
    {
        if (string.IsNullOrEmpty(DefaultDeviceId))
            return new WasapiCapture();

        try
        {
            var enumerator = new MMDeviceEnumerator();
            var device = enumerator.GetDevice(DefaultDeviceId);
            return new WasapiCapture(device);
        }
        catch (Exception ex)
        {
            _logger?.Log("ERROR", $"[Whisper] Failed to open device {DefaultDeviceId}, falling back to default: {ex.Message}");
            return new WasapiCapture();
        }
    }

    /// <summary>
    /// Returns the peak absolute amplitude, from 0 to 1, of 16-bit little-endian PCM. Bytes 0x00,
    /// 0x40 make 16384, which gives 0.5, and -32768 gives 1.0.
    /// </summary>
    private float CalculateLevel(byte[] buffer, int bytesRecorded)
    {
        float max = 0;
        for (int i = 0; i < bytesRecorded; i += 2)
        {
            short sample = (short)((buffer[i + 1] << 8) | buffer[i]);
            float sample32 = Math.Abs(sample / 32768f);
            if (sample32 > max) max = sample32;
        }
        return max;
    }

    public IEnumerable<(string Id, string Name)> GetInputDevices()
    {
        try
        {
            var enumerator = new MMDeviceEnumerator();
            // ToList runs the enumeration inside the try, so device errors are caught here and an
            // empty sequence is returned instead.
            return enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                             .Select(d => (d.ID, d.FriendlyName))
                             .ToList();
        }
        catch (Exception ex)
        {
            _logger?.Log("ERROR", $"[Whisper] Failed to enumerate devices: {ex.Message}");
            return Enumerable.Empty<(string, string)>();
        }
    }

    public async Task TestMicrophoneAsync(TimeSpan duration, CancellationToken ct = default)
    {
        using var capture = GetCaptureDevice();
        // The format is set before StartRecording so the capture delivers 16 kHz mono 16-bit
        // samples, the layout CalculateLevel reads.
        capture.WaveFormat = new WaveFormat(16000, 16, 1);
        capture.DataAvailable += (s, e) =>
        {
            var level = CalculateLevel(e.Buffer, e.BytesRecorded);
            VolumeChanged?.Invoke(level);
        };

        capture.StartRecording();
        try
        {
            await Task.Delay(duration, ct);
        }
        finally
        {
            // Runs on cancellation as well, and the final level of 0 resets any meter listening to
            // VolumeChanged.
            capture.StopRecording();
            VolumeChanged?.Invoke(0);
        }
    }

    public async Task LoadModelAsync(string modelPath, CancellationToken ct = default)
    {
        // A fast path that skips the lock. The check is repeated under the lock because another
        // caller may have loaded the same path while this one waited.
        if (_loadedModelPath == modelPath && IsLoaded)
            return;

        await _lock.WaitAsync(ct);
        try
        {
            if (_loadedModelPath == modelPath && IsLoaded)
                return;

            IsLoading = true;
            LoadingStarted?.Invoke();
            _logger?.Log("INFO", $"[Whisper] Loading model: {Path.GetFileName(modelPath)}...");

            // Old instances are released and cleared before the new load; if FromPath or Build
            // throws, no model is left loaded.
            _processor?.Dispose();
            _processor = null;
            _factory?.Dispose();
            _factory = null;
            _loadedModelPath = null;

            _factory = WhisperFactory.FromPath(modelPath);
            // Thread count is half the logical processors, but at least one: 8 gives 4 and 1 gives
            // 1.
            _processor = _factory.CreateBuilder()
                .WithLanguage("auto")
                .WithThreads(Math.Max(1, Environment.ProcessorCount / 2))
                .Build();

            _loadedModelPath = modelPath;
            _logger?.Log("INFO", "[Whisper] Model loaded successfully (CPU-optimized)");
        }
        catch (Exception ex)
        {
            _logger?.Log("ERROR", $"[Whisper] Failed to load model: {ex.Message}");
            // Rethrown after logging; the finally block still clears IsLoading, raises
            // LoadingFinished and releases the lock.
            throw;
        }
        finally
        {
            IsLoading = false;
            LoadingFinished?.Invoke();
            _lock.Release();
        }
    }

    public async Task<IEnumerable<WhisperResult>> TranscribeAsync(Stream audioStream, CancellationToken ct = default)
    {
        if (_processor == null)
            throw new InvalidOperationException("Whisper model is not loaded. Call LoadModelAsync first.");

        var results = new List<WhisperResult>();

        // Every segment is collected before returning, with each segment's text trimmed.
        await foreach (var segment in _processor.ProcessAsync(audioStream, ct))
        {
            results.Add(new WhisperResult(
                Text: segment.Text.Trim(),
                Probability: segment.Probability,
                Start: segment.Start,
                End: segment.End
            ));
        }

        return results;
    }

    public async Task<string> ListenAsync(TimeSpan duration, CancellationToken ct = default)
    {
        if (_processor == null)
            throw new InvalidOperationException("Whisper model is not loaded. Call LoadModelAsync first.");

        _logger?.Log("INFO", $"[Whisper] Recording for {duration.TotalSeconds} seconds...");

        // Record audio using NAudio
        byte[] audioData;
        // The same format is used for capture and for the WAV header, so the written data matches
        // what the header declares.
        var waveFormat = new WaveFormat(16000, 16, 1);

        using (var capture = GetCaptureDevice())
        {
            capture.WaveFormat = waveFormat;

            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new WaveFileWriter(memoryStream, waveFormat))
                {
                    // Each captured buffer is appended to the WAV and also reported as a level.
                    capture.DataAvailable += (s, e) =>
                    {
                        writer.Write(e.Buffer, 0, e.BytesRecorded);
                        var level = CalculateLevel(e.Buffer, e.BytesRecorded);
                        VolumeChanged?.Invoke(level);
                    };

                    capture.StartRecording();
                    await Task.Delay(duration, ct);
                    capture.StopRecording();

                    // Waits until capture has really stopped, so no DataAvailable callback can
                    // write after the writer is flushed and disposed.
                    while (capture.CaptureState != CaptureState.Stopped)
                        await Task.Delay(10, ct);

                    await writer.FlushAsync(ct);
                }

                // Read only after the writer's using block has ended, so the writer has finished
                // the WAV data.
                audioData = memoryStream.ToArray();
            }
        }

        // Transcribe the recorded WAV data
        using var readStream = new MemoryStream(audioData);
        var results = await TranscribeAsync(readStream, ct);

        var sb = new StringBuilder();
        // Segment texts are joined with spaces and trimmed, so no segments gives an empty string.
        foreach (var result in results)
            sb.Append(result.Text).Append(' ');

        var fullText = sb.ToString().Trim();
        _logger?.Log("INFO", $"[Whisper] Transcription: \"{fullText}\"");
        return fullText;
    }

    public void Dispose()
    {
        // The flag is shared with DisposeAsync, so a second disposal of either kind returns at
        // once.
        if (_disposed) return;
        _disposed = true;

        // A failure here is logged and swallowed so the factory and lock are still released.
        try { _processor?.Dispose(); }
        catch (Exception ex)
        {
            _logger?.Log("ERROR", $"[Whisper] Synchronous dispose failed: {ex.Message}");
        }

        _factory?.Dispose();
        _lock.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        if (_processor != null)
        {
            try
            {
                await _processor.DisposeAsync();
            }
            catch (Exception ex)
            {
                _logger?.Log("ERROR", $"[Whisper] Async dispose failed: {ex.Message}");
            }
        }

        _factory?.Dispose();
        _lock.Dispose();
    }
}
