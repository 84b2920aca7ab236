/*
 * Decides whether a Remote Ops method may run, based on a policy mode and four comma-separated
 * name lists read from the settings repository. RemoteOpsPolicyService rebuilds a snapshot from
 * settings on every Evaluate call, so changed settings apply to the next evaluation without any
 * caching. RemoteOpsPolicySettings turns the raw text into usable values: it maps blank or unknown
 * mode text to "standard" and splits, deduplicates and sorts the list text. Evaluate checks the
 * denied method names first, then the denied effects, then the allowed method names, and only then
 * the rules for the mode. Each outcome is a decision record that echoes the method descriptor.
 */
using Talletix.Data;

namespace Talletix.RemoteOps;

public sealed class RemoteOpsPolicyService : IRemoteOpsPolicyService
{
    public const string ModeReadOnly = "readOnly";
    public const string ModeStandard = "standard";
    public const string ModeFull = "full";
    public const string ModeSettingKey = "RemoteOpsPolicyMode";
    public const string AllowedMethodsSettingKey = "RemoteOpsAllowedMethods";
    public const string DeniedMethodsSettingKey = "RemoteOpsDeniedMethods";
    public const string AllowedHighRiskMethodsSettingKey = "RemoteOpsAllowedHighRiskMethods";
    public const string DeniedEffectsSettingKey = "RemoteOpsDeniedEffects";

    /// <summary>
    /// Kind values are compared ordinally, so "Read" or "READ" is not treated as a read.
    /// </summary>
    private const string ReadKind = "read";
    private const string MutationKind = "mutation";
    private const string StreamControlKind = "streamControl";
    private readonly IAppSettingsRepository _settings;

    public RemoteOpsPolicyService(IAppSettingsRepository settings)
    {
        _settings = settings;
    }

    public RemoteOpsPolicySnapshot GetSnapshot()
    {
        // A blank or unrecognised mode becomes "standard". The raw requested text and any error
        // message are kept in the snapshot so callers can report them.
        var (mode, requestedMode, modeError) = RemoteOpsPolicySettings.GetModeState(_settings.Get(ModeSettingKey));
        return new RemoteOpsPolicySnapshot(
            mode,
            requestedMode,
            modeError,
            ReadCsvSetting(AllowedMethodsSettingKey),
            ReadCsvSetting(DeniedMethodsSettingKey),
            ReadCsvSetting(AllowedHighRiskMethodsSettingKey),
            ReadCsvSetting(DeniedEffectsSettingKey));
    }

    /// <summary>
    /// The order of checks decides precedence. Both deny lists override the allow list, and the
    /// allow list skips all mode rules. For example, a name listed in both DeniedMethods and
    /// AllowedMethods is denied. A high-risk method listed only in AllowedMethods is allowed even
    /// in "readOnly". Name matching here is case-sensitive.
    /// </summary>
    public RemoteOpsPolicyDecision Evaluate(RemoteOpsMethodDescriptor descriptor)
    {
        var snapshot = GetSnapshot();
        var deniedMethods = snapshot.DeniedMethods.ToHashSet(StringComparer.Ordinal);
        if (deniedMethods.Contains(descriptor.Name))
        {
            return Denied(descriptor, snapshot.Mode, $"Method '{descriptor.Name}' is explicitly denied by local Remote Ops policy.");
        }

        var deniedEffects = snapshot.DeniedEffects.ToHashSet(StringComparer.Ordinal);
        // The reason names the first of the descriptor's effects, in descriptor order, that
        // appears in the denied list.
        var deniedEffect = descriptor.Effects.FirstOrDefault(deniedEffects.Contains);
        if (deniedEffect is not null)
        {
            return Denied(descriptor, snapshot.Mode, $"Effect '{deniedEffect}' is explicitly denied by local Remote Ops policy.");
        }

        var allowedMethods = snapshot.AllowedMethods.ToHashSet(StringComparer.Ordinal);
        if (allowedMethods.Contains(descriptor.Name))
        {
            return Allowed(descriptor, snapshot.Mode);
        }

        // The snapshot mode is always one of the three canonical constants because GetModeState
        // normalises it. The default arm therefore handles "standard".
        return snapshot.Mode switch
        {
            ModeReadOnly => EvaluateReadOnly(descriptor, snapshot.Mode),
            ModeFull => Allowed(descriptor, snapshot.Mode),
            _ => EvaluateStandard(descriptor, snapshot)
        };
    }

    private RemoteOpsPolicyDecision EvaluateReadOnly(
        RemoteOpsMethodDescriptor descriptor,
        string mode)
    {
        // Both conditions must hold. A medium-risk "read" or a low-risk "mutation" is denied.
        return string.Equals(descriptor.Kind, ReadKind, StringComparison.Ordinal) &&
            string.Equals(descriptor.Risk, "low", StringComparison.Ordinal)
            ? Allowed(descriptor, mode)
            : Denied(descriptor, mode, "Policy mode 'readOnly' allows only low-risk read methods.");
    }

