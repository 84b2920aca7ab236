/*
 * Records microphone audio as 16 kHz, 16-bit mono WAV into memory. After recording stops, it sends
 * the whole clip to Whisper and raises the joined text as one event. StartListening opens the
 * device and hooks two capture events: each data chunk is written and measured for peak level, and
 * the capture's stop event runs FinalizeAndTranscribe. StopListening only asks the capture to
 * stop, and transcription runs later from that event. Clips that are tiny, near silent or
 * transcribed as blank end with a warning or nothing instead of the recognized event.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Talletix.Services;
using Talletix.Models;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Talletix.Scripting;

/// <summary>
/// Service to capture voice input and transcribe it using Whisper.
/// Focuses on quality by recording first and transcribing after.
/// </summary>
public sealed class VoiceCommandService : IDisposable
{
    private readonly IWhisperService _whisper;
    private readonly NotificationService? _notifications;
    private WasapiCapture? _capture;
    private MemoryStream? _recordingBuffer;
    private WaveFileWriter? _waveWriter;
    private bool _disposed;

    public event Action<string>? SpeechRecognized;
    public event Action? RecordingStarted;
    public event Action? RecordingStopped;
    public event Action<float>? VolumeChanged;
    public bool IsListening { get; private set; }
    public IConsoleLogger? Logger { get; set; }

    public VoiceCommandService(IWhisperService whisper, NotificationService? notifications = null)
    {
        _whisper = whisper;
        _notifications = notifications;
    }

    public void StartListening()
    {
        if (IsListening) return;

        try
        {
            // The peak is reset for each recording, since the silence check reads the loudest
            // chunk seen since this start.
            _maxVolumeRecorded = 0;
            _recordingBuffer = new MemoryStream();
            var format = new WaveFormat(16000, 16, 1);


            _capture = GetCaptureDevice();

            _capture.WaveFormat = format;
            _waveWriter = new WaveFileWriter(_recordingBuffer, format);

            _capture.DataAvailable += (s, e) =>
            {
                _waveWriter?.Write(e.Buffer, 0, e.BytesRecorded);
                var level = CalculateLevel(e.Buffer, e.BytesRecorded);
                if (level > _maxVolumeRecorded) _maxVolumeRecorded = level;
                VolumeChanged?.Invoke(level);
            };

            // Transcription is triggered here rather than in StopListening, so it runs after the
            // capture has delivered its last data.
            _capture.RecordingStopped += async (s, e) => await FinalizeAndTranscribe();

            _capture.StartRecording();
            IsListening = true;

            Logger?.Log("INFO", "[Voice] Recording started (Whisper)...");
            RecordingStarted?.Invoke();
        }
        catch (Exception ex)
        {
            Logger?.Log("ERROR", $"[Voice] Failed to start: {ex.Message}");
            // On failure, any half-built capture, writer or buffer is disposed so a later start
            // begins from scratch. IsListening stays false.
            Cleanup();
        }
    }

    private WasapiCapture GetCaptureDevice()
    {
        // A missing or empty device id, or any failure to open that device, falls back to the
        // default capture device.
        var deviceId = _whisper.DefaultDeviceId;
        if (string.IsNullOrEmpty(deviceId))
            return new WasapiCapture();

        try
        {
            var enumerator = new MMDeviceEnumerator();
            var device = enumerator.GetDevice(deviceId);
            return new WasapiCapture(device);
        }
        catch
        {
            return new WasapiCapture();
        }
    }

    private float _maxVolumeRecorded = 0;

    private float CalculateLevel(byte[] buffer, int bytesRecorded)
    {
        float max = 0;
        // Reads samples as 16-bit little-endian byte pairs and returns the largest magnitude
        // scaled to 0..1. For example, bytes 0x00 0x40 give sample 16384, which yields 0.5.
        for (int i = 0; i < bytesRecorded; i += 2)
        {
            short sample = (short)((buffer[i + 1] << 8) | buffer[i]);
            float sampleFloat = Math.Abs(sample / 32768f);
            if (sampleFloat > max) max = sampleFloat;
        }
        return max;
    }

    public void StopListening()
    {
        if (!IsListening || _capture == null) return;

        _capture.StopRecording();
        IsListening = false;
        Logger?.Log("INFO", "[Voice] Recording stopped, transcribing...");
        RecordingStopped?.Invoke();
    }

    private async Task FinalizeAndTranscribe()
    {
        try
        {
            if (_waveWriter != null && _recordingBuffer != null)
            {
                // Flush brings the WAV header up to date before the bytes are copied. The copy
                // must be taken before Cleanup disposes the stream.
                _waveWriter.Flush();
                var audioData = _recordingBuffer.ToArray();

                // Cleanup capture writer
                Cleanup();

                // Under 1000 bytes is roughly 30 ms of audio at 32000 bytes a second, and such a
                // clip is dropped without any message.
                if (audioData.Length < 1000) // Too small
                {
                    return;
                }

                // A peak below 0.01 of full scale across the whole recording counts as silence,
                // and Whisper is never called.
                if (_maxVolumeRecorded < 0.01f) // Silence
                {
                    Logger?.Log("WARN", "[Voice] No audio detected during recording.");
                    _notifications?.Add(NotificationType.Warning, "No audio detected", "Is your microphone muted or correctly selected in Settings?");
                    return;
                }

                using var audioStream = new MemoryStream(audioData);
                var results = await _whisper.TranscribeAsync(audioStream);
                var transcription = string.Join(" ", results.Select(r => r.Text)).Trim();

                // Whisper's blank-audio marker anywhere in the joined text is treated the same as
                // empty output.
                if (string.IsNullOrWhiteSpace(transcription) || transcription.Contains("[BLANK_AUDIO]"))
                {
                    Logger?.Log("WARN", "[Voice] Transcription was blank.");
                    _notifications?.Add(NotificationType.Warning, "We didn't hear anything", "Please check your microphone selection in Settings.");
                    return;
                }

                Logger?.Log("INFO", $"[Voice] Whisper Recognized: \"{transcription}\"");
                SpeechRecognized?.Invoke(transcription);
            }
        }
        catch (Exception ex)
        {
            // Errors are only logged and no event is raised, so listeners get nothing for a failed
            // clip.
            Logger?.Log("ERROR", $"[Voice] Transcription failed: {ex.Message}");
        }
    }

    private void Cleanup()
    {
        _capture?.Dispose();
        _capture = null;

        _waveWriter?.Dispose();
        _waveWriter = null;

        _recordingBuffer?.Dispose();
        _recordingBuffer = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Cleanup();
    }
}
