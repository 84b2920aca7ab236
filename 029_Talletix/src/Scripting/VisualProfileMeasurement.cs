/*
 * Turns a captured PNG screenshot into a versioned visual profile, and compares two such profiles.
 * CreateResult checks the PNG header against fixed size limits, decodes the image with OpenCV and
 * converts it to grayscale. It then measures luminance, entropy, near-white and edge statistics,
 * and computes a 72-byte Marr-Hildreth hash for the whole image and optionally for each cell of a
 * 3x3 grid. Compare first collects compatibility diagnostics covering version, algorithm, capture
 * geometry and tile shape. Only when none are found does it report bit distances between
 * signatures and right-minus-left metric differences.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;

using OpenCvSharp;
using OpenCvSharp.ImgHash;

namespace Talletix.Scripting;

internal static class VisualProfileMeasurement
{
    public const int ContractVersion = 1;
    public const string Algorithm = "opencv.marr-hildreth.v1";
    public const int MarrSignatureBytes = 72;
    public const float MarrAlpha = 2f;
    public const float MarrScale = 1f;
    public const int TileColumns = 3;
    public const int TileRows = 3;
    /// <summary>
    /// A pixel counts as near-white at gray value 248 or above.
    /// </summary>
    private const byte NearWhiteMinimum = 248;
    /// <summary>
    /// Two neighbouring pixels count as an edge when their absolute difference is at least 24.
    /// </summary>
    private const byte EdgeDifferenceMinimum = 24;
    private const int MaxCapturedPngBytes = 16777216;
    private const int MaxCaptureWidth = 3840;
    private const int MaxCaptureHeight = 2160;
    /// <summary>
    /// Equals 3840 * 2160, so an image at both the maximum width and the maximum height just fits;
    /// the value also fits in an int for CreateLimits.
    /// </summary>
    private const long MaxCapturePixels = 8294400;

    /// <summary>
    /// The standard eight-byte PNG file signature, compared against the start of the buffer.
    /// </summary>
    private static readonly byte[] PngSignature =
    [
        0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A
    ];

    public static VisualProfileResult CreateResult(
        byte[] pngBuffer,
        int pngLength,
        VisualProfileCapture capture,
        bool includeTiles,
        Action verifyNavigation,
        System.Threading.CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pngBuffer);
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(verifyNavigation);
        if (pngLength <= 0 || pngLength > MaxCapturedPngBytes)
            throw new InvalidOperationException("Visual profile capture produced an invalid PNG byte count.");

        // Only the first pngLength bytes are treated as the image; any bytes after them in the
        // buffer are ignored.
        Span<byte> encoded = pngBuffer.AsSpan(0, pngLength);
        // Header dimensions are checked before decoding, so an oversized image is rejected before
        // OpenCV allocates pixels for it.
        var (width, height) = ReadAndValidatePngDimensions(encoded);
        cancellationToken.ThrowIfCancellationRequested();
        // The caller's check runs after header validation and again after all measurements; an
        // exception from it stops the result from being built.
        verifyNavigation();

        using var decoded = Cv2.ImDecode(encoded, ImreadModes.Unchanged);
        if (decoded.Empty())
            throw new InvalidOperationException("OpenCV could not decode the visual profile PNG capture.");
        // The decoded size must pass the same limits and match the header exactly.
        ValidateDecodedDimensions(decoded.Width, decoded.Height, width, height);

        using var gray = ConvertToGrayscale(decoded);
        VisualProfileMetrics metrics = MeasureMetrics(gray);
        string fullSignature = ComputeSignature(gray);
        // Without tiles the list is empty and the signature records 0 columns and 0 rows, which
        // Compare uses to skip tile distances.
        IReadOnlyList<string> tiles = includeTiles ? ComputeTileSignatures(gray) : [];
        cancellationToken.ThrowIfCancellationRequested();
        verifyNavigation();

        return new VisualProfileResult(
            ContractVersion,
            Algorithm,
            CreateLimits(),
            capture with { CapturedWidth = decoded.Width, CapturedHeight = decoded.Height },
            metrics,
            new VisualProfileSignature(
                fullSignature,
                includeTiles ? TileColumns : 0,
                includeTiles ? TileRows : 0,
                tiles));
    }

    public static VisualProfileComparisonResult Compare(VisualProfileResult left, VisualProfileResult right)
    {
        VisualProfileContractValidator.Validate(left, nameof(left));
        VisualProfileContractValidator.Validate(right, nameof(right));

        // Any diagnostic makes the profiles non-comparable, and every distance and delta is then
        // returned as null.
        IReadOnlyList<string> diagnostics = GetCompatibilityDiagnostics(left, right);
        if (diagnostics.Count > 0)
        {
            return new VisualProfileComparisonResult(
                ContractVersion,
                Algorithm,
                Comparable: false,
                FullDistance: null,
                TileMedianDistance: null,
                TileP75Distance: null,
                TileMaxDistance: null,
                MetricDeltas: null,
                Diagnostics: diagnostics);
        }

        // Hamming distance over the 72 signature bytes, so it ranges from 0 for identical hashes
        // to 576.
        int distance = SignatureDistance(left.Signature.Full, right.Signature.Full);
        int? tileMedian = null;
        int? tileP75 = null;
        int? tileMax = null;
        if (left.Signature.Tiles.Count > 0)
        {
            // Zip pairs tiles by index and stops at the shorter list; the tile shape has already
            // been checked by the diagnostics.
            int[] tileDistances = left.Signature.Tiles
                .Zip(right.Signature.Tiles, SignatureDistance)
                .OrderBy(static value => value)
                .ToArray();
            // For nine sorted distances the median uses rank ceil(4.5) = 5, so the fifth value,
            // and P75 uses rank ceil(6.75) = 7, so the seventh value.
            tileMedian = NearestRankPercentile(tileDistances, 0.50);
            tileP75 = NearestRankPercentile(tileDistances, 0.75);
            tileMax = tileDistances[^1];
        }

        return new VisualProfileComparisonResult(
            ContractVersion,
            Algorithm,
            Comparable: true,
            distance,
            tileMedian,
            tileP75,
            tileMax,
            new VisualProfileMetricDeltas(
                right.Metrics.MeanLuminance - left.Metrics.MeanLuminance,
                right.Metrics.LuminanceDeviation - left.Metrics.LuminanceDeviation,
                right.Metrics.Entropy - left.Metrics.Entropy,
                right.Metrics.NearWhiteRatio - left.Metrics.NearWhiteRatio,
                right.Metrics.EdgeDensity - left.Metrics.EdgeDensity),
            Diagnostics: []);
    }

    /// <summary>
    /// Reports the byte, width, height and pixel caps that ValidateDimensions and CreateResult
    /// enforce.
    /// </summary>
    public static VisualProfileLimits CreateLimits() => new(
        MaxCapturedPngBytes,
        MaxCaptureWidth,
        MaxCaptureHeight,
        (int)MaxCapturePixels,
        2);

    public static string CreateViewportKey(int width, int height, double deviceScaleFactor, double visualScale) =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"{width}x{height}@{deviceScaleFactor.ToString("R", CultureInfo.InvariantCulture)}:{visualScale.ToString("R", CultureInfo.InvariantCulture)}");

    private static (int width, int height) ReadAndValidatePngDimensions(ReadOnlySpan<byte> encoded)
    {
        // A PNG starts with the 8-byte signature and a 4-byte chunk length, then the chunk type
        // IHDR at offset 12, then big-endian width and height at offsets 16 and 20, so 24 bytes
        // are the minimum.
        if (encoded.Length < 24 ||
            !encoded[..8].SequenceEqual(PngSignature) ||
            !encoded.Slice(12, 4).SequenceEqual("IHDR"u8))
        {
            throw new InvalidOperationException("Visual profile capture is not a supported PNG image.");
        }

        int width = BinaryPrimitives.ReadInt32BigEndian(encoded.Slice(16, 4));
        int height = BinaryPrimitives.ReadInt32BigEndian(encoded.Slice(20, 4));
        ValidateDimensions(width, height);
        return (width, height);
    }

    private static void ValidateDecodedDimensions(int width, int height, int headerWidth, int headerHeight)
    {
        ValidateDimensions(width, height);
        if (width != headerWidth || height != headerHeight)
            throw new InvalidOperationException("Decoded visual profile dimensions do not match the PNG header.");
    }

    private static void ValidateDimensions(int width, int height)
    {
        // The product is taken in long so it cannot overflow; 3840 x 2160 = 8294400 passes
        // exactly.
        if (width <= 0 || width > MaxCaptureWidth ||
            height <= 0 || height > MaxCaptureHeight ||
            (long)width * height > MaxCapturePixels)
        {
            throw new InvalidOperationException("Visual profile capture dimensions exceed the host limits.");
        }
    }

    private static Mat ConvertToGrayscale(Mat decoded)
    {
        Mat gray = new();
        // ImreadModes.Unchanged keeps any alpha channel, so one, three or four channels are
        // accepted; gray is disposed on the error path because it is never returned.
        switch (decoded.Channels())
        {
            case 1:
                // A copy is taken so the returned Mat is separate from decoded, which the caller
                // disposes.
                decoded.CopyTo(gray);
                break;
            case 3:
                Cv2.CvtColor(decoded, gray, ColorConversionCodes.BGR2GRAY);
                break;
            case 4:
                Cv2.CvtColor(decoded, gray, ColorConversionCodes.BGRA2GRAY);
                break;
            default:
                gray.Dispose();
                throw new InvalidOperationException("Visual profile capture has an unsupported pixel format.");
        }

        return gray;
    }

    private static VisualProfileMetrics MeasureMetrics(Mat gray)
    {
        Cv2.MeanStdDev(gray, out Scalar mean, out Scalar stddev);
        long pixels = checked((long)gray.Width * gray.Height);
        using Mat histogram = new();
        // 256 bins over [0, 256) give each gray level its own bin, and OpenCV stores the counts as
        // floats.
        Cv2.CalcHist([gray], [0], null, histogram, 1, [256], [new Rangef(0, 256)], accumulate: false);

        double entropy = 0;
        for (int index = 0; index < 256; index++)
        {
            float count = histogram.At<float>(index);
            if (count <= 0) continue;
            // Shannon entropy in bits, between 0 and 8; an image that is half black and half white
            // gives 1.
            double probability = count / pixels;
            entropy -= probability * Math.Log2(probability);
        }

        using Mat nearWhite = new();
        // Binary thresholding keeps only values strictly above 247, so gray values 248 to 255
        // become 255 and are counted.
        Cv2.Threshold(gray, nearWhite, NearWhiteMinimum - 1, 255, ThresholdTypes.Binary);
        double nearWhiteRatio = (double)Cv2.CountNonZero(nearWhite) / pixels;

        long edgeCount = 0;
        long edgeCandidates = 0;
        // Two views offset by one column pair every pixel with its right neighbour; a 3x2 image
        // gives 2 * 2 = 4 horizontal pairs and 3 * 1 = 3 vertical pairs.
        if (gray.Width > 1)
        {
            using Mat left = new(gray, new Rect(0, 0, gray.Width - 1, gray.Height));
            using Mat right = new(gray, new Rect(1, 0, gray.Width - 1, gray.Height));
            edgeCount += CountDifferencesAtLeast(left, right, EdgeDifferenceMinimum);
            edgeCandidates += (long)(gray.Width - 1) * gray.Height;
        }

        if (gray.Height > 1)
        {
            using Mat upper = new(gray, new Rect(0, 0, gray.Width, gray.Height - 1));
            using Mat lower = new(gray, new Rect(0, 1, gray.Width, gray.Height - 1));
            edgeCount += CountDifferencesAtLeast(upper, lower, EdgeDifferenceMinimum);
            edgeCandidates += (long)gray.Width * (gray.Height - 1);
        }

        // A 1x1 image has no neighbour pairs, so its density is reported as 0.
        double edgeDensity = edgeCandidates == 0 ? 0 : (double)edgeCount / edgeCandidates;
        return new VisualProfileMetrics(
            EnsureFinite(mean.Val0, "mean"),
            EnsureFinite(stddev.Val0, "deviation"),
            EnsureFinite(entropy, "entropy"),
            EnsureFinite(nearWhiteRatio, "nearWhiteRatio"),
            EnsureFinite(edgeDensity, "edgeCount"));
    }

    private static int CountDifferencesAtLeast(Mat first, Mat second, byte minimum)
    {
        using Mat delta = new();
        using Mat flagged = new();
        Cv2.Absdiff(first, second, delta);
        // The threshold is minimum - 1 because Binary keeps only values strictly above it, so
        // differences equal to minimum are still flagged.
        Cv2.Threshold(delta, flagged, minimum - 1, 255, ThresholdTypes.Binary);
        return Cv2.CountNonZero(flagged);
    }

    private static string ComputeSignature(Mat gray)
    {
        using var hash = MarrHildrethHash.Create(MarrAlpha, MarrScale);
        using Mat output = new();
        hash.Compute(gray, output);
        // The hash must be exactly 72 bytes and stored in one continuous block, because
        // Marshal.Copy reads it as a single run from Data.
        if (checked((int)(output.Total() * output.ElemSize())) != MarrSignatureBytes || !output.IsContinuous())
            throw new InvalidOperationException($"OpenCV returned an unexpected Marr-Hildreth signature length; expected {MarrSignatureBytes} bytes.");

        var bytes = new byte[MarrSignatureBytes];
        System.Runtime.InteropServices.Marshal.Copy(output.Data, bytes, 0, bytes.Length);
        // The "base64:" prefix marks the encoding of the stored signature.
        return "base64:" + Convert.ToBase64String(bytes);
    }

    private static IReadOnlyList<string> ComputeTileSignatures(Mat gray)
    {
        var tiles = new string[TileColumns * TileRows];
        int index = 0;
        for (int row = 0; row < TileRows; row++)
        {
            // Integer division places the boundaries; a height of 100 gives rows 0-33, 33-66 and
            // 66-100. Each bottom equals the next y, so the tiles cover the image without gaps or
            // overlap.
            int y = row * gray.Height / TileRows;
            int bottom = (row + 1) * gray.Height / TileRows;
            for (int column = 0; column < TileColumns; column++)
            {
                int x = column * gray.Width / TileColumns;
                int right = (column + 1) * gray.Width / TileColumns;
                using Mat tile = new(gray, new Rect(x, y, right - x, bottom - y));
                tiles[index++] = ComputeSignature(tile);
            }
        }

        return tiles;
    }

    private static IReadOnlyList<string> GetCompatibilityDiagnostics(
        VisualProfileResult left,
        VisualProfileResult right)
    {
        var diagnostics = new List<string>(7);
        // Each failing check adds its own code, so several can be reported together; two profiles
        // that are both at version 2 give only unsupported_version.
        if (left.Version != right.Version) diagnostics.Add("version_mismatch");
        if (left.Version != ContractVersion ||
            right.Version != ContractVersion)
        {
            diagnostics.Add("unsupported_version");
        }

        if (!string.Equals(left.Algorithm, right.Algorithm, StringComparison.Ordinal))
            diagnostics.Add("algorithm_mismatch");
        if (!string.Equals(left.Algorithm, Algorithm, StringComparison.Ordinal) ||
            !string.Equals(right.Algorithm, Algorithm, StringComparison.Ordinal))
        {
            diagnostics.Add("unsupported_algorithm");
        }

        if (left.Capture.ConfiguredViewportWidth != right.Capture.ConfiguredViewportWidth ||
            left.Capture.ConfiguredViewportHeight != right.Capture.ConfiguredViewportHeight)
        {
            diagnostics.Add("configured_viewport_mismatch");
        }

        if (left.Capture.CapturedWidth != right.Capture.CapturedWidth ||
            left.Capture.CapturedHeight != right.Capture.CapturedHeight)
        {
            diagnostics.Add("captured_dimensions_mismatch");
        }

        // Scale factors are compared with exact floating-point equality.
        if (left.Capture.DeviceScaleFactor != right.Capture.DeviceScaleFactor)
            diagnostics.Add("device_scale_factor_mismatch");
        if (left.Capture.VisualScale != right.Capture.VisualScale)
            diagnostics.Add("visual_scale_mismatch");
        if (left.Signature.TileColumns != right.Signature.TileColumns ||
            left.Signature.TileRows != right.Signature.TileRows)
        {
            diagnostics.Add("tile_shape_mismatch");
        }

        return diagnostics;
    }

    private static int SignatureDistance(string left, string right)
    {
        byte[] leftBytes = VisualProfileContractValidator.DecodeSignature(left);
        byte[] rightBytes = VisualProfileContractValidator.DecodeSignature(right);
        int distance = 0;
        for (int index = 0; index < leftBytes.Length; index++)
            distance += BitOperations.PopCount((uint)(leftBytes[index] ^ rightBytes[index]));
        return distance;
    }

    private static int NearestRankPercentile(IReadOnlyList<int> sorted, double percentile)
    {
        if (sorted.Count == 0) throw new ArgumentException("A percentile requires at least one value.", nameof(sorted));
        // Math.Max keeps the rank at least 1, so a percentile of 0 still returns the smallest
        // value.
        int rank = Math.Max(1, (int)Math.Ceiling(percentile * sorted.Count));
        return sorted[rank - 1];
    }

    private static double EnsureFinite(double value, string field)
    {
        // NaN and infinity are rejected, so every metric in a result is a finite number.
        if (!double.IsFinite(value)) throw new InvalidOperationException($"Visual profile metric '{field}' is not finite.");
        return value;
    }
}
