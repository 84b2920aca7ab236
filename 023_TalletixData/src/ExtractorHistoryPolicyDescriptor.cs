/*
 * These classes are the JSON shape of a history policy: baseline, drop and spike sections under
 * one root object, each bound to the camelCase key in its attribute. Every setting is nullable, so
 * a key that is absent deserializes as null and stays distinct from an explicit zero or false.
 */
using System.Text.Json.Serialization;

namespace Talletix.Data;

public sealed class ExtractorHistoryPolicyDescriptor
{
    /// <summary>
    /// A null section means the key was missing or null in the JSON, so code that reads a section
    /// must check for null first.
    /// </summary>
    [JsonPropertyName("baseline")]
    public ExtractorHistoryBaselinePolicyDescriptor? Baseline { get; set; }

    [JsonPropertyName("drop")]
    public ExtractorHistoryDropPolicyDescriptor? Drop { get; set; }

    [JsonPropertyName("spike")]
    public ExtractorHistorySpikePolicyDescriptor? Spike { get; set; }
}

public sealed class ExtractorHistoryBaselinePolicyDescriptor
{
    [JsonPropertyName("mode")]
    public string? Mode { get; set; }

    [JsonPropertyName("window")]
    public int? Window { get; set; }

    [JsonPropertyName("minHealthyRuns")]
    public int? MinHealthyRuns { get; set; }

    [JsonPropertyName("requireTraversalComplete")]
    public bool? RequireTraversalComplete { get; set; }
}

public sealed class ExtractorHistoryDropPolicyDescriptor
{
    /// <summary>
    /// Drop pairs a percent with a minimum item count at both a warning and an error level; spike
    /// has only the warning pair.
    /// </summary>
    [JsonPropertyName("warningPercent")]
    public double? WarningPercent { get; set; }

    [JsonPropertyName("warningMinItems")]
    public int? WarningMinItems { get; set; }

    [JsonPropertyName("errorPercent")]
    public double? ErrorPercent { get; set; }

    [JsonPropertyName("errorMinItems")]
    public int? ErrorMinItems { get; set; }
}

public sealed class ExtractorHistorySpikePolicyDescriptor
{
    [JsonPropertyName("warningPercent")]
    public double? WarningPercent { get; set; }

    [JsonPropertyName("warningMinItems")]
    public int? WarningMinItems { get; set; }
}
