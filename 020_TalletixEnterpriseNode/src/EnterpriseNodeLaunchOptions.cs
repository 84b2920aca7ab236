/*
 * Turns the Enterprise Node command-line arguments into a validated, immutable options object, and
 * separately strips those switches from an argument list. Parse reads the tokens once into a
 * private Builder and runs Validate on the builder. It then builds the options, normalizing the
 * trust path and capability list, and finally runs ValidateDiscoveryProfile on the result. Any
 * failure throws ArgumentException, so Parse never returns partly checked options. Switch names
 * match case-insensitively and accept either "--name=value" or "--name value". IsEnterpriseSwitch
 * and RequiresValue must stay in step with the cases in Parse, or RemoveEnterpriseArguments will
 * keep or drop the wrong tokens.
 */
using System.Globalization;
using System.Linq;
using System.IO;

namespace Talletix.Enterprise.Node;

/// <summary>Strict Enterprise Node launch state; missing optional discovery settings use finite defaults.</summary>
public sealed class EnterpriseNodeLaunchOptions
{
    /// <summary>
    /// These caps apply in Validate only when the matching execution mode is on; the slot switches
    /// themselves accept 0–100.
    /// </summary>
    public const int MaximumApiLeaseExecutionSlots = 2;
    public const int MaximumBrowserLeaseExecutionSlots = 2;
    public bool EnterpriseControlPlaneEnabled { get; init; }
    public string EnterpriseBaseUrl { get; init; } = string.Empty;
    public string EnterpriseTenantId { get; init; } = string.Empty;
    public string EnterpriseAccessTokenSecretName { get; init; } = string.Empty;
    public string? EnterpriseCredentialProfileFile { get; init; }
    public string? EnterpriseInstanceName { get; init; }
    public string? EnterpriseWorkspaceRevisionTrustFile { get; init; }
    public bool EnterpriseApiLeaseExecutionEnabled { get; init; }
    public bool EnterpriseBrowserLeaseExecutionEnabled { get; init; }
    public bool EnterpriseBrowserDiscoveryEnabled { get; init; }
    /// <summary>
    /// Default discovery resource limits, used when no discovery switch is given;
    /// EnterpriseNodeDiscoveryOptions defines what each position means.
    /// </summary>
    public EnterpriseNodeDiscoveryOptions Discovery { get; init; } = new(
        1L << 30, 1L << 30, 1L << 30, 1L << 30, 1L << 28,
        1800, 256, 64, 8 * 1024 * 1024, 4);
    public int EnterpriseApiSlots { get; init; }
    public int EnterpriseBrowserSlots { get; init; }
    /// <summary>
    /// Parse replaces this with the builder's value, which is also 60 unless
    /// --enterprise-heartbeat-seconds gives a value in 30–300.
    /// </summary>
    public int EnterpriseHeartbeatSeconds { get; init; } = 60;
    public IReadOnlyList<string> EnterpriseCapabilities { get; init; } = [];

