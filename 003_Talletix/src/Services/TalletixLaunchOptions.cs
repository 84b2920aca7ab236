/*
 * Turns command-line tokens into an immutable set of launch options and derives the effective
 * settings that hosts read from it. Parse first scans all tokens for a bare --automation or
 * --remote-ops and for any recognized switch, then walks the tokens in order and fills a private
 * mutable Builder, so a later token overwrites an earlier one for the same setting. Switch names
 * are matched case-insensitively, and a value comes either after '=' or from the next token. When
 * nothing was set, Parse returns the shared Disabled instance; otherwise Build copies the values
 * and, with automation on, supplies a random token if none was given.
 */
using System.IO;
using System.Security.Cryptography;
using System.Globalization;

namespace Talletix.Services;

public sealed class TalletixLaunchOptions
{
    /// <summary>
    /// Every property has its default value; Parse returns this same shared instance whenever no
    /// launch option is found.
    /// </summary>
    public static TalletixLaunchOptions Disabled { get; } = new();

    public bool AutomationEnabled { get; init; }
    public string? WorkspacePath { get; init; }
    public string? WebViewUserDataDirectory { get; init; }
    public int? CdpPort { get; init; }
    public string? DashboardHost { get; init; }
    public int? DashboardPort { get; init; }
    public string? AutomationToken { get; init; }
    public bool RemoteOpsEnabled { get; init; }
    public bool? RemoteOpsEnabledOverride { get; init; }
    public string? RemoteOpsHost { get; init; }
    public int? RemoteOpsPort { get; init; }
    public string? NodeName { get; init; }
    public string? NodeRole { get; init; }
    public bool? StartMinimized { get; init; }
    /// <summary>
    /// The dashboard server needs automation plus at least one of host or port; a host alone is
    /// enough.
    /// </summary>
    public bool ShouldStartDashboardServer => AutomationEnabled &&
        (DashboardHost is not null || DashboardPort is not null);
    /// <summary>
    /// True when the override is set (true or false) or when remote ops is enabled.
    /// </summary>
    public bool HasRemoteOpsEnabledOverride =>
        RemoteOpsEnabledOverride.HasValue || RemoteOpsEnabled;
    /// <summary>
    /// The override wins when present: an override of false with RemoteOpsEnabled true gives false.
    /// </summary>
    public bool EffectiveRemoteOpsEnabled => RemoteOpsEnabledOverride ?? RemoteOpsEnabled;
    public bool ShouldStartRemoteOpsServer => EffectiveRemoteOpsEnabled;

    /// <summary>
    /// With automation on and CdpPort 9222 this yields "--remote-debugging-port=9222"; without
    /// automation the port is ignored here.
    /// </summary>
    public string? WebViewAdditionalBrowserArguments => AutomationEnabled && CdpPort.HasValue
        ? $"--remote-debugging-port={CdpPort.Value.ToString(CultureInfo.InvariantCulture)}"
        : null;

