/*
 * Tests WorkspaceDiscoveryCandidateProjector.ProjectInventory over a ten-file workspace: an
 * extractor manifest, script modules, schemas, a pipeline catalogue and one pipeline plan. An
 * allowed plan yields one signed discovery stage carrying its document target, catalogue entry,
 * execution files and compiled pipeline. It also yields a generated catalogue shard. Variants of
 * the same files show the blocker codes for an incomplete inventory, a discovery extractor without
 * side effects, and a pipeline whose mapper reads run input.
 */
using System.Text;
using Talletix.Semantics.Bundles;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.WorkspaceAuthoring;
using Talletix.Semantics.WorkspaceRevisions;
using Xunit;

namespace Talletix.Tests.Semantics;

public class DiscoveryCandidateTests
{
    /// <summary>
    /// "acme.listings" declares a side effect and a document target, and its domain is mixed case;
    /// "acme.detail" is a document-source extractor.
    /// </summary>
    private const string Manifest = """
        {"version":1,"extractors":[
          {"id":"acme.listings","name":"Listings","certifiable":true,"implementationPath":"extractors/listings.js","implementationExport":"run",
           "inputSchemaPath":"schemas/input.json","outputSchemaPath":"schemas/discovery.json","targetDomains":["Example.com"],
           "sideEffects":["http.read"],"documentTargets":[{"role":"detail","extractorId":"acme.detail"}]},
          {"id":"acme.detail","certifiable":true,"sourceKind":"document","implementationPath":"extractors/detail.js","implementationExport":"run",
           "inputSchemaPath":"schemas/input.json","outputSchemaPath":"schemas/detail.json","targetDomains":["example.com"]}]}
        """;

    /// <summary>
    /// Stages run source, extractor, validator, mapper, then queue into "pages"; the mapper copies
    /// url to link.
    /// </summary>
    private const string Template = """
        {"id":"listings-discovery","stages":[
          {"id":"s","kind":"source","output":{"schema":"schemas/input.json"}},
          {"id":"x","kind":"extractor","extractorId":"acme.listings"},
          {"id":"v","kind":"validator","schemaPath":"schemas/discovery.json","validation":{"itemRules":{"requiredFields":["url"],"dedupeKey":"url"}}},
          {"id":"m","kind":"mapper","input":{"schema":"schemas/discovery.json"},"output":{"schema":"schemas/payload.json"},
           "mapper":{"mode":"items","rules":[{"to":"link","from":"url"}]}},
          {"id":"q","kind":"queue","destinationId":"pages"}]}
        """;

    /// <summary>
    /// The manifest parameter lets tests swap in a changed manifest while the other nine files stay
    /// the same.
    /// </summary>
    private static List<WorkspaceDependencySourceFile> Source(string manifest = Manifest)
    {
        var files = new (string Path, string Kind, string Text)[]
        {
            ("extractors.json", "extractor-manifest", manifest),
            ("extractors/listings.js", "script-module", "import { clean } from './shared.js'; export async function run(){ return clean([]); }"),
            ("extractors/shared.js", "script-module", "export function clean(x){ return x; }"),
            ("extractors/detail.js", "script-module", "export async function run(){ return {}; }"),
            ("schemas/input.json", "schema", """{"type":"object"}"""),
            ("schemas/discovery.json", "schema", """{"type":"object","properties":{"url":{"type":"string"}}}"""),
            ("schemas/detail.json", "schema", """{"type":"object"}"""),
            ("schemas/payload.json", "schema", """{"type":"object","properties":{"link":{"type":"string"}}}"""),
            ("pipelines.json", "pipeline-catalog", """{"version":1,"generators":[{"id":"gen","extractorId":"acme.listings","template":"pipelines/listings.json"}]}"""),
            ("pipelines/listings.json", "pipeline-plan", Template)
        };
        // Each entry's SHA-256 and byte count come from the same UTF-8 text, so hash and size
        // always agree with the content.
        return files.Select(file => new WorkspaceDependencySourceFile(file.Path, WorkspaceRevisionHash.Sha256(Encoding.UTF8.GetBytes(file.Text)),
            Encoding.UTF8.GetByteCount(file.Text), file.Kind, file.Text, false)).ToList();
    }