    /// <summary>Parses and validates Enterprise lease switches atomically.</summary>
    public static EnterpriseNodeLaunchOptions Parse(IEnumerable<string> args)
    {
        // The list is materialized so ReadRequiredValue can look ahead by index and advance the
        // loop past a consumed value.
        var tokens = args.ToList();
        var builder = new Builder();
        for (var index = 0; index < tokens.Count; index++)
        {
            // Tokens not starting with "--" yield a null name, reach the default case and are
            // ignored. So are unknown switches outside the discovery prefix.
            var (name, inline) = SplitSwitch(tokens[index]);
            switch (name)
            {
                case "--enterprise":
                    // Flag switches reject an "=value" form instead of ignoring it.
                    RequireNoValue(name, inline); builder.Enabled = true; break;
                case "--enterprise-url":
                    // Repeating an ordinary value switch keeps the last value; only the credential
                    // switches and discovery switches reject repeats.
                    builder.BaseUrl = ReadRequiredValue(tokens, ref index, name, inline); break;
                case "--enterprise-tenant":
                    builder.TenantId = ReadRequiredValue(tokens, ref index, name, inline); break;
                case "--enterprise-token-secret":
                    // Each credential source may be given once; choosing both is rejected later in
                    // ValidateCredentialSelection.
                    if (builder.TokenSecretName is not null) throw new ArgumentException("Credential switches must not be repeated.");
                    builder.TokenSecretName = ReadRequiredValue(tokens, ref index, name, inline); break;
                case "--enterprise-credential-profile":
                    if (builder.CredentialProfileFile is not null) throw new ArgumentException("Credential switches must not be repeated.");
                    builder.CredentialProfileFile = ReadRequiredValue(tokens, ref index, name, inline); break;
                case "--enterprise-instance":
                    builder.InstanceName = ReadRequiredValue(tokens, ref index, name, inline); break;
                case "--enterprise-workspace-revision-trust-file":
                    builder.WorkspaceRevisionTrustFile = ReadRequiredValue(tokens, ref index, name, inline); break;
                case "--enterprise-run-api-leases":
                    RequireNoValue(name, inline); builder.ApiExecutionEnabled = true; break;
                case "--enterprise-run-browser-leases":
                    RequireNoValue(name, inline); builder.BrowserExecutionEnabled = true; break;
                case "--enterprise-run-browser-discovery":
                    RequireNoValue(name, inline); builder.DiscoveryEnabled = true; break;
                case "--enterprise-api-slots":
                    builder.ApiSlots = ParseBoundedInteger(
                        ReadRequiredValue(tokens, ref index, name, inline),
                        name, 0, 100); break;
                case "--enterprise-browser-slots":
                    builder.BrowserSlots = ParseBoundedInteger(
                        ReadRequiredValue(tokens, ref index, name, inline),
                        name, 0, 100); break;
                case "--enterprise-heartbeat-seconds":
                    builder.HeartbeatSeconds = ParseBoundedInteger(
                        ReadRequiredValue(tokens, ref index, name, inline),
                        name, 30, 300); break;
                case "--enterprise-capability":
                    // Capabilities may repeat here; duplicates are removed only when the options
                    // are built.
                    builder.Capabilities.Add(ReadRequiredValue(tokens, ref index, name, inline)); break;
                case "--enterprise-token":
                    // A raw token is refused outright. RequiresValue still lists this switch, so
                    // RemoveEnterpriseArguments also drops its separate value.
                    throw new ArgumentException("--enterprise-token is not supported. Store the token as a Talletix secret and pass its name with --enterprise-token-secret.");
                default:
                    // Known discovery switches are stored as raw strings keyed by the lowercased
                    // name; EnterpriseNodeDiscoveryOptions.Parse converts and checks them. Unknown
                    // names under the discovery prefix throw rather than being ignored like other
                    // unrecognized tokens.
                    if (name is not null && EnterpriseNodeDiscoveryOptions.Switches.Contains(name))
                    {
                        if (!builder.DiscoverySettings.TryAdd(name, ReadRequiredValue(tokens, ref index, name, inline)))
                        {
                            throw new ArgumentException("Discovery resource switches must not be repeated.");
                        }
                    }
                    else if (name?.StartsWith("--enterprise-discovery-", StringComparison.Ordinal) == true)
                    {
                        throw new ArgumentException("Unknown discovery resource switch.");
                    }
                    break;
            }
        }
        // Validation runs on the raw builder before any normalization, so limits such as 64
        // capabilities count duplicates.
        Validate(builder);
        // Control-plane use is set to true because Validate already required --enterprise.
        // Capabilities are trimmed, lowercased, de-duplicated and sorted ordinally: " B ", "a",
        // "b" becomes ["a", "b"].
        var options = new EnterpriseNodeLaunchOptions
        {
            EnterpriseControlPlaneEnabled = true,
            EnterpriseBaseUrl = builder.BaseUrl,
            EnterpriseTenantId = builder.TenantId,
            EnterpriseAccessTokenSecretName = builder.TokenSecretName ?? string.Empty,
            EnterpriseCredentialProfileFile = builder.CredentialProfileFile,
            EnterpriseInstanceName = builder.InstanceName,
            EnterpriseWorkspaceRevisionTrustFile = builder.WorkspaceRevisionTrustFile is null
                ? null : Path.GetFullPath(builder.WorkspaceRevisionTrustFile),
            EnterpriseApiLeaseExecutionEnabled = builder.ApiExecutionEnabled,
            EnterpriseBrowserLeaseExecutionEnabled = builder.BrowserExecutionEnabled,
            EnterpriseBrowserDiscoveryEnabled = builder.DiscoveryEnabled,
            Discovery = EnterpriseNodeDiscoveryOptions.Parse(builder.DiscoverySettings),
            EnterpriseApiSlots = builder.ApiSlots,
            EnterpriseBrowserSlots = builder.BrowserSlots,
            EnterpriseHeartbeatSeconds = builder.HeartbeatSeconds,
            EnterpriseCapabilities = builder.Capabilities
                .Select(value => value.Trim().ToLowerInvariant())
                .Distinct(StringComparer.Ordinal)
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToArray(),
        };
        // This check runs on the built object, so it sees the normalized capabilities and the full
        // trust path.
        options.ValidateDiscoveryProfile();
        return options;
    }

