namespace Talletix.Services;

/// <summary>
/// Shared GPU detection and VRAM estimation logic.
/// </summary>
public static class GpuDetectionHelper
{
    /// <summary>
    /// Estimates VRAM requirement based on GPU name string.
    /// Used when WMI doesn't provide actual VRAM (commonly limited to 4GB).
    /// </summary>
    public static long EstimateVramFromGpuName(string gpuName)
    {
        // Matching is substring-based and order-sensitive: longer names such as 4070 ti super must
        // come before 4070, or the shorter match wins first.
        var name = gpuName.ToLowerInvariant();

        // NVIDIA RTX 40 Series
        if (name.Contains("4090")) return 24576;
        if (name.Contains("4080")) return 16384;
        if (name.Contains("4070 ti super")) return 16384;
        if (name.Contains("4070 ti")) return 12288;
        if (name.Contains("4070 super")) return 12288;
        if (name.Contains("4070")) return 12288;
        if (name.Contains("4060 ti")) return 8192;
        if (name.Contains("4060")) return 8192;

        // NVIDIA RTX 30 Series
        if (name.Contains("3090")) return 24576;
        if (name.Contains("3080 ti")) return 12288;
        if (name.Contains("3080")) return 10240; // Some 3080s had 12GB
        if (name.Contains("3070 ti")) return 8192;
        if (name.Contains("3070")) return 8192;
        if (name.Contains("3060 ti")) return 8192;
        if (name.Contains("3060")) return 12288; // Some 3060s had 12GB

        // NVIDIA RTX 20 Series
        if (name.Contains("2080 ti")) return 11264; // 11GB
        if (name.Contains("2080 super")) return 8192;
        if (name.Contains("2080")) return 8192;
        if (name.Contains("2070")) return 8192;
        if (name.Contains("2060")) return 6144; // Some had 12GB

        // AMD RX 7000 Series
        if (name.Contains("7900 xtx")) return 24576;
        // Must follow 7900 xtx, since 7900 xt is contained in that name.
        if (name.Contains("7900 xt")) return 20480;
        if (name.Contains("7800 xt")) return 16384;
        if (name.Contains("7700 xt")) return 12288;
        if (name.Contains("7600")) return 8192;

        // AMD RX 6000 Series
        if (name.Contains("6900")) return 16384;
        if (name.Contains("6800")) return 16384;
        if (name.Contains("6700")) return 12288;
        if (name.Contains("6600")) return 8192;

        // Conservative default for unknown modern cards
        return 4096;
    }

    /// <summary>
    /// Gets a human-readable model recommendation based on VRAM.
    /// </summary>
    public static string GetModelRecommendation(long vramMb)
    {
        // Thresholds are in MB and inclusive: 12288 is 12 GB, so a 3060 estimate of 12288 gets the
        // top tier.
        if (vramMb >= 12288)
            return "Excellent! Your GPU can run larger models (8b) for better accuracy.";
        if (vramMb >= 8192)
            return "Good GPU. Recommended: 2b vision model + 6.7b code model for balanced performance.";
        if (vramMb >= 6144)
            return "Moderate VRAM. Recommended: 2b vision model + 1.3b code model.";
        if (vramMb >= 4096)
            return "Limited VRAM. Use smallest models (2b/1.3b) for acceptable performance.";
        return "Low VRAM detected. Models will run slowly or use CPU fallback.";
    }
}