    public string? EffectiveWebViewUserDataDirectory
    {
        get
        {
            // Without automation the configured directory is used as given, including null.
            if (!AutomationEnabled)
            {
                return WebViewUserDataDirectory;
            }

            // With automation and no directory given, a per-process folder is used, such as
            // <temp>/Talletix/automation-webview2/4312, so separate processes do not share
            // WebView2 profile data.
            return WebViewUserDataDirectory ?? Path.Combine(
                Path.GetTempPath(),
                "Talletix",
                "automation-webview2",
                Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        }
    }

    public static TalletixLaunchOptions Parse(IEnumerable<string> args)
    {
        var tokens = args.ToList();
        // Final values are resolved after scanning every token so flag order
        // does not decide whether automation is enabled.
        var automationEnabled = tokens.Any(IsAutomationFlag);
        var remoteOpsEnabled = tokens.Any(IsRemoteOpsFlag);
        // Decides further down whether an unknown "--" switch is an error or is ignored.
        var hasKnownLaunchSwitch = tokens.Any(IsKnownLaunchSwitch);
        var builder = new Builder
        {
            AutomationEnabled = automationEnabled,
            RemoteOpsEnabled = remoteOpsEnabled,
            RemoteOpsEnabledOverride = remoteOpsEnabled ? true : null
        };

        for (var index = 0; index < tokens.Count; index++)
        {
            var (name, inlineValue) = SplitSwitch(tokens[index]);
            // Tokens without a leading "--" are ignored; values read through ReadRequiredValue are
            // skipped because it advances the index.
            if (name is null)
            {
                continue;
            }

            switch (name)
            {
                case "--automation":
                    RequireNoValue(name, inlineValue);
                    builder.AutomationEnabled = true;
                    break;
                case "--workspace":
                    builder.WorkspacePath = ReadRequiredValue(tokens, ref index, name, inlineValue);
                    break;
                case "--webview-user-data-dir":
                    builder.WebViewUserDataDirectory = ReadRequiredValue(tokens, ref index, name, inlineValue);
                    break;
                case "--cdp-port":
                    builder.CdpPort = ParsePort(ReadRequiredValue(tokens, ref index, name, inlineValue), name);
                    break;
                case "--dashboard-host":
                    builder.DashboardHost = ReadRequiredValue(tokens, ref index, name, inlineValue);
                    break;
                case "--dashboard-port":
                    builder.DashboardPort = ParsePort(ReadRequiredValue(tokens, ref index, name, inlineValue), name);
                    break;
                case "--automation-token":
                    builder.AutomationToken = ReadRequiredValue(tokens, ref index, name, inlineValue);
                    break;
                case "--remote-ops":
                    RequireNoValue(name, inlineValue);
                    builder.RemoteOpsEnabled = true;
                    builder.RemoteOpsEnabledOverride = true;
                    break;
                // Remote ops has an off switch, so between --remote-ops and --no-remote-ops the
                // last one in the token order wins.
                case "--no-remote-ops":
                    RequireNoValue(name, inlineValue);
                    builder.RemoteOpsEnabled = false;
                    builder.RemoteOpsEnabledOverride = false;
                    break;
                // Both aliases write the same field; whichever comes last wins.
                case "--bind-address":
                case "--remote-ops-host":
                    builder.RemoteOpsHost = ReadRequiredValue(tokens, ref index, name, inlineValue);
                    break;
                case "--remote-ops-port":
                case "--port":
                    builder.RemoteOpsPort = ParsePort(ReadRequiredValue(tokens, ref index, name, inlineValue), name);
                    break;
                case "--node-name":
                    builder.NodeName = ReadRequiredValue(tokens, ref index, name, inlineValue);
                    break;
                case "--node-role":
                    builder.NodeRole = ReadRequiredValue(tokens, ref index, name, inlineValue);
                    break;
                case "--start-minimized":
                    RequireNoValue(name, inlineValue);
                    builder.StartMinimized = true;
                    break;
                case "--show-window":
                    RequireNoValue(name, inlineValue);
                    builder.StartMinimized = false;
                    break;
                default:
                    // An unknown "--" switch is rejected only when at least one recognized switch
                    // is present: "--foo" alone is ignored and yields Disabled, while "--foo
                    // --automation" throws.
                    if (hasKnownLaunchSwitch && name.StartsWith("--", StringComparison.Ordinal))
                    {
                        throw new ArgumentException($"Unknown Talletix launch switch '{name}'.");
                    }

                    break;
            }
        }

        // Checked after the loop so flag order does not matter; "--cdp-port 9222" without
        // --automation throws, while workspace, node and remote ops options are accepted alone.
        if (!builder.AutomationEnabled && builder.HasAutomationOnlyOptions)
        {
            throw new ArgumentException("Automation launch options require --automation.");
        }

        // For example, an empty token list or only positional tokens returns Disabled rather than
        // a new object.
        return builder.HasAnyLaunchOption ? builder.Build() : Disabled;
    }

    /// <summary>
    /// 32 random bytes give a 64-character lowercase hex string.
    /// </summary>
    private static string GenerateAutomationToken() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    private static bool IsAutomationFlag(string token)
    {
        var (name, inlineValue) = SplitSwitch(token);
        return name == "--automation" && inlineValue is null;
    }

    private static bool IsRemoteOpsFlag(string token)
    {
        var (name, inlineValue) = SplitSwitch(token);
        return name == "--remote-ops" && inlineValue is null;
    }

    private static bool IsKnownLaunchSwitch(string token)
    {
        var (name, _) = SplitSwitch(token);
        return name is "--automation" or "--remote-ops" or "--workspace" or "--node-name" or "--node-role"
            or "--webview-user-data-dir" or "--cdp-port" or "--dashboard-host" or "--dashboard-port"
            or "--automation-token" or "--no-remote-ops"
            or "--remote-ops-host" or "--remote-ops-port" or "--start-minimized"
            or "--bind-address" or "--port" or "--show-window";
    }

    /// <summary>
    /// "--CDP-Port=9222" becomes ("--cdp-port", "9222"); only the first '=' splits, so the value
    /// may contain more '=' characters, and "--workspace=" gives an empty value that is not null.
    /// </summary>
    private static (string? Name, string? Value) SplitSwitch(string token)
    {
        if (!token.StartsWith("--", StringComparison.Ordinal))
        {
            return (null, null);
        }

        var separator = token.IndexOf('=');
        if (separator < 0)
        {
            return (token.ToLowerInvariant(), null);
        }

        var name = token[..separator].ToLowerInvariant();
        return (name, token[(separator + 1)..]);
    }

    private static string ReadRequiredValue(
        IReadOnlyList<string> tokens,
        ref int index,
        string switchName,
        string? inlineValue)
    {
        string value;
        if (inlineValue is not null)
        {
            value = inlineValue;
        }
        else
        {
            // Without an inline value the next token is taken as the value whatever it looks like;
            // with none left the switch throws.
            if (index + 1 >= tokens.Count)
            {
                throw new ArgumentException($"{switchName} requires a value.");
            }

            // Pre-increment moves the caller's loop index past the consumed value, so it is not
            // read again as a switch.
            value = tokens[++index];
        }

        // Empty or whitespace-only values are rejected; accepted values are returned trimmed, so "
        // ws " becomes "ws".
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"{switchName} requires a non-empty value.");
        }

