namespace Talletix.Semantics.Extractors;

/// <summary>Reads the status an extractor reports about its own run into the certification vocabulary.</summary>
public static class ExtractorCertificationClassification
{
    private static readonly string[] Known = ["qualified", "qualified_empty", "source_data_bad", "site_changed", "blocked",
        "navigation_failed", "script_bug", "timeout", "cancelled", "inconclusive", "not_observed", "not_extracted", "not_certifiable"];

    /// <summary>Lower-case snake_case, with "ok"/"success"/"succeeded" read as qualified and "empty" as qualified_empty; unknown text gives null.</summary>
    public static string? NormalizeReportedStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status)) return null;
        string value = status.Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        value = value switch { "ok" or "success" or "succeeded" => "qualified", "empty" => "qualified_empty", _ => value };
        return Known.Contains(value, StringComparer.Ordinal) ? value : null;
    }

    /// <summary>Only a qualified run, with or without items, is healthy.</summary>
    public static bool IsHealthy(string? status) => status is "qualified" or "qualified_empty";
}
