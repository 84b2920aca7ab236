/*
 * Runs Tesseract text recognition on in-memory images, first downloading any missing language data
 * into a tessdata folder beside the application. Each call checks that every '+'-joined language
 * has its traineddata file. It then takes a one-slot semaphore and rebuilds the shared engine when
 * the requested language string differs from the last one. Recognition itself runs on a pool
 * thread.
 */
using System.IO;
using System.Net.Http;
using Tesseract;

namespace Talletix.Scripting;

public class OcrService : IOcrService, IDisposable
{
    private static readonly HttpClient _httpClient = new();
    private readonly string _tessdataPath;
    private TesseractEngine? _engine;
    private bool _disposed;
    /// <summary>
    /// Holds the language string the engine was built with; it is compared whole, so "jpn+eng"
    /// after "eng+jpn" rebuilds the engine.
    /// </summary>
    private string _currentLanguage = "";
    private readonly SemaphoreSlim _engineLock = new(1, 1);

    public OcrService()
    {
        // Ensure the tessdata directory exists
        var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        _tessdataPath = Path.Combine(baseDirectory, "tessdata");
        Directory.CreateDirectory(_tessdataPath);
    }

    public async Task<OcrResult> PerformOcrAsync(byte[] imageData, string lang)
    {
        // This runs before the lock is taken, so a failed download throws before any engine state
        // changes.
        await EnsureLanguageDataAsync(lang);

        await _engineLock.WaitAsync();
        try
        {
            // Switching languages disposes the old engine first, so calls that alternate languages
            // pay for engine construction every time.
            if (_engine == null || _currentLanguage != lang)
            {
                _engine?.Dispose();
                _engine = new TesseractEngine(_tessdataPath, lang, EngineMode.TesseractAndLstm);
                _currentLanguage = lang;
            }

            // Recognition runs on a pool thread using the shared engine, so overlapping calls
            // take turns on one engine instance.
            var engine = _engine;
            return await Task.Run(() =>
            {
                using var pix = Pix.LoadFromMemory(imageData);
                using var page = engine.Process(pix);
                // Mean confidence is scaled to a percentage; for example, 0.87 becomes 87.
                return new OcrResult
                {
                    Text = page.GetText().Trim(),
                    Confidence = page.GetMeanConfidence() * 100
                };
            });
        }
        finally
        {
            // The lock is released only after recognition completes, so another call cannot swap
            // the engine in the middle of recognition.
            _engineLock.Release();
        }
    }

    /// <summary>Script calls name no language for English.</summary>
    Task<OcrResult> IOcrService.RecognizeAsync(byte[] image, string? lang) => PerformOcrAsync(image, lang ?? "eng");

    private async Task EnsureLanguageDataAsync(string lang)
    {
        // Handle multi-language codes like "eng+jpn"
        var languages = lang.Split('+');

        foreach (var language in languages)
        {
            // For example, "eng+jpn" checks eng.traineddata and then jpn.traineddata; a file that
            // already exists is reused as-is.
            var trainedDataFile = Path.Combine(_tessdataPath, $"{language}.traineddata");

            if (!File.Exists(trainedDataFile))
            {
                // Download from tessdata_fast repository
                var url =
                    $"https://github.com/tesseract-ocr/tessdata_fast/raw/main/{language}.traineddata";

                try
                {
                    var data = await _httpClient.GetByteArrayAsync(url);
                    await File.WriteAllBytesAsync(trainedDataFile, data);
                }
                catch (HttpRequestException ex)
                {
                    // Only HTTP failures are wrapped here; errors from writing the file propagate
                    // unchanged.
                    throw new InvalidOperationException(
                        $"Failed to download language data for '{language}'. Check the language code is valid. Error: {ex.Message}"
                    );
                }
            }
        }
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            _engine?.Dispose();
            _disposed = true;
        }
    }
}
