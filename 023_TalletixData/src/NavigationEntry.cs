/*
 * Stores one navigation in a tab, with its URL, title, status, type, referrer, time and duration.
 */
namespace Talletix.Data;

public class NavigationEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Url { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string TabId { get; set; } = string.Empty;
    public string TabName { get; set; } = string.Empty;
    /// <summary>
    /// Timestamp and HttpStatusCode keep their defaults, MinValue and 0, until they are set.
    /// </summary>
    public DateTime Timestamp { get; set; }
    public int HttpStatusCode { get; set; }
    public NavigationType NavigationType { get; set; }
    public string? Referrer { get; set; }
    public long DurationMs { get; set; }
}