    private static readonly WorkspaceRevisionKey Revision = new("tenant-1", "workspace-1", "candidate-1");

    [Fact]
    public void Workspace_inventory_projects_a_signed_stage_with_its_pipeline_document_target_and_catalogue()
    {
        var plan = WorkspaceDiscoveryCandidateProjector.ProjectInventory(Revision, Source(), inventoryComplete: true);

        Assert.True(plan.Allowed, plan.BlockerCode);
        // Ten files, two extractors, one discovery extractor (listings) and one document extractor
        // (detail).
        Assert.Equal((10, 2, 1, 1), (plan.SourceFileCount, plan.ExtractorCount, plan.DiscoveryCount, plan.DocumentCount));
        var stage = plan.Stages.Single().Stage;
        stage.Validate();
        Assert.Equal("acme.detail", stage.Definition.DocumentTargets.Single().ExtractorId);
        // The manifest's "Example.com" is lower-cased in the catalogue entry.
        Assert.Equal("example.com", stage.Definition.CatalogEntry.TargetDomains.Single());
        // shared.js is named in no manifest entry and is included only because listings.js imports
        // it.
        Assert.Contains("extractors/shared.js", stage.Definition.ExecutionFiles.Select(file => file.Path));
        Assert.Equal(("pages", "schemas/payload.json"), (stage.Pipeline!.Plan.DestinationId, stage.Pipeline.Plan.PayloadSchemaPath));
        // The pipeline catalogue file lists its template path as a member.
        Assert.Equal(["pipelines/listings.json"], plan.Files.Single(file => file.Entry.Path == "pipelines.json").CatalogMembers);
        // The projection adds a generated shard file at a reserved path, which must parse as a
        // publication.
        var shard = plan.Files.Single(file => WorkspaceRevisionExtractorCatalogShardConstants.IsReservedPath(file.Entry.Path));
        Assert.True(WorkspaceRevisionExtractorCatalogShardPublication.TryCreate(shard.Entry, shard.GeneratedContent, out var publication, out _));
        // Shard entries are sorted by id, so "acme.detail" comes before "acme.listings".
        Assert.Equal(["acme.detail", "acme.listings"], publication!.Shard.Entries.Select(entry => entry.Id));
        // The same inventory always gives the same candidate identity.
        Assert.Equal(plan.InventorySha256, WorkspaceDiscoveryCandidateProjector.ProjectInventory(Revision, Source(), true).InventorySha256);
    }

    [Fact]
    public void Blocked_sources_give_a_blocked_plan_with_the_reason()
    {
        // An inventory not marked complete blocks the source, even with the same valid files.
        Assert.Equal("discovery-candidate-source-blocked",
            WorkspaceDiscoveryCandidateProjector.ProjectInventory(Revision, Source(), inventoryComplete: false).BlockerCode);
        // A discovery extractor that declares no side effect cannot be a web stage.
        Assert.Equal("discovery-candidate-source-blocked",
            WorkspaceDiscoveryCandidateProjector.ProjectInventory(Revision, Source(Manifest.Replace("\"sideEffects\":[\"http.read\"],", "")), true).BlockerCode);
        var broken = Source();
        // broken[^1] is pipelines/listings.json. Making its mapper read $input.url gives a
        // pipeline blocker, distinct from the source blocker.
        broken[^1] = broken[^1] with { Text = Template.Replace("\"from\":\"url\"", "\"from\":\"$input.url\"") };
        Assert.Equal("discovery-candidate-pipeline-blocked", WorkspaceDiscoveryCandidateProjector.ProjectInventory(Revision, broken, true).BlockerCode);
    }
}
