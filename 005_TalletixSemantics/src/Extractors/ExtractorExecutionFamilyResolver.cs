namespace Talletix.Semantics.Extractors;

/// <summary>
/// The execution family a descriptor runs in: "browser" when a side effect drives a browser
/// (browser, dom., navigate), its profile names one, or a browser is required; otherwise "api".
/// </summary>
public static class ExtractorExecutionFamilyResolver
{
    public static string Resolve(string? profile, IEnumerable<string> sideEffects, bool requiresBrowser)
    {
        ArgumentNullException.ThrowIfNull(sideEffects);
        return requiresBrowser ||
            sideEffects.Any(static effect => effect.Contains("browser", StringComparison.OrdinalIgnoreCase) ||
                effect.Contains("dom.", StringComparison.OrdinalIgnoreCase) || effect.Contains("navigate", StringComparison.OrdinalIgnoreCase)) ||
            (profile?.Contains("browser", StringComparison.OrdinalIgnoreCase) ?? false)
            ? "browser" : "api";
    }
}
