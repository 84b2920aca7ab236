/*
 * Each fact builds a throwaway workspace in its own temp directory, writes manifest files there
 * and points a WorkspaceServiceManager at it. It then wires the contract, gate and mapper services
 * by hand, sharing one PhysicalFileSystem and one manifest repository among them. The first fact
 * reads a whole preflight report and then drives the same mapper service directly. The second
 * checks JSON samples against a validator stage's schema and item rules. Dispose removes the
 * directory afterwards.
 */
using System.IO;
using System.Text.Json;
using Talletix.Data;
using Talletix.Services;
using Xunit;

namespace Talletix.Tests.Services;

using Workspace = Talletix.Data.Workspace;

/// <summary>
/// Preflight through the real contract, gate and mapper services: a mapper stage is found and runs a
/// sample, a destination is read from destinations.json, and an unknown destination blocks the stage.
/// </summary>
[Collection("WorkspaceStores")]
public sealed class PipelineContractServicesTests : IDisposable
{
    /// <summary>
    /// A GUID in "N" format gives 32 hex digits with no hyphens, so every test class instance, and
    /// so every fact, gets a directory no other run shares.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talletix-contracts-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The recursive delete is best-effort: an IOException, including
        // DirectoryNotFoundException when a fact failed before creating the folder, is swallowed
        // so cleanup never fails the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void PreflightUsesMapperAndDestinationContracts()
    {
        Directory.CreateDirectory(_dir);
        // The four stages are indexed 0 to 3 in the report: source, mapper (order to row), a queue
        // whose destination exists, and a queue whose destination "nowhere" is absent.
        File.WriteAllText(Path.Combine(_dir, "pipelines.json"), """
            {"version":1,"pipelines":[{"id":"orders","label":"Orders","workflow":"shop","stages":[
              {"id":"read","kind":"source","output":{"type":"order"}},
              {"id":"map","kind":"mapper","input":{"type":"order"},"output":{"type":"row"},
               "mapper":{"version":1,"mode":"object","rules":[{"to":"name","from":"title","required":true}]}},
              {"id":"push","kind":"queue","destinationId":"rows","queueName":"rows"},
              {"id":"lost","kind":"queue","destinationId":"nowhere","queueName":"x"}]}]}
            """);
        // Only "rows" is declared, with input type row, which is the type the mapper stage
        // outputs.
        File.WriteAllText(Path.Combine(_dir, "destinations.json"), """
            {"version":1,"destinations":[{"id":"rows","kind":"queue","label":"Rows","input":{"type":"row"},"mutation":{"kind":"enqueue"}}]}
            """);
        var fileSystem = new PhysicalFileSystem();
        using var workspaces = new WorkspaceServiceManager();
        // The services below take the manager rather than a path, so the workspace has to be set
        // on it here.
        workspaces.OnWorkspaceChanged(new Workspace(_dir, fileSystem));
        var repository = new PipelineManifestRepository(fileSystem);
        var extractors = new ExtractorContractService(workspaces, new ExtractorDescriptorService(workspaces));
        var destinations = new DestinationContractService(workspaces, new DestinationManifestRepository(fileSystem), extractors);
        var mappers = new PipelineMapperService(workspaces, repository);
        // Preflight combines the repository, the extractor and destination contracts, a validation
        // gate and the mapper service; the same mapper instance is used again after the report.
        var preflight = new PipelinePreflightService(workspaces, repository, extractors, destinations, new PipelineValidationGateService(workspaces, repository), mappers);

        // A single stage with an unknown destination is expected to make the whole report not
        // ready, even though the other stages resolve.
        var report = preflight.Preflight("orders");
        Assert.True(report.Found);
        Assert.True(destinations.GetContract("rows").PipelineReady);
        Assert.Equal("rows", report.Stages[2].Destination!.Id);
        Assert.NotNull(report.Stages[1].Mapper);
        Assert.Contains(report.Stages[3].Diagnostics, issue => issue.Message == "Destination 'nowhere' was not found.");
        Assert.False(report.PreflightReady);

        var mapper = mappers.GetMapper("orders", "map");
        Assert.Equal(1, mapper.RuleCount);
        // Required fields are listed by the rule's target name ("name"), not by its source
        // ("title").
        Assert.Equal(["name"], mapper.RequiredFields);
        using var sample = JsonDocument.Parse("""{"title":"Desk"}""");
        // The sample's "title" value is copied to "name" in the mapped output.
        var mapped = mappers.TransformSample(new PipelineMapperSampleTransformRequest(mapper.Id, "orders", "map", sample.RootElement));
        Assert.True(mapped.Success);
        Assert.Equal("Desk", mapped.Output!.Value.GetProperty("name").GetString());
        using var bad = JsonDocument.Parse("""{"other":1}""");
        // With "title" absent, the required rule cannot be met and the transform reports failure
        // instead of throwing.
        Assert.False(mappers.TransformSample(new PipelineMapperSampleTransformRequest(mapper.Id, "orders", "map", bad.RootElement)).Success);
        // Pooled SQLite connections are released so that Dispose can delete the files in the temp
        // directory.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
    }

    [Fact]
    public void ValidationGateChecksSampleAgainstSchemaAndRules()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "schemas"));
        File.WriteAllText(Path.Combine(_dir, "schemas", "batch.json"), """{"type":"object","required":["items"]}""");
        // One validator stage: the schema requires "items", and each item must have "url", that
        // field is checked as a URL, and "url" is also the dedupe key.
        File.WriteAllText(Path.Combine(_dir, "pipelines.json"), """
            {"version":1,"pipelines":[{"id":"jobs","stages":[
              {"id":"check","kind":"validator","schemaPath":"schemas/batch.json","validation":{"itemRules":{"requiredFields":["url"],"urlFields":["url"],"dedupeKey":"url"}}}]}]}
            """);
        var fileSystem = new PhysicalFileSystem();
        using var workspaces = new WorkspaceServiceManager();
        workspaces.OnWorkspaceChanged(new Workspace(_dir, fileSystem));
        var gates = new PipelineValidationGateService(workspaces, new PipelineManifestRepository(fileSystem));
        // Clone gives an element that does not depend on the JsonDocument, which is disposed when
        // the local function returns.
        bool Valid(string json)
        {
            using var sample = JsonDocument.Parse(json);
            return gates.CheckSample(new PipelineValidationSampleCheckRequest("jobs/check", null, null, sample.RootElement.Clone())).Valid;
        }

        // A gate is addressed as "pipeline/stage".
        Assert.Equal("url", gates.GetGate("jobs/check").Rules.ItemDedupeKey);
        Assert.True(Valid("""{"items":[{"url":"https://example.test/1"},{"url":"https://example.test/2"}]}"""));
        // Fails the item rules because the second item has no url.
        Assert.False(Valid("""{"items":[{"url":"https://example.test/1"},{"title":"no url"}]}"""));
        // Fails on the dedupe key: both items share one url.
        Assert.False(Valid("""{"items":[{"url":"https://example.test/1"},{"url":"https://example.test/1"}]}"""));
        // A top-level array lacks the "items" property the schema requires, so the sample is
        // invalid before any item rule applies.
        Assert.False(Valid("""[{"url":"https://example.test/1"}]"""));
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
    }
}