    private RemoteOpsPolicyDecision EvaluateStandard(
        RemoteOpsMethodDescriptor descriptor,
        RemoteOpsPolicySnapshot snapshot)
    {
        // Risk is checked before kind, so a high-risk read is denied too unless it is named in
        // AllowedHighRiskMethods.
        if (string.Equals(descriptor.Risk, "high", StringComparison.Ordinal))
        {
            var allowedHighRiskMethods = snapshot.AllowedHighRiskMethods.ToHashSet(StringComparer.Ordinal);
            return allowedHighRiskMethods.Contains(descriptor.Name)
                ? Allowed(descriptor, snapshot.Mode)
                : Denied(
                    descriptor,
                    snapshot.Mode,
                    $"Policy mode 'standard' denies high-risk method '{descriptor.Name}' unless it is listed in {AllowedHighRiskMethodsSettingKey}.");
        }

        // Any risk other than "high" passes when the kind is read, mutation or streamControl.
        // Every other kind is denied, whatever its risk.
        return string.Equals(descriptor.Kind, ReadKind, StringComparison.Ordinal) ||
            string.Equals(descriptor.Kind, MutationKind, StringComparison.Ordinal) ||
            string.Equals(descriptor.Kind, StreamControlKind, StringComparison.Ordinal)
            ? Allowed(descriptor, snapshot.Mode)
            : Denied(descriptor, snapshot.Mode, "Policy mode 'standard' allows reads, medium-risk mutations, medium-risk stream-control methods, and allowlisted high-risk methods.");
    }

    /// <summary>
    /// A setting that is missing or blank yields an empty list.
    /// </summary>
    private IReadOnlyList<string> ReadCsvSetting(string key) =>
        RemoteOpsPolicySettings.NormalizeCsvItems(_settings.Get(key));

    /// <summary>
    /// Allowed decisions carry a null reason. Denied carries its reason; otherwise both copy the
    /// same descriptor fields and the effective mode.
    /// </summary>
    private static RemoteOpsPolicyDecision Allowed(
        RemoteOpsMethodDescriptor descriptor,
        string mode) =>
        new(
            true,
            null,
            mode,
            descriptor.Name,
            descriptor.Domain,
            descriptor.Kind,
            descriptor.Risk,
            descriptor.Effects);

    private static RemoteOpsPolicyDecision Denied(
        RemoteOpsMethodDescriptor descriptor,
        string mode,
        string reason) =>
        new(
            false,
            reason,
            mode,
            descriptor.Name,
            descriptor.Domain,
            descriptor.Kind,
            descriptor.Risk,
            descriptor.Effects);
}

public static class RemoteOpsPolicySettings
{
    public static IReadOnlyList<string> Modes { get; } = [
        RemoteOpsPolicyService.ModeReadOnly,
        RemoteOpsPolicyService.ModeStandard,
        RemoteOpsPolicyService.ModeFull
    ];

    /// <summary>
    /// Returns the effective mode, the trimmed requested text (null when blank) and an error that
    /// is set only for unknown text. Matching ignores case, but the canonical constant is returned.
    /// Examples: " FULL " gives ("full", "FULL", null), and "admin" gives ("standard", "admin", an
    /// error message).
    /// </summary>
    public static (string Mode, string? RequestedMode, string? Error) GetModeState(string? requestedMode)
    {
        if (string.IsNullOrWhiteSpace(requestedMode))
        {
            return (RemoteOpsPolicyService.ModeStandard, null, null);
        }

        var normalized = requestedMode.Trim();
        if (string.Equals(normalized, RemoteOpsPolicyService.ModeReadOnly, StringComparison.OrdinalIgnoreCase))
        {
            return (RemoteOpsPolicyService.ModeReadOnly, normalized, null);
        }

        if (string.Equals(normalized, RemoteOpsPolicyService.ModeStandard, StringComparison.OrdinalIgnoreCase))
        {
            return (RemoteOpsPolicyService.ModeStandard, normalized, null);
        }

        if (string.Equals(normalized, RemoteOpsPolicyService.ModeFull, StringComparison.OrdinalIgnoreCase))
        {
            return (RemoteOpsPolicyService.ModeFull, normalized, null);
        }

        return (RemoteOpsPolicyService.ModeStandard, normalized, $"Unknown Remote Ops policy mode '{normalized}'; using '{RemoteOpsPolicyService.ModeStandard}'.");
    }

    /// <summary>
    /// Yields the canonical spelling for storage. For example, "ReadOnly" becomes "readOnly", and
    /// unknown or blank text becomes "standard".
    /// </summary>
    public static string NormalizeModeForStorage(string? requestedMode)
    {
        var (mode, _, error) = GetModeState(requestedMode);
        return error is null ? mode : RemoteOpsPolicyService.ModeStandard;
    }

    /// <summary>
    /// Splits on commas, semicolons, CR and LF, and trims and drops empty entries. It removes
    /// duplicates ignoring case, keeping the first spelling seen, then sorts ignoring case.
    /// Example: "b; A,a\nb" gives ["A", "b"].
    /// </summary>
    public static IReadOnlyList<string> NormalizeCsvItems(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        var items = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in text.Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (item.Length == 0)
            {
                continue;
            }

            items.TryAdd(item, item);
        }

        return items.Values
            .OrderBy((string item) => item, StringComparer.OrdinalIgnoreCase)
            .ThenBy((string item) => item, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Re-serialises the normalised list, so "b;a" is stored as "a,b". Blank input gives an empty
    /// string.
    /// </summary>
    public static string NormalizeCsvText(string? text) => string.Join(",", NormalizeCsvItems(text));
}
