/*
 * Checks how the candidate review builder handles catalog membership edges. A large
 * extractor-manifest catalog has its members moved into generated index files, each hashed and
 * sized from its own bytes and linked back from the catalog. A small catalog keeps its edges, and
 * a non-catalog kind that carries membership is refused. Catalog and Build fix every input except
 * the file kind and the member count.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Talletix.Semantics.WorkspaceRevisions;
using Talletix.Workspace.Authoring;
using Xunit;

namespace Talletix.Tests.Authoring;

public sealed class WorkspaceCandidateReviewTests
{
    /// <summary>
    /// Sixty-four hex characters, the length of a SHA-256 hex digest, reused for every digest
    /// argument.
    /// </summary>
    private static readonly string Digest = new('a', 64);

    /// <summary>
    /// Gives members + 1 edges: one static schema edge, then members catalog-member edges named
    /// e000, e001 and so on, so 300 members yields 301 edges.
    /// </summary>
    private static WorkspaceCandidateReviewedFile Catalog(string kind, int members) => new("extractors.json", kind, Digest, 10, null,
        [new("extractors.json", "schemas/base.json", "static"),
         .. Enumerable.Range(0, members).Select(i => new WorkspaceValidationDependency("extractors.json", $"extractors/e{i:D3}.json", "catalog-member"))]);

    private static WorkspaceCandidateReviewDocuments Build(params WorkspaceCandidateReviewedFile[] files) =>
        WorkspaceCandidateReviewDocumentBuilder.Build(new("tenant-a", "workspace-a"), "draft-1", "v3", "candidate-1", Digest, Digest,
            new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero), files, 2);

    [Fact]
    public void Build_CompilesLargeCatalogMembershipIntoSignedIndexFiles()
    {
        var review = Build(Catalog("extractor-manifest", 300));

        // 300 members become indexes of 128, 128 and 44 members linked from the catalog.
        Assert.Equal([128, 128, 44], review.GeneratedFiles.Select(file => file.Entry.Dependencies.Count));
        // Each generated index must describe itself exactly: its hash and length come from its
        // content, and its members array equals its edges in order.
        foreach (var generated in review.GeneratedFiles)
        {
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(generated.Content)), generated.Entry.ContentSha256);
            Assert.Equal(generated.Content.Length, generated.Entry.Length);
            var members = JsonDocument.Parse(generated.Content).RootElement.GetProperty("members").EnumerateArray().Select(item => item.GetString());
            Assert.Equal(generated.Entry.Dependencies.Select(edge => edge.TargetPath), members);
        }
        var catalog = Assert.Single(review.Files, file => file.Path == "extractors.json");
        // Four edges remain: the static schema edge plus one catalog-member link to each of the
        // three indexes, in ordinal path order.
        Assert.Equal(4, catalog.Dependencies.Count);
        Assert.Equal(review.GeneratedFiles.Select(file => file.Entry.Path).Order(StringComparer.Ordinal),
            catalog.Dependencies.Where(edge => edge.Mode == "catalog-member").Select(edge => edge.TargetPath));
        // The four included files are the catalog and its three generated indexes.
        Assert.Equal((4L, 2L, true), (review.Summary.IncludedFileCount, review.Summary.ExcludedFileCount, review.Summary.Ready));
        Assert.NotNull(review.Summary.MembershipDigest);
    }

    [Fact]
    public void Build_KeepsSmallCatalogsDirect_AndRefusesMembershipOnOtherKinds()
    {
        var direct = Build(Catalog("extractor-manifest", 100));
        Assert.Empty(direct.GeneratedFiles);
        // 100 members stay direct, so the catalog keeps all 101 edges and no index is generated.
        Assert.Equal(101, Assert.Single(direct.Files).Dependencies.Count);

        var error = Assert.Throws<WorkspaceAuthoringContractException>(() => Build(Catalog("script-module", 200)));
        Assert.Equal("workspace-authoring-candidate", error.Code);
    }
}
