/*
 * Tests DiscoveryPipelineProjector: compiling a pipeline projection into a plan bound to one
 * extractor and discovery schema, and writing the plan as canonical bytes that Read accepts only
 * in that exact form. It also tests mapping a page of extracted records into ordered queue
 * payloads with dedupe identities. Projection deserialises the pipeline JSON and Record builds a
 * one-field record. The second test shows that duplicate keys, non-URL values and mismatched
 * compile inputs are refused.
 */
using System.Text;
using System.Text.Json;
using Talletix.Semantics.Pipelines;
using Talletix.Semantics.WorkspaceRevisions;
using Xunit;

namespace Talletix.Tests.Semantics;

public class DiscoveryPipelineTests
{
    /// <summary>
    /// The validator requires url, treats it as a URL and dedupes on it; the mapper copies url to
    /// link and adds the constant source "discovery".
    /// </summary>
    private const string Pipeline = """
        {"id":"p1","stages":[
          {"id":"s","kind":"source","output":{"schema":"schemas/input.json"}},
          {"id":"x","kind":"extractor","extractorId":"ext"},
          {"id":"v","kind":"validator","schemaPath":"schemas/discovery.json",
           "validation":{"itemRules":{"requiredFields":["url"],"urlFields":["url"],"dedupeKey":"url"}}},
          {"id":"m","kind":"mapper","input":{"schema":"schemas/discovery.json"},"output":{"schema":"schemas/payload.json"},
           "mapper":{"mode":"items","rules":[{"to":"link","from":"url"},{"to":"source","constant":"discovery"}]}},
          {"id":"q","kind":"queue","destinationId":"dest"}]}
        """;

    /// <summary>
    /// Web defaults let the camelCase JSON bind to PipelineDefinition. The generator summary ties
    /// the pipeline to extractor "ext".
    /// </summary>
    private static GeneratedPipelineProjection Projection(string json = Pipeline) => new(
        new GeneratedPipelineGeneratorSummary("gen", "ext", "p1"), true,
        JsonSerializer.Deserialize<PipelineDefinition>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web)), []);

    /// <summary>
    /// Clone gives an element that no longer depends on the parsed document.
    /// </summary>
    private static JsonElement Record(string url) => JsonDocument.Parse($$"""{"url":"{{url}}"}""").RootElement.Clone();

    [Fact]
    public void Compiled_plan_writes_reads_back_exactly_and_maps_a_page()
    {
        // Compile must be given the same extractor id and discovery schema path the pipeline's
        // stages name.
        DiscoveryPipelinePlan plan = DiscoveryPipelineProjector.Compile(Projection(), "ext", "schemas/discovery.json");
        // The destination comes from the queue stage, the input schema from the source stage's
        // output and the payload schema from the mapper's output.
        Assert.Equal(("dest", "schemas/input.json", "schemas/payload.json"), (plan.DestinationId, plan.SourceInputSchemaPath, plan.PayloadSchemaPath));

        byte[] bytes = DiscoveryPipelineProjector.Write(plan);
        // Reading written bytes and writing them again must give identical bytes.
        Assert.Equal(bytes, DiscoveryPipelineProjector.Write(DiscoveryPipelineProjector.Read(bytes)));
        // Equal content in another layout is not the plan's canonical form.
        byte[] spaced = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(JsonDocument.Parse(bytes).RootElement, new JsonSerializerOptions { WriteIndented = true }));
        Assert.Throws<WorkspaceRevisionContractException>(() => DiscoveryPipelineProjector.Read(spaced));

        // Ordinals start at the given 10, so the two records get 10 and 11.
        DiscoveryPipelineMappedPage page = DiscoveryPipelineProjector.MapPage(plan, 10, [Record("https://a.example/1"), Record("https://a.example/2")]);
        // Each mapped page carries the identity hash of the plan that produced it.
        Assert.Equal(DiscoveryPipelineProjector.Identity(plan), page.PlanSha256);
        Assert.Equal([10L, 11L], page.Records.Select(record => record.Ordinal));
        // The payload holds the mapped link first, then the constant source.
        Assert.Equal("""{"link":"https://a.example/2","source":"discovery"}""", page.Records[1].Payload.GetRawText());
        Assert.Equal("HTTPS://A.EXAMPLE/1", page.Records[0].DedupeIdentity);
    }

    [Fact]
    public void Pages_and_pipelines_that_break_the_rules_are_refused()
    {
        DiscoveryPipelinePlan plan = DiscoveryPipelineProjector.Compile(Projection(), "ext", "schemas/discovery.json");
        // Duplicate keys (ignoring case) and non-URL values fail the whole page.
        Assert.Throws<WorkspaceRevisionContractException>(() => DiscoveryPipelineProjector.MapPage(plan, 0, [Record("https://a.example/1"), Record("HTTPS://A.EXAMPLE/1")]));
        Assert.Throws<WorkspaceRevisionContractException>(() => DiscoveryPipelineProjector.MapPage(plan, 0, [Record("not a url")]));
        // Another extractor, another discovery schema, or a mapper reading the run input are not this stage's pipeline.
        Assert.Throws<WorkspaceRevisionContractException>(() => DiscoveryPipelineProjector.Compile(Projection(), "other", "schemas/discovery.json"));
        Assert.Throws<WorkspaceRevisionContractException>(() => DiscoveryPipelineProjector.Compile(Projection(), "ext", "schemas/other.json"));
        // A mapper rule reading $input.url makes the pipeline uncompilable for this stage.
        Assert.Throws<WorkspaceRevisionContractException>(() => DiscoveryPipelineProjector.Compile(
            Projection(Pipeline.Replace("\"from\":\"url\"", "\"from\":\"$input.url\"")), "ext", "schemas/discovery.json"));
    }
}
