/*
 * Captures one HTTP request and its response as seen in a tab, with headers, bodies, status,
 * timing and resource type.
 */
namespace Talletix.Data;

public class NetworkTrafficEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string TabId { get; set; } = string.Empty;
    public string TabName { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// Headers start as empty dictionaries, so callers can add to them without a null check, and
    /// each header name maps to a single string.
    /// </summary>
    public Dictionary<string, string> RequestHeaders { get; set; } = new();
    /// <summary>
    /// A body can be held as bytes or referenced through its path field, and its size and truncated
    /// flag are recorded beside it.
    /// </summary>
    public byte[]? RequestBody { get; set; }
    public string? RequestBodyPath { get; set; }
    public long RequestBodySize { get; set; }
    public bool RequestBodyTruncated { get; set; }
    public int ResponseStatusCode { get; set; }
    public string? ResponseReasonPhrase { get; set; }
    public Dictionary<string, string> ResponseHeaders { get; set; } = new();
    public byte[]? ResponseBody { get; set; }
    public string? ResponseBodyPath { get; set; }
    public long ResponseBodySize { get; set; }
    public bool ResponseBodyTruncated { get; set; }
    public string? ContentType { get; set; }
    public long ContentLength { get; set; }
    public string? Initiator { get; set; }
    public long DurationMs { get; set; }
    /// <summary>
    /// ResourceType is "Other" until a type is assigned.
    /// </summary>
    public string ResourceType { get; set; } = "Other";
}
