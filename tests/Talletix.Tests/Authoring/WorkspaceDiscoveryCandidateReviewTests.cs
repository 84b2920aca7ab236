/*
 * Builds a discovery review from a frozen four-file inventory. When the inventory is marked
 * complete, the plan is allowed and the review carries a generated extractor catalog shard whose
 * hash matches its bytes. The same inventory marked incomplete is refused with a conflict.
 */
using System.Text;
using Talletix.Semantics.Bundles;
using Talletix.Semantics.WorkspaceAuthoring;
using Talletix.Semantics.WorkspaceRevisions;
using Talletix.Workspace.Authoring;
using Xunit;

namespace Talletix.Tests.Authoring;

public sealed class WorkspaceDiscoveryCandidateReviewTests
{
    /// <summary>
    /// The manifest's implementation and schema paths name exactly the other three files, so every
    /// reference resolves inside the inventory.
    /// </summary>
    private static List<WorkspaceDependencySourceFile> Source() =>
        new (string Path, string Kind, string Text)[]
        {
            ("extractors.json", "extractor-manifest", """
                {"version":1,"extractors":[{"id":"acme.listings","certifiable":true,"implementationPath":"extractors/listings.js",
                 "implementationExport":"run","inputSchemaPath":"schemas/input.json","outputSchemaPath":"schemas/output.json",
                 "targetDomains":["example.com"],"sideEffects":["http.read"]}]}
                """),
            ("extractors/listings.js", "script-module", "export async function run(){ return []; }"),
            ("schemas/input.json", "schema", """{"type":"object"}"""),
            ("schemas/output.json", "schema", """{"type":"object","properties":{"url":{"type":"string"}}}""")
        }.Select(file => new WorkspaceDependencySourceFile(file.Path, WorkspaceRevisionHash.Sha256(Encoding.UTF8.GetBytes(file.Text)),
            Encoding.UTF8.GetByteCount(file.Text), file.Kind, file.Text, false)).ToList();

    private static WorkspaceDiscoveryCandidateReview Build(bool complete) => WorkspaceDiscoveryCandidateReviewBuilder.Build(
        new("tenant-1", "workspace-1"), "draft-1", "v1", "candidate-1", new string('a', 64),
        new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero), Source(), complete);

    [Fact]
    public void Build_ReviewsTheFrozenInventoryWithItsGeneratedCatalogShard()
    {
        var review = Build(complete: true);

        // BlockerCode is the failure message, so a refused plan reports why.
        Assert.True(review.Plan.Allowed, review.Plan.BlockerCode);
        // The generated catalogue shard is carried as a generated file whose bytes match its entry.
        var shard = Assert.Single(review.Review.GeneratedFiles,
            file => WorkspaceRevisionExtractorCatalogShardConstants.IsReservedPath(file.Entry.Path));
        Assert.Equal(WorkspaceRevisionHash.Sha256(shard.Content), shard.Entry.ContentSha256);
        Assert.Contains(review.Review.Files, file => file.Path == "extractors/listings.js");
        // Only the complete flag changes, so the conflict comes from the inventory being marked
        // incomplete.
        Assert.Throws<WorkspaceAuthoringConflictException>(() => Build(complete: false));
    }
}