        return value.Trim();
    }

    private static void RequireNoValue(string switchName, string? value)
    {
        // Any value, even an empty one from "--automation=", is rejected for flags.
        if (value is not null)
        {
            throw new ArgumentException($"{switchName} does not accept a value.");
        }
    }

    private static int ParsePort(string value, string switchName)
    {
        // NumberStyles.None rejects signs, whitespace and separators, so "+80", " 80" and "1,000"
        // fail, as do 0 and 65536.
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var port) ||
            port is < 1 or > 65535)
        {
            throw new ArgumentException($"{switchName} must be a TCP port between 1 and 65535.");
        }

        return port;
    }

    /// <summary>
    /// Mutable accumulator for Parse; later assignments replace earlier ones, and Build copies the
    /// final values into an immutable options object.
    /// </summary>
    private sealed class Builder
    {
        public bool AutomationEnabled { get; set; }
        public string? WorkspacePath { get; set; }
        public string? WebViewUserDataDirectory { get; set; }
        public int? CdpPort { get; set; }
        public string? DashboardHost { get; set; }
        public int? DashboardPort { get; set; }
        public string? AutomationToken { get; set; }
        public bool RemoteOpsEnabled { get; set; }
        public bool? RemoteOpsEnabledOverride { get; set; }
        public string? RemoteOpsHost { get; set; }
        public int? RemoteOpsPort { get; set; }
        public string? NodeName { get; set; }
        public string? NodeRole { get; set; }
        public bool? StartMinimized { get; set; }
        /// <summary>
        /// Settings that Parse rejects unless automation is enabled.
        /// </summary>
        public bool HasAutomationOnlyOptions =>
            CdpPort is not null || DashboardHost is not null || DashboardPort is not null ||
            AutomationToken is not null;
        /// <summary>
        /// Uses the override rather than RemoteOpsEnabled, so "--no-remote-ops" alone still counts
        /// as a launch option.
        /// </summary>
        public bool HasAnyLaunchOption =>
            AutomationEnabled || WorkspacePath is not null || WebViewUserDataDirectory is not null ||
            CdpPort is not null || DashboardHost is not null || DashboardPort is not null ||
            AutomationToken is not null || RemoteOpsEnabledOverride is not null || RemoteOpsHost is not null ||
            RemoteOpsPort is not null || NodeName is not null || NodeRole is not null ||
            StartMinimized is not null;

        public TalletixLaunchOptions Build() => new()
        {
            AutomationEnabled = AutomationEnabled,
            WorkspacePath = WorkspacePath,
            WebViewUserDataDirectory = WebViewUserDataDirectory,
            CdpPort = CdpPort,
            DashboardHost = DashboardHost,
            DashboardPort = DashboardPort,
            AutomationToken = AutomationEnabled ? AutomationToken ?? GenerateAutomationToken() : null,
            RemoteOpsEnabled = RemoteOpsEnabledOverride ?? RemoteOpsEnabled,
            RemoteOpsEnabledOverride = RemoteOpsEnabledOverride,
            RemoteOpsHost = RemoteOpsHost,
            RemoteOpsPort = RemoteOpsPort,
            NodeName = NodeName,
            NodeRole = NodeRole,
            StartMinimized = StartMinimized
        };
    }
}
