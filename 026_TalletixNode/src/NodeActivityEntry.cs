/*
 * Activity log record rendered as one line with time, level and source.
 */
namespace Talletix.Node;

public sealed record NodeActivityEntry(DateTimeOffset Timestamp, string Level, string Source, string Message)
{
    public string Format() => $"[{Timestamp:HH:mm:ss}] [{Level}] [{Source}] {Message}";
}
