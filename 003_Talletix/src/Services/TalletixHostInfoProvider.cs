/*
 * Builds one host description when the provider is constructed and returns that same object from
 * Current on every read. The capability list starts with the common names and then adds the
 * desktop set or the node set for those modes; any other mode gets only the common set. The
 * version comes from the host assembly's informational version, falling back to the assembly
 * version and then to "unknown", with any "+" suffix removed. The start time is read once per
 * process in a static field, so every provider instance reports the same value.
 */
using System.Diagnostics;
using System.Reflection;

namespace Talletix.Services;

public sealed class TalletixHostInfoProvider : ITalletixHostInfoProvider
{
    private static readonly string[] CommonCapabilities =
    [
        "workspace-runtime",
        "workflow-runtime",
        "webview2",
        "browser-automation",
        "document-profile-v1",
        "visual-profile-v1",
        "scripting",
        "workers",
        "remote-ops",
        "mcp",
        "layout-hints",
        "local-clipboard",
    ];

    private static readonly string[] DesktopCapabilities =
    [
        "desktop-shell",
        "wpf-panes",
        "avalondock",
        "local-tts",
        "local-stt",
        "page-ocr",
        "secrets-dialogs",
    ];

    private static readonly string[] NodeCapabilities =
    [
        "node-shell",
        "tray-shell",
        "headed-webview2",
        "minimal-status-ui",
        "local-activity-log",
        "browser-surface-visibility",
    ];

    /// <summary>
    /// Static initialization runs once per type, so the process start time is captured a single
    /// time and shared.
    /// </summary>
    private static readonly DateTimeOffset ProcessStartedAt = LoadApplicationStartedAt();

    private readonly TalletixHostInfo _current;

    public TalletixHostInfoProvider(TalletixHostMode mode = TalletixHostMode.Desktop)
    {
        _current = new TalletixHostInfo(mode, GetApplicationVersion(), ProcessStartedAt, GetCapabilities(mode));
    }

    public TalletixHostInfo Current => _current;

    private static IReadOnlyCollection<string> GetCapabilities(TalletixHostMode mode)
    {
        // Copies the static array into a new list, so adding the mode-specific names never changes
        // the shared arrays.
        var capabilities = new List<string>(CommonCapabilities);
        if (mode == TalletixHostMode.Desktop)
        {
            capabilities.AddRange(DesktopCapabilities);
        }
        else if (mode == TalletixHostMode.Node)
        {
            capabilities.AddRange(NodeCapabilities);
        }

        return capabilities;
    }

    private static string GetApplicationVersion()
    {
        var assembly = GetHostAssembly();
        var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        informationalVersion ??= assembly.GetName().Version?.ToString() ?? "unknown";
        // Only the first '+' matters; for "1.4.0+abc123" the separator is 5 and the result is
        // "1.4.0".
        var sourceRevisionSeparator = informationalVersion.IndexOf('+');

        // A separator at index 0 (a string starting with '+') is not cut, so the whole string is
        // returned instead of an empty one.
        return sourceRevisionSeparator > 0
            ? informationalVersion[..sourceRevisionSeparator]
            : informationalVersion;
    }

    private static Assembly GetHostAssembly()
    {
        // The entry assembly can be null, so fall back to a loaded assembly named "Talletix", then to
        // this assembly.
        var entryAssembly = Assembly.GetEntryAssembly();
        return entryAssembly ??
            AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(candidate => candidate.GetName().Name == "Talletix") ??
            typeof(TalletixHostInfoProvider).Assembly;
    }

    private static DateTimeOffset LoadApplicationStartedAt()
    {
        try
        {
            // The Process object is disposed after reading, since only its start time is needed.
            using var process = Process.GetCurrentProcess();
            return process.StartTime.ToUniversalTime();
        }
        catch
        {
            // If the start time cannot be read, the time when this type is first initialized is
            // used instead.
            return DateTimeOffset.UtcNow;
        }
    }
}