    /// <summary>Returns the arguments without Enterprise switches and their separate values.</summary>
    public static IReadOnlyList<string> RemoveEnterpriseArguments(IEnumerable<string> args)
    {
        var tokens = args.ToList();
        var remaining = new List<string>(tokens.Count);
        for (var index = 0; index < tokens.Count; index++)
        {
            var (name, inline) = SplitSwitch(tokens[index]);
            // Non-switch tokens have a null name and are always kept, as are unrecognized "--"
            // switches.
            if (!IsEnterpriseSwitch(name))
            {
                remaining.Add(tokens[index]);
            }
            else if (RequiresValue(name!) && inline is null && index + 1 < tokens.Count)
            {
                // Skips the separate value token, even one that begins with "--", matching how
                // ReadRequiredValue consumes it.
                index++;
            }
        }
        return remaining;
    }

    private static void Validate(Builder builder)
    {
        // Every later rule assumes Enterprise mode was explicitly requested.
        if (!builder.Enabled)
        {
            throw new ArgumentException("The dedicated Enterprise Node host requires --enterprise.");
        }
        if (!Uri.TryCreate(builder.BaseUrl, UriKind.Absolute, out var baseUrl)
            || (!string.Equals(baseUrl.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && (!string.Equals(baseUrl.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                    || !baseUrl.IsLoopback))
            || !string.IsNullOrEmpty(baseUrl.Query)
            || !string.IsNullOrEmpty(baseUrl.Fragment)
            || !string.IsNullOrEmpty(baseUrl.UserInfo)
            || baseUrl.AbsolutePath != "/")
        {
            throw new ArgumentException("--enterprise-url must be an HTTPS server origin; HTTP is allowed only for loopback development.");
        }
        ValidateId(builder.TenantId, "--enterprise-tenant");
        ValidateCredentialSelection(
            builder.TokenSecretName, builder.CredentialProfileFile, builder.InstanceName);
        // Checked here as well as in Acquire, so a bad name fails at parse time.
        EnterpriseNodeInstanceStorage.ValidateInstanceName(builder.InstanceName);
        // A trust file is optional at this stage but, if given, must be at most 1024 characters,
        // free of control characters and fully qualified.
        if (builder.WorkspaceRevisionTrustFile is not null &&
            (builder.WorkspaceRevisionTrustFile.Length > 1024
            || builder.WorkspaceRevisionTrustFile.Any(char.IsControl)
            || !Path.IsPathFullyQualified(builder.WorkspaceRevisionTrustFile)))
        {
            throw new ArgumentException("--enterprise-workspace-revision-trust-file must be a bounded absolute path to a public trust document.");
        }
        // At least one slot is required in total, even when no execution mode is enabled.
        if (builder.ApiSlots + builder.BrowserSlots == 0)
        {
            throw new ArgumentException("Enterprise Node requires at least one API or browser slot.");
        }
        // API and browser execution exclude each other, and discovery excludes both, so each host
        // process runs a single workload kind.
        if (builder.ApiExecutionEnabled && builder.BrowserExecutionEnabled)
        {
            throw new ArgumentException("Only one of --enterprise-run-api-leases or --enterprise-run-browser-leases may be enabled per Enterprise host process.");
        }
        if (builder.DiscoveryEnabled && (builder.ApiExecutionEnabled || builder.BrowserExecutionEnabled))
        {
            throw new ArgumentException("Browser discovery must use its own host process, separately from certification execution.");
        }
        // Discovery switches are rejected unless discovery is on, rather than being silently
        // unused.
        if (!builder.DiscoveryEnabled && builder.DiscoverySettings.Count != 0)
        {
            throw new ArgumentException("Discovery resource settings require --enterprise-run-browser-discovery.");
        }
        if (builder.ApiExecutionEnabled || builder.BrowserExecutionEnabled)
        {
            if (builder.WorkspaceRevisionTrustFile is null)
            {
                throw new ArgumentException("Enterprise lease execution requires --enterprise-workspace-revision-trust-file.");
            }
            // Example: API mode with 2 API slots and 0 browser slots passes; 3 API slots, or any
            // browser slot, fails. Browser mode mirrors this with its own cap.
            const int maximumSlots = MaximumBrowserLeaseExecutionSlots;
            if (builder.ApiExecutionEnabled
                && (builder.ApiSlots is < 1 or > MaximumApiLeaseExecutionSlots || builder.BrowserSlots != 0))
            {
                throw new ArgumentException($"Enterprise API lease execution requires 1-{MaximumApiLeaseExecutionSlots} API slots and zero browser slots.");
            }
            if (builder.BrowserExecutionEnabled
                && (builder.BrowserSlots is < 1 or > maximumSlots || builder.ApiSlots != 0))
            {
                throw new ArgumentException($"Enterprise browser lease execution requires 1-{maximumSlots} browser slots and zero API slots.");
            }
            // Checks below use a trimmed, case-insensitive set, so "Headed-Browser-V1" satisfies
            // the headed-browser requirement.
            var advertisedCapabilities = builder.Capabilities.Select(value => value.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var quick = advertisedCapabilities.Contains("extractor-quick-certification-v1");
            var complete = advertisedCapabilities.Contains("extractor-coverage-certification-v1");
            // Equality catches both cases at once: neither capability advertised, or both.
            if (quick == complete)
            {
                throw new ArgumentException("Enterprise lease execution requires exactly one quick- or coverage-certification capability.");
            }
            if (builder.BrowserExecutionEnabled && !advertisedCapabilities.Contains("headed-browser-v1"))
            {
                throw new ArgumentException("Enterprise browser lease execution requires headed-browser-v1.");
            }
            if (builder.BrowserExecutionEnabled && !advertisedCapabilities.Contains("browser-domain-policy-v1"))
            {
                throw new ArgumentException("Enterprise browser lease execution requires browser-domain-policy-v1.");
            }
            if (builder.ApiExecutionEnabled && advertisedCapabilities.Contains("linked-certification-v1"))
            {
                throw new ArgumentException("Enterprise API lease execution cannot advertise linked-certification-v1 because linked certification consumes a headed browser slot.");
            }
        }
        // Rejected in every mode, regardless of case or surrounding spaces.
        if (builder.Capabilities.Any(value => string.Equals(value?.Trim(), "document-processing-v1", StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("Document processing requires the separate document-worker host.");
        }
        // Each value must be non-blank, at most 256 characters after trimming and free of control
        // characters. This check runs after the execution-mode checks, so those errors surface
        // first.
        if (builder.Capabilities.Count > 64
            || builder.Capabilities.Any(value =>
                string.IsNullOrWhiteSpace(value) || value.Trim().Length > 256
                || value.Any(char.IsControl)))
        {
            throw new ArgumentException("--enterprise-capability accepts at most 64 bounded values.");
        }
    }

    private static void ValidateId(string? value, string switchName)
    {
        // Shared rule for the tenant and the token secret name: non-blank, at most 256 characters,
        // no control characters.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 256 || value.Any(char.IsControl))
        {
            throw new ArgumentException(switchName + " is required and must not exceed 256 characters.");
        }
    }

    /// <summary>
    /// Checks the built options rather than the builder. Without discovery it only forbids the
    /// discovery capability. With discovery it repeats the instance, tenant and credential checks,
    /// then requires the fixed slot layout. It also requires a named instance, an absolute trust
    /// file and a capability set exactly equal to the contract's browser set. The set comparison is
    /// ordinal and ignores order, against capabilities already trimmed and lowercased by Parse.
    /// </summary>
    internal void ValidateDiscoveryProfile()
    {
        if (!EnterpriseBrowserDiscoveryEnabled)
        {
            if (EnterpriseCapabilities.Contains("discovery-execution-v1", StringComparer.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Discovery capability requires the explicit browser discovery execution profile.");
            }
            return;
        }
        EnterpriseNodeInstanceStorage.ValidateInstanceName(EnterpriseInstanceName);
        ValidateId(EnterpriseTenantId, "--enterprise-tenant");
        ValidateCredentialSelection(EnterpriseAccessTokenSecretName, EnterpriseCredentialProfileFile, EnterpriseInstanceName);
        if (!EnterpriseControlPlaneEnabled
            || EnterpriseApiLeaseExecutionEnabled || EnterpriseBrowserLeaseExecutionEnabled
            || EnterpriseApiSlots != 0 || EnterpriseBrowserSlots != 1
            || string.IsNullOrWhiteSpace(EnterpriseInstanceName)
            || string.IsNullOrWhiteSpace(EnterpriseWorkspaceRevisionTrustFile)
            || !Path.IsPathFullyQualified(EnterpriseWorkspaceRevisionTrustFile)
            || !new HashSet<string>(
                EnterpriseCapabilities, StringComparer.Ordinal)
                .SetEquals(Talletix.Semantics.Execution.EnterpriseDiscoveryWorkContract.RequiredCapabilities("browser")))
        {
            throw new ArgumentException("Browser discovery requires a named instance, public trust, exactly one browser slot, zero API slots and exactly its three discovery/browser capabilities.");
        }
        // Resource limits are checked only for the discovery profile and only after everything
        // else passes.
        Discovery.Validate();
    }

    /// <summary>
    /// Without a profile the secret name is required. With a profile the secret must be empty, an
    /// instance name is required, and the profile path must be absolute, 1–1024 characters and free
    /// of control characters. Parse maps an absent secret to string.Empty, which the profile branch
    /// treats the same as null.
    /// </summary>
    private static void ValidateCredentialSelection(string? secret, string? profile, string? instance)
    {
        if (profile is null)
        {
            ValidateId(secret, "--enterprise-token-secret");
        }
        else if (!string.IsNullOrEmpty(secret))
        {
            throw new ArgumentException("Select exactly one credential profile or access-token secret reference.");
        }
        else if (string.IsNullOrEmpty(instance)
            || profile.Length is < 1 or > 1024
            || profile.Any(char.IsControl)
            || !Path.IsPathFullyQualified(profile))
        {
            throw new ArgumentException("--enterprise-credential-profile requires a named instance and a bounded absolute path.");
        }
    }

    /// <summary>
    /// Includes "--enterprise-token" so a refused token is still stripped. Unknown
    /// discovery-prefixed names are not listed, so RemoveEnterpriseArguments keeps them.
    /// </summary>
    private static bool IsEnterpriseSwitch(string? name) => name is
        "--enterprise" or "--enterprise-url" or "--enterprise-tenant" or "--enterprise-token-secret"
        or "--enterprise-credential-profile" or "--enterprise-run-browser-leases"
        or "--enterprise-workspace-revision-trust-file" or "--enterprise-run-api-leases" or "--enterprise-token" or "--enterprise-api-slots" or "--enterprise-browser-slots"
        or "--enterprise-heartbeat-seconds" or "--enterprise-capability"
        or "--enterprise-instance" or "--enterprise-run-browser-discovery"
        || (name is not null && EnterpriseNodeDiscoveryOptions.Switches.Contains(name));

    /// <summary>
    /// Flags are left out so the token after a flag is kept. Discovery switches all take a value.
    /// </summary>
    private static bool RequiresValue(string switchName) => switchName is
        "--enterprise-url" or "--enterprise-tenant" or "--enterprise-token-secret"
        or "--enterprise-credential-profile"
        or "--enterprise-workspace-revision-trust-file"
        or "--enterprise-token"
        or "--enterprise-api-slots" or "--enterprise-browser-slots"
        or "--enterprise-heartbeat-seconds" or "--enterprise-capability"
        or "--enterprise-instance"
        || (switchName is not null && EnterpriseNodeDiscoveryOptions.Switches.Contains(switchName));

    /// <summary>
    /// The split happens at the first '=', and only the name is lowercased. "--Enterprise-URL=X"
    /// gives ("--enterprise-url", "X") and "--a=b=c" gives ("--a", "b=c"). "--enterprise=" gives an
    /// empty inline value, which RequireNoValue rejects.
    /// </summary>
    private static (string? Name, string? Inline) SplitSwitch(string token)
    {
        if (!token.StartsWith("--", StringComparison.Ordinal))
        {
            return (null, null);
        }
        var separator = token.IndexOf('=');
        if (separator >= 0)
        {
            return (
                token[..separator].ToLowerInvariant(),
                token[(separator + 1)..]);
        }
        return (token.ToLowerInvariant(), null);
    }

    private static string ReadRequiredValue(
        IReadOnlyList<string> tokens, ref int index,
        string switchName, string? inlineValue)
    {
        // An inline value wins; otherwise the next token is taken whatever it looks like, and the
        // caller's index advances past it. The result is trimmed, so blank values are rejected.
        var value = inlineValue ?? (index + 1 < tokens.Count
            ? tokens[++index] : throw new ArgumentException(switchName + " requires a value."));
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(switchName + " requires a non-empty value.");
        }
        return value.Trim();
    }

    private static void RequireNoValue(string switchName, string? value)
    {
        if (value is not null)
        {
            throw new ArgumentException(switchName + " does not accept a value.");
        }
    }

    private static int ParseBoundedInteger(
        string value, string switchName, int minimum, int maximum)
    {
        // NumberStyles.None accepts digits only, with no sign, spaces or separators: "+5" and
        // "1,0" fail. Values too large for int also fail TryParse.
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
            || parsed < minimum || parsed > maximum)
        {
            throw new ArgumentException(
                $"{switchName} must be an integer between {minimum} and {maximum}.");
        }
        return parsed;
    }

    /// <summary>
    /// Mutable collection point for Parse; a null property means the switch was not given.
    /// DiscoverySettings is keyed by the lowercased switch name.
    /// </summary>
    private sealed class Builder
    {
        public bool Enabled { get; set; }
        public string? BaseUrl { get; set; }
        public string? TenantId { get; set; }
        public string? TokenSecretName { get; set; }
        public string? CredentialProfileFile { get; set; }
        public string? InstanceName { get; set; }
        public string? WorkspaceRevisionTrustFile { get; set; }
        public Dictionary<string, string> DiscoverySettings { get; } = new(StringComparer.Ordinal);
        public bool ApiExecutionEnabled { get; set; }
        public bool BrowserExecutionEnabled { get; set; }
        public bool DiscoveryEnabled { get; set; }
        public int ApiSlots { get; set; }
        public int BrowserSlots { get; set; }
        /// <summary>
        /// Matches the public default so omitting the switch yields 60 seconds.
        /// </summary>
        public int HeartbeatSeconds { get; set; } = 60;
        public List<string> Capabilities { get; } = [];
    }
}
