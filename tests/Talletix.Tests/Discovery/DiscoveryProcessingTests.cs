/*
 * Checks the discovery schema validator and the result stream writer against fixtures built from
 * one listing schema. The validator tests call TryCreate directly so that refusals show as false.
 * The stream tests create a writer over a MemoryResultSink and append records one at a time. They
 * then call FinishAsync with a header and inspect both the returned transition and what the sink
 * kept.
 */
using System.Text;
using System.Text.Json;
using Talletix.Enterprise.DiscoveryProcessing;
using Xunit;

namespace Talletix.Tests.Discovery;

public class DiscoveryProcessingTests
{
    /// <summary>
    /// Leaves the top-level object open: callers close it with "}" or first add a bound such as
    /// ,"maxItems":2 and then the brace.
    /// </summary>
    private const string Listing = """{"type":"array","items":{"type":"object","properties":{"url":{"type":"string","format":"uri"},"price":{"type":"number","minimum":0}},"required":["url"]}""";
    private static byte[] Record(string json) => Encoding.UTF8.GetBytes(json);

    [Fact]
    public void Schema_accepts_a_valid_record_and_refuses_an_invalid_one()
    {
        var fixture = new DiscoveryFixture(Listing + "}");
        var schema = fixture.Validator();
        // The fixture's own Work was hashed into its closure, so the unchanged binding validates.
        Assert.True(schema.ValidateInput(fixture.Work));
        Assert.True(schema.ValidateRecord(Record("""{"url":"https://example.com/a","price":12.5}""")));
        // A relative URL fails the enforced uri format, a missing url fails required.
        Assert.False(schema.ValidateRecord(Record("""{"url":"a/b","price":1}""")));
        Assert.False(schema.ValidateRecord(Record("""{"price":1}""")));
        // Work bound to another input hashes differently and is refused even though it fits the schema.
        using var other = JsonDocument.Parse("""{"q":"boots"}""");
        Assert.False(schema.ValidateInput(fixture.Work with { SourceInput = other.RootElement.Clone() }));
    }

    [Fact]
    public void Schemas_outside_the_supported_subset_or_not_pinned_by_the_closure_are_refused()
    {
        // An external $ref is outside the accepted subset, so no validator is created even though
        // the closure pins these bytes.
        var reference = new DiscoveryFixture("""{"type":"array","items":{"$ref":"https://example.com/item.json"}}""");
        Assert.False(EnterpriseDiscoverySchemaValidator.TryCreate(reference.Work, reference.Stage, reference.Closure,
            reference.InputSchema, reference.OutputSchema, out _));
        var pattern = new DiscoveryFixture("""{"type":"array","items":{"type":"object","properties":{"id":{"type":"string","pattern":"^a"}}}}""");
        Assert.False(EnterpriseDiscoverySchemaValidator.TryCreate(pattern.Work, pattern.Stage, pattern.Closure,
            pattern.InputSchema, pattern.OutputSchema, out _));
        var fixture = new DiscoveryFixture(Listing + "}");
        // maxItems is supported, as the overrun test shows, but these bytes differ from the output
        // schema the closure hashed, so creation fails.
        var changed = Encoding.UTF8.GetBytes(Listing + ",\"maxItems\":5}");
        Assert.False(EnterpriseDiscoverySchemaValidator.TryCreate(fixture.Work, fixture.Stage, fixture.Closure,
            fixture.InputSchema, changed, out _));
    }

    [Fact]
    public async Task Stream_writes_bounded_batches_and_seals_the_complete_result()
    {
        var fixture = new DiscoveryFixture(Listing + "}");
        var sink = new MemoryResultSink();
        var writer = await DiscoveryResultStreamWriter.CreateAsync(sink, fixture.Validator(), fixture.Work, 1);
        // Each record carries an absolute uri, so all 300 pass the record schema.
        for (var i = 0; i < 300; i++) await writer.AppendAsync(Record($$"""{"url":"https://example.com/{{i}}"}"""));
        var transition = await writer.FinishAsync(DiscoveryFixture.Header(300), sourceObserved: true);
        Assert.True(transition.Accepted);
        // 300 records are written in batches of at most 128: 128 + 128 + 44 = 300.
        Assert.Equal([128, 128, 44], sink.Batches.Select(batch => batch.Records.Count));
        Assert.Equal(300, sink.Head!.RecordCount);
        // The seal hash appears only once FinishAsync has sealed the stream.
        Assert.NotNull(sink.Head.SealSha256);
    }

    [Fact]
    public async Task Stream_that_overruns_its_bound_is_refused_and_closed()
    {
        // Three records against a maxItems of 2: the appends succeed, and the overrun is only
        // reported by FinishAsync, before any batch reaches the sink.
        var fixture = new DiscoveryFixture(Listing + ",\"maxItems\":2}");
        var sink = new MemoryResultSink();
        var writer = await DiscoveryResultStreamWriter.CreateAsync(sink, fixture.Validator(), fixture.Work, 1);
        for (var i = 0; i < 3; i++) await writer.AppendAsync(Record($$"""{"url":"https://example.com/{{i}}"}"""));
        var transition = await writer.FinishAsync(DiscoveryFixture.Header(3), sourceObserved: true);
        Assert.False(transition.Accepted);
        Assert.Equal("discovery-result-schema-count", transition.FailureCode);
        // Nothing buffered was written and the writer stays closed.
        Assert.Empty(sink.Batches);
        await Assert.ThrowsAsync<InvalidDataException>(() => writer.AppendAsync(Record("""{"url":"https://example.com/x"}""")));
    }

    [Fact]
    public async Task Stream_closes_on_an_invalid_record_and_refuses_an_unobserved_source()
    {
        var fixture = new DiscoveryFixture(Listing + "}");
        var writer = await DiscoveryResultStreamWriter.CreateAsync(new MemoryResultSink(), fixture.Validator(), fixture.Work, 1);
        await Assert.ThrowsAsync<InvalidDataException>(() => writer.AppendAsync(Record("""{"price":1}""")));
        // A valid record is refused too, because the writer closed on the previous invalid one.
        await Assert.ThrowsAsync<InvalidDataException>(() => writer.AppendAsync(Record("""{"url":"https://example.com/a"}""")));

        // A new writer and sink are needed because the first writer is closed.
        var unobserved = await DiscoveryResultStreamWriter.CreateAsync(new MemoryResultSink(), fixture.Validator(), fixture.Work, 1);
        await unobserved.AppendAsync(Record("""{"url":"https://example.com/a"}"""));
        // The header claims traversalComplete, yet passing sourceObserved false makes FinishAsync
        // refuse the seal.
        var transition = await unobserved.FinishAsync(DiscoveryFixture.Header(1), sourceObserved: false);
        Assert.False(transition.Accepted);
        Assert.Equal("discovery-result-traversal-incomplete", transition.FailureCode);
    }
}
