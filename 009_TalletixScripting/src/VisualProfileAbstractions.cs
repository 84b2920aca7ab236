/*
 * Defines immutable records for visual page profiling: a versioned profile holding its capture,
 * metrics and signature, and a comparison result with per-metric deltas.
 */
using System.Collections.Generic;

namespace Talletix.Scripting;

public sealed record VisualProfileResult(
    int Version,
    string Algorithm,
    VisualProfileLimits Limits,
    VisualProfileCapture Capture,
    VisualProfileMetrics Metrics,
    VisualProfileSignature Signature);

public sealed record VisualProfileMetricDeltas(
    double MeanLuminance,
    double LuminanceDeviation,
    double Entropy,
    double NearWhiteRatio,
    double EdgeDensity);

/// <summary>
/// The distance fields are nullable, so a result can carry diagnostics and the Comparable flag
/// without any distance values.
/// </summary>
public sealed record VisualProfileComparisonResult(
    int Version,
    string Algorithm,
    bool Comparable,
    int? FullDistance,
    int? TileMedianDistance,
    int? TileP75Distance,
    int? TileMaxDistance,
    VisualProfileMetricDeltas MetricDeltas,
    IReadOnlyList<string> Diagnostics);
