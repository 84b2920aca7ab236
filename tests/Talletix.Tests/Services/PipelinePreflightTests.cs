/*
 * Builds a temporary workspace folder holding a pipeline manifest, an extractor manifest and one
 * JSON schema, then drives the preflight service over it. The services are wired by hand around
 * one WorkspaceServiceManager: it is told about the workspace first, and every contract, gate and
 * mapper service reads through it. The test checks the parsed manifest, an incompatible edge that
 * keeps a pipeline from being ready, an extractor edge matched by schema, the health list of an
 * execution plan, and the diagnostics for an unknown pipeline id.
 */
using System.IO;
using Talletix.Data;
using Talletix.Services;
using Xunit;

namespace Talletix.Tests.Services;

using Workspace = Talletix.Data.Workspace;

/// <summary>
/// Preflight of a pipeline read from the workspace's pipelines.json, with the contract, gate and
/// mapper services the program wires.
/// </summary>
[Collection("WorkspaceStores")]
public sealed class PipelinePreflightTests : IDisposable
{
    /// <summary>
    /// A unique folder per test instance, so runs never share files; Dispose removes it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talletix-preflight-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Deletion can throw IOException while a handle is still open; it is swallowed so cleanup
        // never fails a test that passed.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void PreflightReadsTheManifestAndReportsUnknownEdgesAndMissingPipelines()
    {
        Directory.CreateDirectory(_dir);
        // The orders pipeline runs a source stage that declares only an output type into a queue
        // stage that declares no input. The jobs pipeline runs an extractor into a queue stage
        // whose input schemaPath is schemas/job.json.
        File.WriteAllText(Path.Combine(_dir, "pipelines.json"), """
            {"version":1,"pipelines":[{"id":"orders","label":"Orders","workflow":"shop","stages":[
              {"id":"read","kind":"source","output":{"type":"order"}},
              {"id":"push","kind":"queue","queueName":"orders"}]},
             {"id":"jobs","stages":[{"id":"extract","kind":"extractor","extractorId":"jobs"},
              {"id":"push","kind":"queue","queueName":"jobs","input":{"schemaPath":"schemas/job.json"}}]}]}
            """);
        // This ties extractor id jobs to schemas/job.json, the same path the jobs queue stage
        // expects, which is what lets that edge match by schema.
        File.WriteAllText(Path.Combine(_dir, "extractors.json"), """{"version":1,"extractors":[{"id":"jobs","outputSchemaPath":"schemas/job.json"}]}""");
        Directory.CreateDirectory(Path.Combine(_dir, "schemas"));
        File.WriteAllText(Path.Combine(_dir, "schemas", "job.json"), """{"type":"object"}""");
        var fileSystem = new PhysicalFileSystem();
        using var workspaces = new WorkspaceServiceManager();
        // This must come first: the services below take no path and resolve the current workspace
        // through this manager.
        workspaces.OnWorkspaceChanged(new Workspace(_dir, fileSystem));
        var repository = new PipelineManifestRepository(fileSystem);
        var extractors = new ExtractorContractService(workspaces, new ExtractorDescriptorService(workspaces));
        // One repository instance feeds preflight, gate and mapper, and one extractor contract
        // service feeds both preflight and destination contracts.
        var preflight = new PipelinePreflightService(workspaces, repository, extractors,
            new DestinationContractService(workspaces, new DestinationManifestRepository(fileSystem), extractors),
            new PipelineValidationGateService(workspaces, repository), new PipelineMapperService(workspaces, repository));

        var read = preflight.ReadCurrentWorkspace();
        Assert.True(read.ManifestExists);
        Assert.Equal(2, read.Pipelines.Count);
        var pipeline = read.Pipelines[0];
        Assert.Equal(["read", "push"], pipeline.Stages.Select(s => s.Id));
        Assert.Equal("orders", pipeline.Stages[1].QueueName);

        // The id is given in upper case, so a match shows that the lookup ignores case.
        var report = preflight.Preflight("ORDERS");
        Assert.True(report.Found);
        // Two stages give exactly one edge; it is not compatible, and that one bad edge keeps the
        // whole report from being ready.
        var edge = Assert.Single(report.Edges);
        Assert.False(edge.Compatible);
        Assert.False(report.PreflightReady);

        // An extractor stage's output is the schema its descriptor declares.
        var jobs = Assert.Single(preflight.Preflight("jobs").Edges);
        Assert.Equal(("compatible", "schema", true), (jobs.Compatibility, jobs.Confidence, jobs.Compatible));

        // The execution plan carries the certification health of the pipeline's extractors when asked.
        var plans = new PipelineExecutionPlanService(preflight, new ExtractorCertificationHealthService(workspaces, new ExtractorDescriptorService(workspaces)));
        // IncludeHealth asks the plan for the health of each extractor the pipeline uses; the jobs
        // pipeline uses one.
        var health = Assert.Single(plans.CreatePlan(new PipelineExecutionPlanRequest("jobs", IncludeHealth: true)).ExtractorHealth);
        Assert.Equal(("jobs", "not_certifiable"), (health.ExtractorId, health.HealthState));

        // An unknown id gives Found false and error diagnostics rather than an exception.
        var missing = preflight.Preflight("nope");
        Assert.False(missing.Found);
        Assert.True(missing.Diagnostics.HasErrors);
        // Releases pooled SQLite connections so that Dispose can delete the folder.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
    }
}
