namespace Talletix.Semantics.Execution;

/// <summary>
/// The two certification modes a lease may ask for, each named by the capability that requests it;
/// the same name is the contract of the evidence it produces.
/// </summary>
public static class EnterpriseExtractorCertificationCapabilities
{
    public const string Quick = "extractor-quick-certification-v1";
    public const string Coverage = "extractor-coverage-certification-v1";

    /// <summary>Exactly one of the two capabilities resolves its mode ("quick" or "coverage"); none or both resolve nothing.</summary>
    public static bool TryResolveMode(IEnumerable<string>? capabilities, out string mode)
    {
        var set = capabilities?.ToHashSet(StringComparer.Ordinal) ?? [];
        bool quick = set.Contains(Quick), coverage = set.Contains(Coverage);
        mode = quick && !coverage ? "quick" : coverage && !quick ? "coverage" : string.Empty;
        return mode.Length != 0;
    }

    /// <summary>The evidence contract of a mode; any mode other than "coverage" is quick.</summary>
    public static string ContractForMode(string? mode) => mode == "coverage" ? Coverage : Quick;
}
