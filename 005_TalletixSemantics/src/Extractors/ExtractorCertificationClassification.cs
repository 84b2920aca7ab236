namespace Talletix.Semantics.Extractors;

/// <summary>
/// Reads the status an extractor reports about its own run into the certification vocabulary, so
/// a run can be judged healthy without trusting free-form text.
/// </summary>
public static class ExtractorCertificationClassification
{
    private static readonly string[] Known =
    [
        "qualified", "qualified_empty", "source_data_bad", "site_changed", "blocked", "navigation_failed", "script_bug",
        "timeout", "cancelled", "inconclusive", "not_observed", "not_extracted", "not_certifiable"
    ];

    /// <summary>
    /// Lowercases and joins words with underscores ("Qualified Empty" becomes "qualified_empty");
    /// "succeeded", "success" and "ok" read as qualified and "empty" as qualified_empty. Blank input
    /// gives null and any other unknown word gives inconclusive.
    /// </summary>
    public static string? NormalizeReportedStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status)) return null;
        var value = string.Join('_', status.Trim().ToLowerInvariant().Split([' ', '-'], StringSplitOptions.RemoveEmptyEntries));
        return value switch
        {
            "succeeded" or "success" or "ok" => "qualified",
            "empty" => "qualified_empty",
            _ => Known.Contains(value, StringComparer.Ordinal) ? value : "inconclusive"
        };
    }

    /// <summary>Only a qualified run, with or without items, counts as healthy.</summary>
    public static bool IsHealthy(string? status) => status is "qualified" or "qualified_empty";
}
