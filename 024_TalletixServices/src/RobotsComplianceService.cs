using Talletix.Data;
using Talletix.Scripting;
using Robots.Txt.Parser;
using System.Collections.Concurrent;
using System.Net;
using System.IO;
using System.Net.Http;
using System.Text;

namespace Talletix.Services
{
    /// <summary>
    /// Conformité robots.txt — RFC 9309 (Robots Exclusion Protocol).
    /// Détecte le fichier robots.txt, parse les règles, journalise les violations.
    /// Cache par domaine avec TTL.
    /// </summary>
    public class RobotsComplianceService : IRobotsComplianceService
    {
        private static readonly TimeSpan CacheTtl = TimeSpan.FromHours(1);
        private static readonly Robots.Txt.Parser.ProductToken TalletixBot = Robots.Txt.Parser.ProductToken.Parse("Talletix");

        private readonly HttpClient _httpClient;
        private readonly IAppSettingsRepository _appSettings;
        private readonly IConsoleLogger _logger;
        public bool Enabled
        {
            // Any stored value other than "false" counts as enabled, including a missing setting.
            get => _appSettings.Get("RobotsCompliance") != "false";
            set => _appSettings.Set("RobotsCompliance", value ? "true" : "false");
        }

        public bool EnforceCrawlDelay
        {
            // Same rule as Enabled: only the value "false" turns waiting off.
            get => _appSettings.Get("RobotsCrawlDelay") != "false";
            set => _appSettings.Set("RobotsCrawlDelay", value ? "true" : "false");
        }
        private readonly ConcurrentDictionary<string, CachedRobotsTxt> _cache = new();
        private readonly ConcurrentDictionary<string, DateTime> _lastRequestTime = new();


