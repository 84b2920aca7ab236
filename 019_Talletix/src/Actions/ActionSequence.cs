using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Talletix.Actions;

/// <summary>
/// Type of action sequence.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum SequenceType
{
    /// <summary>
    /// Typing/clicking workflow (autocomplete, form fill).
    /// </summary>
    Workflow,

    /// <summary>
    /// Data extraction sequence.
    /// </summary>
    Extraction,

    /// <summary>
    /// Utility/helper sequence.
    /// </summary>
    Utility
}

/// <summary>
/// Represents an action sequence for browser automation.
/// </summary>
public class ActionSequence
{
    /// <summary>
    /// A fresh GUID is assigned on construction; deserialization overwrites it when the JSON
    /// carries an id.
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString();

    [JsonProperty("name")]
    public string Name { get; set; } = "";

    [JsonProperty("description")]
    public string Description { get; set; } = "";

    [JsonProperty("urlPattern")]
    public string UrlPattern { get; set; } = "";

    /// <summary>
    /// Normalized domain extracted from UrlPattern for indexed lookups.
    /// E.g., "*.example.com/path" -> "example.com".
    /// </summary>
    [JsonProperty("urlDomain")]
    public string? UrlDomain { get; set; }

    /// <summary>
    /// Type of sequence: Workflow (typing), Extraction, or Utility.
    /// </summary>
    [JsonProperty("type")]
    public SequenceType Type { get; set; } = SequenceType.Workflow;

    /// <summary>
    /// Optional company ID for filtering by company.
    /// </summary>
    [JsonProperty("companyId")]
    public string? CompanyId { get; set; }

    /// <summary>
    /// Display tags (for UI filtering only).
    /// </summary>
    [JsonProperty("tags")]
    public List<string> Tags { get; set; } = new();

    /// <summary>
    /// Priority for URL matching. Higher = preferred when multiple patterns match.
    /// Default 0. Use 10 for site-specific, 20 for most specific.
    /// </summary>
    [JsonProperty("priority")]
    public int Priority { get; set; } = 0;

    /// <summary>
    /// Playback indexes Steps by position, so list order, not each step's Order value, decides
    /// execution order.
    /// </summary>
    [JsonProperty("steps")]
    public List<ActionStep> Steps { get; set; } = new();

    [JsonProperty("createdAt")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [JsonProperty("updatedAt")]
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Last time this sequence was used (for LRU ordering in UI).
    /// </summary>
    [JsonProperty("lastUsedAt")]
    public DateTime? LastUsedAt { get; set; }

    /// <summary>
    /// Version starts at 1 for new sequences; nothing in this class increments it.
    /// </summary>
    [JsonProperty("version")]
    public int Version { get; set; } = 1;

    /// <summary>
    /// Updates UrlDomain by extracting the domain from UrlPattern.
    /// </summary>
    public void UpdateUrlDomain()
    {
        // Null rather than empty signals that no domain could be derived, so a blank pattern never
        // indexes under an empty domain.
        if (string.IsNullOrWhiteSpace(UrlPattern))
        {
            UrlDomain = null;
            return;
        }

        // Remove wildcards and extract domain
        var cleaned = UrlPattern
            .Replace("*.", "")
            .Replace(".*", "")
            .Replace("*", "");

        // Try to extract host from pattern
        // Patterns like "example.com/path", "https://example.com/*", "*.example.com"
        if (Uri.TryCreate(cleaned.StartsWith("http") ? cleaned : "https://" + cleaned, UriKind.Absolute, out var uri))
        {
            // TrimStart guards against a leading dot left when a pattern such as ".example.com"
            // had no wildcard to strip.
            UrlDomain = uri.Host.TrimStart('.');
            return;
        }

        // Fallback regex extraction from URL pattern
        var match = Regex.Match(cleaned, @"([a-zA-Z0-9-]+\.[a-zA-Z]{2,})");
        // Only the first dotted label pair is taken, so "a.b.example.com" yields "a.b" rather than
        // the registrable domain.
        UrlDomain = match.Success ? match.Value : null;
    }

    /// <summary>
    /// Checks if this sequence's URL pattern matches the given URL.
    /// </summary>
    public bool MatchesUrl(string url)
    {
        // Returning false here means a sequence with no pattern never matches any URL, including
        // one that is blank.
        if (string.IsNullOrWhiteSpace(UrlPattern) || string.IsNullOrWhiteSpace(url))
            return false;

        // Escape runs before the wildcard swap, so "*" and "?" arrive as "\*" and "\?" and every
        // other regex character stays literal.
        try
        {
            // Convert glob pattern to regex
            // * matches any characters, ? matches single character
            var regex = "^" +
                        Regex.Escape(UrlPattern)
                             .Replace(@"\*", ".*")
                             .Replace(@"\?", ".") +
                        "$";

            return Regex.IsMatch(url, regex, RegexOptions.IgnoreCase);
        }
        catch
        {
            // A pattern that still yields an invalid regex counts as a non-match instead of
            // throwing during lookup.
            return false;
        }
    }

    /// <summary>
    /// Gets the pattern match specificity (higher = more specific).
    /// Used for URL matching priority ordering.
    /// </summary>
    public int GetPatternSpecificity()
    {
        // Blank patterns score zero, which ties them with a short pattern whose wildcard penalty
        // cancels its length.
        if (string.IsNullOrWhiteSpace(UrlPattern))
            return 0;

        // More wildcards = less specific
        var wildcardCount = UrlPattern.Count(c => c == '*');

        // Longer pattern (excluding wildcards) = more specific
        var literalLength = UrlPattern.Replace("*", "").Length;

        // Priority adds a significant boost
        return (literalLength * 10) - (wildcardCount * 5) + (Priority * 100);
    }
}
