/*
 * Checks a visual profile result and throws ArgumentException, or ArgumentNullException for a
 * missing part, at the first rule it breaks. The rules are a positive version, a non-blank
 * algorithm name of at most 64 characters, limits and capture values within fixed caps, and a
 * viewport key equal to one recomputed from the capture. Metrics must be bounded, and there must
 * be a full signature plus either no tiles or a 3-by-3 grid, each decoding to 72 bytes. Nothing is
 * returned or changed.
 */
namespace Talletix.Scripting;

internal static class VisualProfileContractValidator {
    /// <summary>
    /// The prefix base64: is 7 characters and the remaining 96 base64 characters encode 96 / 4 × 3
    /// = 72 bytes, the length DecodeSignature then requires.
    /// </summary>
    private const int EncodedSignatureLength = 103;

    public static void Validate(VisualProfileResult profile, string parameterName) {
        ArgumentNullException.ThrowIfNull(profile, parameterName);
        if (profile.Version <= 0) {
            throw new ArgumentException("Visual profile contract version is invalid.", parameterName);
        }
        if (string.IsNullOrWhiteSpace(profile.Algorithm) || profile.Algorithm.Length > 64) {
            throw new ArgumentException("Visual profile algorithm is invalid.", parameterName);
        }

        ValidateLimits(profile.Limits, parameterName);
        ValidateCapture(profile.Capture, parameterName);
        ValidateMetrics(profile.Metrics, parameterName);
        // The decoded bytes are discarded here; the call only serves to throw when the full
        // signature is malformed.
        DecodeSignature(profile.Signature.Full);
        // Exactly two shapes are accepted: no tiles with both counts zero, or 3 columns, 3 rows
        // and 9 tile strings; 3 by 3 with 8 tiles, or 0 by 0 with one tile, fails.
        var untiled = profile.Signature.TileColumns == 0 && profile.Signature.TileRows == 0 && profile.Signature.Tiles.Count == 0;
        var tiled = profile.Signature.TileColumns == 3
            && profile.Signature.TileRows == 3
            && profile.Signature.Tiles.Count == 9;
        if (!untiled && !tiled) {
            throw new ArgumentException("Visual profile tile shape is invalid.", parameterName);
        }
        foreach (var tile in profile.Signature.Tiles) {
            DecodeSignature(tile);
        }
    }

    private static void ValidateLimits(VisualProfileLimits limits, string parameterName) {
        ArgumentNullException.ThrowIfNull(limits, parameterName);
        // The pixel cap 8294400 equals 3840 × 2160, the same width and height caps applied to
        // captures; the compressed cap is 16777216 bytes and native analysis concurrency may only
        // be 1 or 2.
        if (limits.MaxCompressedBytes <= 0
            || limits.MaxCompressedBytes > 16777216
            || limits.MaxCaptureWidth <= 0
            || limits.MaxCaptureWidth > 3840
            || limits.MaxCaptureHeight <= 0
            || limits.MaxCaptureHeight > 2160
            || limits.MaxCapturePixels <= 0
            || limits.MaxCapturePixels > 8294400
            || limits.NativeAnalysisConcurrency <= 0
            || limits.NativeAnalysisConcurrency > 2) {
            throw new ArgumentException("Visual profile limits are invalid.", parameterName);
        }
    }

    /// <summary>
    /// Requires the exact length and the case-sensitive prefix before decoding; its exceptions name
    /// value rather than the caller's parameter.
    /// </summary>
    public static byte[] DecodeSignature(string value) {
        if (value is not null && value.Length == EncodedSignatureLength && value.StartsWith("base64:", StringComparison.Ordinal)) {
            byte[] bytes;
            try {
                bytes = Convert.FromBase64String(value[7..]);
            } catch (FormatException ex) {
                throw new ArgumentException("Visual profile signature encoding is invalid.", nameof(value), ex);
            }

            // The byte count is still checked because padding shortens the result: 96 characters
            // ending in == decode to 70 bytes.
            return bytes.Length == 72
                ? bytes
                : throw new ArgumentException("Visual profile signature length is invalid.", nameof(value));
        }

        throw new ArgumentException("Visual profile signature encoding is invalid.", nameof(value));
    }

    private static void ValidateCapture(VisualProfileCapture capture, string parameterName) {
        ArgumentNullException.ThrowIfNull(capture, parameterName);
        // The capture's navigation id and configured viewport are run through the same
        // VisualProfileOptions.Validate rules an options object gets.
        var contractOptions = new VisualProfileOptions {
            ExpectedNavigationId = capture.NavigationId,
            ExpectedViewportWidth = capture.ConfiguredViewportWidth,
            ExpectedViewportHeight = capture.ConfiguredViewportHeight
        };
        contractOptions.Validate();
        if (!capture.ContentLoadingObserved) {
            throw new ArgumentException("Visual profile has no matching ContentLoading observation.", parameterName);
        }
        // The product is taken as long so the area comparison cannot overflow int.
        if (capture.CapturedWidth <= 0
            || capture.CapturedWidth > 3840
            || capture.CapturedHeight <= 0
            || capture.CapturedHeight > 2160
            || (long)capture.CapturedWidth * capture.CapturedHeight > 8294400L) {
            throw new ArgumentException("Visual profile capture dimensions are invalid.", parameterName);
        }
        // IsFinite is checked because a NaN scale would pass the <= 0 test, as every comparison
        // with NaN is false.
        if (!double.IsFinite(capture.DeviceScaleFactor)
            || capture.DeviceScaleFactor <= 0
            || !double.IsFinite(capture.VisualScale)
            || capture.VisualScale <= 0) {
            throw new ArgumentException("Visual profile capture scales are invalid.", parameterName);
        }
        // The key is rebuilt from the configured viewport and both scales and must equal the
        // stored key ordinally, so a key that disagrees with the capture's own values is rejected.
        var expectedKey = VisualProfileMeasurement.CreateViewportKey(
            capture.ConfiguredViewportWidth,
            capture.ConfiguredViewportHeight,
            capture.DeviceScaleFactor,
            capture.VisualScale);
        if (!string.Equals(expectedKey, capture.ViewportKey, StringComparison.Ordinal)) {
            throw new ArgumentException("Visual profile viewport key is inconsistent.", parameterName);
        }
    }

    private static void ValidateMetrics(VisualProfileMetrics metrics, string parameterName) {
        ArgumentNullException.ThrowIfNull(metrics, parameterName);
        // All bounds are inclusive: luminance and its deviation lie in 0..255, entropy in 0..8,
        // and the two ratios in 0..1; NaN or infinity in any of them fails.
        var luminanceOutOfRange = !double.IsFinite(metrics.MeanLuminance)
            || metrics.MeanLuminance is < 0 or > byte.MaxValue;
        var deviationOutOfRange = !double.IsFinite(metrics.LuminanceDeviation)
            || metrics.LuminanceDeviation is < 0 or > byte.MaxValue;
        var entropyOutOfRange = !double.IsFinite(metrics.Entropy)
            || metrics.Entropy is < 0 or > 8;
        var whiteRatioOutOfRange = !double.IsFinite(metrics.NearWhiteRatio)
            || metrics.NearWhiteRatio is < 0 or > 1;
        var densityOutOfRange = !double.IsFinite(metrics.EdgeDensity)
            || metrics.EdgeDensity is < 0 or > 1;
        if (luminanceOutOfRange
            || deviationOutOfRange
            || entropyOutOfRange
            || whiteRatioOutOfRange
            || densityOutOfRange) {
            throw new ArgumentException("Visual profile metrics are invalid.", parameterName);
        }
    }
}
