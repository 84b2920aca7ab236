// Stand-in for the Robots.Txt.Parser package: product tokens, the client contract, the parser and
// the parsed robots.txt with RFC 9309 rule matching.
namespace Robots.Txt.Parser;

/// <summary>A user-agent product token; compared case-insensitively.</summary>
public sealed class ProductToken : IEquatable<ProductToken>
{
    private ProductToken(string value) => Value = value;

    public string Value { get; }

    public static ProductToken Wildcard { get; } = new("*");

    public static ProductToken Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A product token is required.", nameof(value));
        return new ProductToken(value.Trim());
    }

    public bool Equals(ProductToken? other) => other is not null && string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase);
    public override bool Equals(object? obj) => Equals(obj as ProductToken);
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Value);
    public override string ToString() => Value;
}

/// <summary>One sitemap url entry.</summary>
public sealed class UrlSetItem
{
    public UrlSetItem(Uri location, DateTime? lastModified = null)
    {
        Location = location;
        LastModified = lastModified;
    }

    public Uri Location { get; }
    public DateTime? LastModified { get; }
}

/// <summary>Loads robots.txt and sitemaps for one site.</summary>
public interface IRobotClient
{
    Uri BaseAddress { get; }
    Task<IRobotsTxt> LoadRobotsTxtAsync(CancellationToken cancellationToken = default);
    IAsyncEnumerable<UrlSetItem> LoadSitemapsAsync(Uri uri, DateTime? modifiedSince = null, CancellationToken cancellationToken = default);
}

/// <summary>The rules of one user-agent group.</summary>
public interface IRobotRuleChecker
{
    bool IsAllowed(string path);
}

/// <summary>A parsed robots.txt file.</summary>
public interface IRobotsTxt
{
    /// <summary>Rules of the group naming the agent, else of the <c>*</c> group; false when neither exists.</summary>
    bool TryGetRules(ProductToken userAgent, out IRobotRuleChecker ruleChecker);

    /// <summary>The Crawl-delay (seconds) of the group chosen as for <see cref="TryGetRules"/>.</summary>
    bool TryGetCrawlDelay(ProductToken userAgent, out int crawlDelay);

    IReadOnlyCollection<Uri> SitemapUrls { get; }
}

/// <summary>Reads robots.txt text into an <see cref="IRobotsTxt"/>.</summary>
public sealed class RobotsTxtParser
{
    private readonly IRobotClient _client;

    public RobotsTxtParser(IRobotClient client) => _client = client;

    public async Task<IRobotsTxt> ReadFromStreamAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        using var reader = new StreamReader(stream);
        var text = await reader.ReadToEndAsync(cancellationToken);
        return Parse(text, _client.BaseAddress);
    }

    private static RobotsTxt Parse(string text, Uri baseAddress)
    {
        var groups = new List<RobotsTxt.Group>();
        var sitemaps = new List<Uri>();
        RobotsTxt.Group? current = null;
        var collectingAgents = false;

        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine;
            var hash = line.IndexOf('#');
            if (hash >= 0) line = line[..hash];
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            var key = line[..colon].Trim().ToLowerInvariant();
            var value = line[(colon + 1)..].Trim();

            switch (key)
            {
                case "user-agent":
                    // Consecutive user-agent lines share one group (RFC 9309 §2.1).
                    if (!collectingAgents || current is null)
                    {
                        current = new RobotsTxt.Group();
                        groups.Add(current);
                    }
                    current.Agents.Add(value);
                    collectingAgents = true;
                    break;
                case "allow":
                case "disallow":
                    collectingAgents = false;
                    // An empty Disallow allows everything, so it adds no rule.
                    if (current is not null && value.Length > 0)
                        current.Rules.Add(new RobotsTxt.Rule(key == "allow", value));
                    break;
                case "crawl-delay":
                    collectingAgents = false;
                    if (current is not null && double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var delay))
                        current.CrawlDelay = (int)Math.Ceiling(delay);
                    break;
                case "sitemap":
                    if (Uri.TryCreate(baseAddress, value, out var sitemap)) sitemaps.Add(sitemap);
                    break;
                default:
                    collectingAgents = false;
                    break;
            }
        }

        return new RobotsTxt(groups, sitemaps);
    }
}

internal sealed class RobotsTxt : IRobotsTxt
{
    private readonly List<Group> _groups;

    public RobotsTxt(List<Group> groups, List<Uri> sitemaps)
    {
        _groups = groups;
        SitemapUrls = sitemaps;
    }

    public IReadOnlyCollection<Uri> SitemapUrls { get; }

    public bool TryGetRules(ProductToken userAgent, out IRobotRuleChecker ruleChecker)
    {
        var group = Find(userAgent);
        ruleChecker = group ?? new Group();
        return group is not null;
    }

    public bool TryGetCrawlDelay(ProductToken userAgent, out int crawlDelay)
    {
        var group = Find(userAgent);
        crawlDelay = group?.CrawlDelay ?? 0;
        return group?.CrawlDelay is not null;
    }

    private Group? Find(ProductToken userAgent)
    {
        var named = _groups.Where(g => g.Agents.Any(a => a != "*" && ProductToken.Parse(a).Equals(userAgent))).ToList();
        if (named.Count == 0) named = _groups.Where(g => g.Agents.Contains("*")).ToList();
        if (named.Count == 0) return null;
        // Several groups for the same agent are combined into one (RFC 9309 §2.2.1).
        var merged = new Group { CrawlDelay = named.Select(g => g.CrawlDelay).FirstOrDefault(d => d is not null) };
        foreach (var group in named) merged.Rules.AddRange(group.Rules);
        return merged;
    }

    internal sealed class Group : IRobotRuleChecker
    {
        public List<string> Agents { get; } = [];
        public List<Rule> Rules { get; } = [];
        public int? CrawlDelay { get; set; }

        /// <summary>The longest matching rule wins; on equal length Allow wins; no match allows (RFC 9309 §2.2.2).</summary>
        public bool IsAllowed(string path)
        {
            if (string.IsNullOrEmpty(path)) path = "/";
            if (path == "/robots.txt") return true;
            Rule? best = null;
            foreach (var rule in Rules)
            {
                if (!rule.Matches(path)) continue;
                if (best is null || rule.Pattern.Length > best.Pattern.Length || (rule.Pattern.Length == best.Pattern.Length && rule.Allow))
                    best = rule;
            }
            return best?.Allow ?? true;
        }
    }

    internal sealed record Rule(bool Allow, string Pattern)
    {
        /// <summary><c>*</c> matches any run of characters, a final <c>$</c> anchors the end.</summary>
        public bool Matches(string path)
        {
            var anchored = Pattern.EndsWith('$');
            var parts = (anchored ? Pattern[..^1] : Pattern).Split('*');
            if (!path.StartsWith(parts[0], StringComparison.Ordinal)) return false;
            var position = parts[0].Length;
            for (var i = 1; i < parts.Length; i++)
            {
                // The last piece of an anchored pattern must sit at the very end.
                if (anchored && i == parts.Length - 1)
                    return path.Length - position >= parts[i].Length && path.EndsWith(parts[i], StringComparison.Ordinal);
                var found = path.IndexOf(parts[i], position, StringComparison.Ordinal);
                if (found < 0) return false;
                position = found + parts[i].Length;
            }
            return !anchored || position == path.Length;
        }
    }
}
