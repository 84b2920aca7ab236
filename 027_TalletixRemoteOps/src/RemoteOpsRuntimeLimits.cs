/*
 * Reads the Remote Ops timeout, maximum response size and maximum request size from settings. Each
 * falls back to its default when unset and is clamped to a fixed range.
 */
using Talletix.Data;

namespace Talletix.RemoteOps;

internal static class RemoteOpsRuntimeLimits
{
    public const int DefaultTimeoutMs = 30000;
    public const int DefaultMaxResponseBytes = 1024 * 1024;
    public const int DefaultMaxRequestBytes = 1024 * 1024;
    public const int MinTimeoutMs = 1000;
    public const int MaxTimeoutMs = 300000;
    public const int MinResponseBytes = 16 * 1024;
    public const int MaxResponseBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Example: a stored value of 500 becomes 1000, and 600000 becomes 300000. The request limit
    /// reuses the response bounds of 16 KiB to 16 MiB.
    /// </summary>
    public static int GetDefaultTimeoutMs(IAppSettingsRepository appSettings) =>
        Math.Clamp(appSettings.Get("RemoteOpsDefaultTimeoutMs", DefaultTimeoutMs), MinTimeoutMs, MaxTimeoutMs);

    public static int GetMaxResponseBytes(IAppSettingsRepository appSettings) =>
        Math.Clamp(appSettings.Get("RemoteOpsMaxResponseBytes", DefaultMaxResponseBytes), MinResponseBytes, MaxResponseBytes);

    public static int GetMaxRequestBytes(IAppSettingsRepository appSettings) =>
        Math.Clamp(appSettings.Get("RemoteOpsMaxRequestBytes", DefaultMaxRequestBytes), MinResponseBytes, MaxResponseBytes);
}
