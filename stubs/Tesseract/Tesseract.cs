// Stand-in for the Tesseract OCR wrapper (charlesw/tesseract): the engine checks its language data
// and reads images, but the native recognizer is not part of the stand-in, so Process reports that.
namespace Tesseract;

public enum EngineMode { TesseractOnly, LstmOnly, TesseractAndLstm, Default }

public class TesseractException(string message) : Exception(message);

/// <summary>An image read from PNG, BMP or JPEG bytes (only its size is decoded).</summary>
public sealed class Pix : IDisposable
{
    public int Width { get; }
    public int Height { get; }
    public byte[] Data { get; }

    Pix(byte[] data, int width, int height) { Data = data; Width = width; Height = height; }

    public static Pix LoadFromMemory(byte[] bytes)
    {
        if (bytes.Length >= 24 && bytes[0] == 0x89 && bytes[1] == (byte)'P' && bytes[2] == (byte)'N' && bytes[3] == (byte)'G')
            return new Pix(bytes, BigEndian(bytes, 16), BigEndian(bytes, 20));
        if (bytes.Length >= 26 && bytes[0] == (byte)'B' && bytes[1] == (byte)'M')
            return new Pix(bytes, BitConverter.ToInt32(bytes, 18), Math.Abs(BitConverter.ToInt32(bytes, 22)));
        if (bytes.Length >= 4 && bytes[0] == 0xFF && bytes[1] == 0xD8)
        {
            // Walk the JPEG segments up to the first start-of-frame marker.
            for (var i = 2; i + 9 < bytes.Length;)
            {
                if (bytes[i] != 0xFF) break;
                var marker = bytes[i + 1];
                var length = (bytes[i + 2] << 8) | bytes[i + 3];
                if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                    return new Pix(bytes, (bytes[i + 7] << 8) | bytes[i + 8], (bytes[i + 5] << 8) | bytes[i + 6]);
                i += 2 + length;
            }
        }
        throw new IOException("Failed to load image from memory: unsupported or damaged image data.");
    }

    static int BigEndian(byte[] b, int i) => (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];

    public void Dispose() { }
}

/// <summary>The result of recognising one image.</summary>
public sealed class Page : IDisposable
{
    readonly string _text;
    readonly float _confidence;

    internal Page(string text, float confidence) { _text = text; _confidence = confidence; }

    public string GetText() => _text;
    public float GetMeanConfidence() => _confidence;
    public void Dispose() { }
}

public sealed class TesseractEngine : IDisposable
{
    public string DataPath { get; }
    public string Language { get; }
    public EngineMode Mode { get; }

    public TesseractEngine(string datapath, string language, EngineMode engineMode)
    {
        // Like the native engine, every language of "eng+jpn" needs its traineddata file.
        foreach (var lang in language.Split('+'))
        {
            if (!File.Exists(Path.Combine(datapath, lang + ".traineddata")))
                throw new TesseractException($"Failed to initialise tesseract engine: no data for language '{lang}' in {datapath}.");
        }
        DataPath = datapath;
        Language = language;
        Mode = engineMode;
    }

    public Page Process(Pix image)
    {
        if (image.Width <= 0 || image.Height <= 0)
            throw new TesseractException("Image has no pixels.");
        throw new TesseractException("Text recognition needs the native Tesseract engine, which this stand-in does not include.");
    }

    public void Dispose() { }
}