        public RobotsComplianceService(IAppSettingsRepository appSettings, IConsoleLogger logger)
        {
            // The service owns this HttpClient and reuses it for every origin, and responses are
            // decompressed transparently.
            _httpClient = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            });
            _httpClient.DefaultRequestHeaders.Add("Accept-Encoding", "gzip, deflate");
            _appSettings = appSettings;
            _logger = logger;
        }

        /// <summary>
        /// Vérifie si l'URL est autorisée par robots.txt.
        /// Retourne (allowed, crawlDelayFromRobots).
        /// </summary>
        public async Task<(bool allowed, TimeSpan? crawlDelay)> CheckAsync(
            string url, CancellationToken cancellationToken = default)
        {
            // When compliance is off, every URL is allowed and no delay is reported.
            if (!Enabled)
                return (true, null);

            // URLs that cannot be parsed, or that are not HTTP(S), are not checked and count as
            // allowed.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return (true, null);

            if (uri.Scheme != "http" && uri.Scheme != "https")
                return (true, null);

            try
            {
                var robotsTxt = await GetRobotsTxtAsync(uri, cancellationToken);

                if (robotsTxt == null)
                    return (true, null); // no robots.txt → allow

                var allowed = true;

                // Check if URL is allowed for our bot — use ProductToken not string
                if (robotsTxt.TryGetRules(TalletixBot, out var rules))
                {
                    // The query string is part of the matched path, but the fragment is not. If no
                    // rules are found for the Talletix token, allowed stays true.
                    allowed = rules.IsAllowed(uri.PathAndQuery);
                }

                if (!allowed)
                    _logger.Log("WARN", $"[Robots] Blocked by robots.txt: {url}");

                // PAS de crawl-delay ici — appliqué côté appelant, après LimitWorkerCount
                // Récupérer le delay mais ne pas l'appliquer ici
                TimeSpan? crawlDelay = null;
                // The delay is only reported here, and callers pass it to ApplyCrawlDelayAsync. A
                // declared value of 2 becomes a TimeSpan of 2 seconds.
                if (robotsTxt.TryGetCrawlDelay(TalletixBot, out var delaySeconds))
                {
                    crawlDelay = TimeSpan.FromSeconds(delaySeconds);
                    _logger.Log("INFO", $"[Robots] Crawl-delay declared: {crawlDelay.Value.TotalSeconds}s for {uri.Host}");
                }

                return (allowed, crawlDelay);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Cancellation is rethrown above, so a stopped crawl is never read as permission.
                // Any other failure allows the URL.
                _logger.Log("WARN", $"[Robots] Check failed for {uri.Host}: {ex.Message}");
                return (true, null);
            }
        }
        /// <summary>
        /// Applique le crawl-delay travail APRES LimitWorkerCount.
        /// </summary>
        public async Task ApplyCrawlDelayAsync(
            string url, TimeSpan crawlDelay, CancellationToken cancellationToken = default)
        {
            if (!EnforceCrawlDelay)
            {
                // new Uri throws on a relative or malformed URL, even when the delay is not
                // enforced.
                _logger.Log("INFO", $"[Robots] Crawl-delay {crawlDelay.TotalSeconds}s for {new Uri(url).Host} (not enforced)");
                return;
            }

            var uri = new Uri(url);
            // Delays are tracked per host only, so http and https on one host share one timer. The
            // robots cache below keeps them apart.
            var domain = uri.Host;
            var now = DateTime.UtcNow;

            // The first request to a host never waits. It only records the time. Each later
            // request takes the next free slot in one atomic step, so callers on one host are
            // spaced by the delay.
            var slot = _lastRequestTime.AddOrUpdate(domain, now,
                (_, lastTime) => lastTime + crawlDelay > now ? lastTime + crawlDelay : now);
            var wait = slot - now;
            if (wait > TimeSpan.Zero)
            {
                // Example: with a 5 s delay and the last request 2 s ago, this waits 3 s.
                _logger.Log("INFO", $"[Robots] Crawl-delay: waiting {wait.TotalMilliseconds:F0}ms for {domain} before {url}");
                await Task.Delay(wait, cancellationToken);
            }

            // The stored time is the slot taken by this request, so the next delay counts from it.
        }
        // ── Internals ──


        private async Task<Robots.Txt.Parser.IRobotsTxt?> GetRobotsTxtAsync(Uri uri, CancellationToken cancellationToken = default)
        {
            // One entry per scheme, host and port (RFC 9309 §2.3): robots.txt is read from the
            // page's own origin.
            var originKey = uri.GetLeftPart(UriPartial.Authority);

            // Check cache
            if (_cache.TryGetValue(originKey, out var cached))
            {
                // Expired entries are not removed but replaced by the refetch below. A cached null
                // still counts as a hit, so a failed fetch is not retried until the hour is up.
                if (DateTime.UtcNow - cached.FetchedAt < CacheTtl)
                    return cached.Value;
            }

            // Fetch robots.txt
            try
            {
                var client = new DynamicRobotClient(_httpClient, new Uri(originKey));
                var robotsTxt = await client.LoadRobotsTxtAsync(cancellationToken);
                _cache[originKey] = new CachedRobotsTxt(robotsTxt, DateTime.UtcNow);
                _logger.Log("INFO", $"[Robots] Loaded robots.txt for {originKey}");
                return robotsTxt;
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                // No robots.txt or failed to fetch → cache null meaning "allow all"
                _logger.Log("WARN", $"[Robots] Failed to fetch robots.txt for {originKey} — allowing access");
                // Caching null stops a failing site from being fetched again on every check.
                _cache[originKey] = new CachedRobotsTxt(null, DateTime.UtcNow);
                return null;
            }
        }


        // ── Types ──

        private record CachedRobotsTxt(Robots.Txt.Parser.IRobotsTxt? Value, DateTime FetchedAt);

        /// <summary>
        /// IRobotClient dynamique qui accepte le baseAddress en paramètre.
        /// </summary>
        private class DynamicRobotClient : Robots.Txt.Parser.IRobotClient
        {
            private readonly HttpClient _httpClient;
            private readonly Uri _baseAddress;

            public DynamicRobotClient(HttpClient httpClient, Uri baseAddress)
            {
                _httpClient = httpClient;
                _baseAddress = baseAddress;
            }

            Uri Robots.Txt.Parser.IRobotClient.BaseAddress => _baseAddress;

            public async Task<Robots.Txt.Parser.IRobotsTxt> LoadRobotsTxtAsync(CancellationToken cancellationToken = default)
            {
                var robotsUri = new Uri(_baseAddress, "/robots.txt");
                var request = new HttpRequestMessage(HttpMethod.Get, robotsUri);
                request.Headers.Add("Accept", "text/plain,*/*");

                var response = await _httpClient.SendAsync(request, cancellationToken);
                // A client error means there are no usable rules, so an empty file is parsed and
                // nothing is disallowed.
                if ((int)response.StatusCode is >= 400 and <= 499)
                    return await new RobotsTxtParser(this).ReadFromStreamAsync(new MemoryStream(Encoding.UTF8.GetBytes("")), cancellationToken);

                // A server error is treated as a full disallow for every agent, and that result is
                // cached for the hour like any other.
                if ((int)response.StatusCode is >= 500)
                    return await new RobotsTxtParser(this).ReadFromStreamAsync(
                        new MemoryStream(Encoding.UTF8.GetBytes("User-agent: *\nDisallow: /\n")), cancellationToken);

                // Any other status has its response body parsed as robots.txt.
                var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                try
                {
                    var parser = new RobotsTxtParser(this);
                    return await parser.ReadFromStreamAsync(stream, cancellationToken);
                }
                finally
                {
                    if (stream is not null) await stream.DisposeAsync();
                }
            }

            // No sitemap support needed
            IAsyncEnumerable<UrlSetItem> Robots.Txt.Parser.IRobotClient.LoadSitemapsAsync(
                Uri uri, DateTime? modifiedSince, CancellationToken cancellationToken)
                => EmptyAsync();

            /// <summary>
            /// Always an empty sequence. The await only lets the method be an async iterator.
            /// </summary>
            private static async IAsyncEnumerable<UrlSetItem> EmptyAsync(
                [System.Runtime.CompilerServices.EnumeratorCancellation]
                CancellationToken ct = default)
            {
                await Task.CompletedTask;
                yield break;
            }
        }
    }
}
