/*
 * Defines the settings for a visual profile request, plus record shapes for its limits, capture
 * details, image metrics and signature. VisualProfileOptions holds hard caps and a Validate method
 * that rejects a blank tab id, a non-canonical navigation id and out-of-range viewport sizes. The
 * records only carry data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Talletix.Scripting;

public sealed class VisualProfileOptions
{
    public const int HardMaxCompressedBytes = 16 * 1024 * 1024;
    public const int HardMaxCaptureWidth = 3_840;
    public const int HardMaxCaptureHeight = 2_160;
    /// <summary>
    /// Equals 3840 × 2160, the product of the two dimension caps.
    /// </summary>
    public const int HardMaxCapturePixels = 8_294_400;
    public const int NativeAnalysisConcurrency = 2;
    /// <summary>
    /// Null means no tab was given. Validate rejects only a value that is present but blank or
    /// whitespace.
    /// </summary>
    public string? BrowserTabId { get; init; }
    public string ExpectedNavigationId { get; init; } = "";
    public int ExpectedViewportWidth { get; init; }
    public int ExpectedViewportHeight { get; init; }
    public bool IncludeTiles { get; init; }

    public void Validate()
    {
        if (BrowserTabId != null && string.IsNullOrWhiteSpace(BrowserTabId))
        {
            throw new ArgumentException(
                "Visual profile browserTabId cannot be empty.",
                nameof(BrowserTabId)
            );
        }

        // NumberStyles.None rejects signs, spaces and separators. The round-trip comparison then
        // rejects leading zeros: "007" parses to 7, prints as "7" and fails. The empty default
        // also fails, so callers must always set this property.
        if (
            string.IsNullOrWhiteSpace(ExpectedNavigationId)
            || !ulong.TryParse(
                ExpectedNavigationId,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var parsedNavigationId
            )
            || parsedNavigationId.ToString(CultureInfo.InvariantCulture)
                != ExpectedNavigationId
        )
        {
            throw new ArgumentException(
                "Visual profile expectedNavigationId must be a canonical unsigned decimal string.",
                nameof(ExpectedNavigationId)
            );
        }

        ValidateDimension(
            ExpectedViewportWidth,
            HardMaxCaptureWidth,
            nameof(ExpectedViewportWidth)
        );
        ValidateDimension(
            ExpectedViewportHeight,
            HardMaxCaptureHeight,
            nameof(ExpectedViewportHeight)
        );
        // Casting to long computes the area without int overflow before it is compared with the
        // pixel cap.
        if ((long)ExpectedViewportWidth * ExpectedViewportHeight > HardMaxCapturePixels)
        {
            throw new ArgumentOutOfRangeException(
                nameof(ExpectedViewportHeight),
                "Visual profile expected viewport exceeds the maximum capture pixel count."
            );
        }
    }

    private static void ValidateDimension(int value, int maximum, string propertyName)
    {
        // The bounds are inclusive and zero or negative values fail. A width of 3840 passes, while
        // 3841 throws.
        if (value <= 0 || value > maximum)
        {
            throw new ArgumentOutOfRangeException(
                propertyName,
                value,
                $"Visual profile {propertyName} must be between 1 and {maximum}."
            );
        }
    }
}

public sealed record VisualProfileLimits(
    int MaxCompressedBytes,
    int MaxCaptureWidth,
    int MaxCaptureHeight,
    int MaxCapturePixels,
    int NativeAnalysisConcurrency
);

public sealed record VisualProfileCapture(
    string NavigationId,
    bool ContentLoadingObserved,
    int ConfiguredViewportWidth,
    int ConfiguredViewportHeight,
    int CapturedWidth,
    int CapturedHeight,
    double DeviceScaleFactor,
    double VisualScale,
    string ViewportKey
);

public sealed record VisualProfileMetrics(
    double MeanLuminance,
    double LuminanceDeviation,
    double Entropy,
    double NearWhiteRatio,
    double EdgeDensity
);

public sealed record VisualProfileSignature(
    string Full,
    int TileColumns,
    int TileRows,
    IReadOnlyList<string> Tiles
);
