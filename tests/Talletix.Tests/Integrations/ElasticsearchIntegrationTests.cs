/*
 * Runs the Elasticsearch script service from the desktop registration against a live cluster; the
 * constructor fails at once when the port is closed. Every test instance writes to its own fresh
 * index, so documents never leak between tests, and covers bulk chunking and counts, raw search
 * responses and the errors both calls raise.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Talletix.Scripting;
using Xunit;

namespace Talletix.Tests.Integrations;

public sealed class ElasticsearchIntegrationTests : IDisposable
{
    /// <summary>
    /// Each test gets its own container, disposed in Dispose.
    /// </summary>
    private readonly ServiceProvider _services = IntegrationServers.DesktopServices();
    private readonly ElasticsearchConnectionOptions _connection = new("es-tests", IntegrationServers.Elasticsearch);
    /// <summary>
    /// Unique keeps the prefix plus 12 lower-case hex digits, for example 18 characters for
    /// "books-", which fits the lower-case names Elasticsearch requires.
    /// </summary>
    private readonly string _index = IntegrationServers.Unique("books-");
    private IElasticsearchScriptService Es => _services.GetRequiredService<IElasticsearchScriptService>();

    /// <summary>
    /// Fails at once when no cluster listens, not later on a timeout.
    /// </summary>
    public ElasticsearchIntegrationTests() => IntegrationServers.Require("Elasticsearch", new Uri(IntegrationServers.Elasticsearch));

    public void Dispose() => _services.Dispose();

    [Fact]
    public async Task Ping_ReachesTheCluster()
    {
        Assert.True(await Es.PingAsync(_connection));
    }

    [Fact]
    public async Task Bulk_SendsChunksAndCountsEveryDocument()
    {
        // Three documents with a chunk size of 2 go out as two chunks, 2 and 1, and the counts are
        // summed over both.
        var (total, indexed, failed) = await Es.BulkAsync(_connection, _index, "[{\"t\":1},{\"t\":2},{\"t\":3}]", chunkSize: 2);

        Assert.Equal((3, 3, 0), (total, indexed, failed));
    }

    [Fact]
    public async Task Search_ReturnsTheRawResponseOfTheQuery()
    {
        // The search right after bulk expects the three books to be found already.
        await Es.BulkAsync(_connection, _index, "[{\"title\":\"Dune\",\"year\":1965},{\"title\":\"Neuromancer\",\"year\":1984},{\"title\":\"Hyperion\",\"year\":1989}]");

        // The range keeps 1984 and 1989 and drops 1965.
        var body = await Es.SearchAsync(_connection, _index, "{\"query\":{\"range\":{\"year\":{\"gte\":1980}}},\"size\":10}");

        using var doc = JsonDocument.Parse(body!);
        // Sorting the titles makes the check independent of hit ranking.
        var titles = doc.RootElement.GetProperty("hits").GetProperty("hits").EnumerateArray()
            .Select(h => h.GetProperty("_source").GetProperty("title").GetString()).Order();
        Assert.Equal(new[] { "Hyperion", "Neuromancer" }, titles);
    }

    [Fact]
    public async Task Bulk_RefusesAnythingButAnArray_AndSearchFailureCarriesTheServerReason()
    {
        // A single object instead of a JSON array is refused as an argument.
        await Assert.ThrowsAsync<ArgumentException>(() => Es.BulkAsync(_connection, _index, "{\"t\":1}"));
        // A fresh name means the index is missing, and the server's error type appears in the
        // exception message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Es.SearchAsync(_connection, IntegrationServers.Unique("missing-"), "{}"));
        Assert.Contains("index_not_found_exception", error.Message);
    }
}
