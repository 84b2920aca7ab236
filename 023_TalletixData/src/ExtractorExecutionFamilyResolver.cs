/*
 * Classifies a descriptor as "browser" or "api". It is "browser" when any side effect contains
 * browser, dom. or navigate, or when the profile contains browser, all ignoring case; every other
 * descriptor is "api".
 */
namespace Talletix.Data;

/// <summary>
/// Resolves the stable execution-family taxonomy for a descriptor.
/// </summary>
public static class ExtractorExecutionFamilyResolver
{
    public static string Resolve(ExtractorDescriptorRecord descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        // A null Profile counts as no match, and an empty SideEffects list matches nothing, so
        // such a descriptor falls through to "api".
        if (descriptor.SideEffects.Any(effect =>
                effect.Contains("browser", StringComparison.OrdinalIgnoreCase) ||
                effect.Contains("dom.", StringComparison.OrdinalIgnoreCase) ||
                effect.Contains("navigate", StringComparison.OrdinalIgnoreCase)) ||
            (descriptor.Profile?.Contains("browser", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            return "browser";
        }

        return "api";
    }
}
