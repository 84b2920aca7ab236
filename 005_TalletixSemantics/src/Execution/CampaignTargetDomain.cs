using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Talletix.Semantics.Execution;

/// <summary>
/// The one host a campaign may visit, in canonical form: lower-case ASCII (IDNA), no trailing
/// dot, labels of letters, digits and inner hyphens.
/// </summary>
public static class CampaignTargetDomain
{
    private static readonly IdnMapping Idn = new() { UseStd3AsciiRules = true };

    public static bool TryNormalize(string? value, [NotNullWhen(true)] out string? normalized)
    {
        normalized = null;
        string trimmed = value?.Trim().TrimEnd('.') ?? "";
        if (trimmed.Length == 0) return false;
        string ascii;
        try { ascii = Idn.GetAscii(trimmed).ToLowerInvariant(); }
        catch (ArgumentException) { return false; }
        if (ascii.Length > 253 || ascii.Split('.').Any(static label =>
                label.Length is 0 or > 63 || label[0] == '-' || label[^1] == '-' ||
                !label.All(static c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-'))) return false;
        normalized = ascii;
        return true;
    }

    public static string NormalizeOrEmpty(string? value) => TryNormalize(value, out string? normalized) ? normalized : "";
}
