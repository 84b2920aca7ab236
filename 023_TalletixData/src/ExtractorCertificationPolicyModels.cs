using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talletix.Data;

/// <summary>
/// Parsed certification mode requested by the caller. The persisted mode remains
/// open-ended; this closed value is only the supported certifier contract.
/// </summary>
public sealed record ExtractorCertificationModeOptions(
	int? TimeoutMs,
	int? MaxResults,
	int? MaxPages,
	int? MaxSections,
	bool? RequireTraversalComplete,
	bool Configured);

/// <summary>
/// Browser readiness contract for a role loaded from another route. The metadata
/// describes proof only; it is not a model-scoring rule or collector vocabulary.
/// Either a literal selector or a closed light-to-open-shadow host path must be
/// configured for readiness.
/// </summary>
public sealed record ExtractorLinkedCertificationReadiness(
	[property: JsonPropertyName("selector")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Selector,
	[property: JsonPropertyName("shadowPath")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? ShadowPath)
{
	/// <summary>
	/// Derived only and never serialized; a null or empty path counts as not using the shadow path.
	/// </summary>
	[JsonIgnore]
	public bool UsesShadowPath =>
		ShadowPath is { Count: > 0 };

	/// <summary>
	/// ShadowPath stays null so it is omitted when writing JSON, leaving only "selector".
	/// </summary>
	public static ExtractorLinkedCertificationReadiness ForSelector(string selector) =>
		new(selector, null);

	/// <summary>
	/// ToArray snapshots the sequence, so later changes to the source don't alter the record. An
	/// empty sequence yields UsesShadowPath false with no selector set.
	/// </summary>
	public static ExtractorLinkedCertificationReadiness ForShadowPath(IEnumerable<string> shadowPath) =>
		new(null, shadowPath.ToArray());
}

/// <summary>
/// Seed for a browser context scoped to linked labels or sections. The listing
/// browser still chooses when to capture it; DevTools remains Recon-only.
/// </summary>
public sealed record ExtractorLinkedCertificationPolicy(
	string Role,
	bool Enabled,
	string TargetUrlBinding,
	IReadOnlyDictionary<string, JsonElement> InputBindings,
	int QuickMaxSamples,
	int CoverageMaxSamples,
	int NavigationTimeoutMs,
	int NavigationMaxAttempts,
	int NavigationInitialBackoffMs,
	ExtractorLinkedCertificationReadiness Readiness,
	int MaxRenderedDomBytes);
