using Talletix.Semantics.WorkspaceRevisions;
using Talletix.Stubs.EnterpriseControlPlane;
using Talletix.Tests.Enterprise;
using Talletix.Workspace.Authoring;
using Talletix.Workspace.Authoring.Http;
using Xunit;

namespace Talletix.Tests.Authoring;

public sealed class EnterpriseRevisionPublicationTests
{
    private sealed class Operator : IWorkspaceOperatorCredentialProvider
    {
        public ValueTask<string> GetAccessTokenAsync(CancellationToken cancellationToken = default) => ValueTask.FromResult("operator-token");
    }

    /// <summary>
    /// The leaf descriptor gets the leaf bytes. Every other descriptor gets the content.
    /// </summary>
    private static WorkspaceRevisionArtifactAsyncResolver Resolver(EnterpriseRevisionFixture release) => (descriptor, _) =>
        ValueTask.FromResult<ReadOnlyMemory<byte>>(descriptor == release.Leaf ? release.LeafBytes : release.Content);

    [Fact]
    public async Task Inspect_VerifiesTheSignedReleaseOffline_AndRefusesAnUntrustedKey()
    {
        using var release = new EnterpriseRevisionFixture();
        var trust = new WorkspaceRevisionTrustDocument(WorkspaceRevisionTrustContract.SchemaDiscriminator, [release.TrustKey()]);
        // InspectAsync is static and takes no HTTP client, so verification needs only the trust
        // document and the resolver.
        var verification = await EnterpriseWorkspaceRevisionPublicationClient.InspectAsync(release.Envelope, trust, Resolver(release));
        // One logical file, expanded to exactly the content's length.
        Assert.Equal((1L, (long)release.Content.Length), (verification.LogicalFileCount, verification.ExpandedBytes));

        // A second fixture has its own key. A trust document holding only that key must reject
        // this release.
        using var stranger = new EnterpriseRevisionFixture();
        var other = new WorkspaceRevisionTrustDocument(WorkspaceRevisionTrustContract.SchemaDiscriminator, [stranger.TrustKey()]);
        await Assert.ThrowsAsync<WorkspaceAuthoringConflictException>(() =>
            EnterpriseWorkspaceRevisionPublicationClient.InspectAsync(release.Envelope, other, Resolver(release)).AsTask());
    }

    [Fact]
    public async Task Publish_StagesUploadsAndFinalizes()
    {
        using var release = new EnterpriseRevisionFixture();
        var trust = new WorkspaceRevisionTrustDocument(WorkspaceRevisionTrustContract.SchemaDiscriminator, [release.TrustKey()]);
        await using var plane = await EnterpriseControlPlaneStandIn.StartAsync();
        using var http = new HttpClient();
        var client = new EnterpriseWorkspaceRevisionPublicationClient(http, new Uri(plane.BaseUrl), new Operator());
        var scope = new WorkspaceAuthoringScope("tenant-a", "workspace-a");

        var receipt = await client.PublishAsync(scope, release.Envelope.Signature.RootSha256, release.Envelope, trust, Resolver(release));
        // The first publish leaves the revision eligible, at eligibility revision 1.
        Assert.Equal(("eligible", 1L), (receipt.State, receipt.EligibilityRevision));
        // A node downloads the published artifact under the route it was published to.
        using (var node = new HttpClient { BaseAddress = new Uri(plane.BaseUrl) })
        using (var blob = new MemoryStream())
        {
            // The artifact is served under rev-1, the revision id of the first publish.
            await new Talletix.Enterprise.NodeClient.EnterpriseNodeClient(node).DownloadArtifactAsync(new("tenant-a", "workspace-a", "rev-1"), release.Blob, blob);
            Assert.Equal(release.Content, blob.ToArray());
        }

        // Publishing the eligible root again returns its receipt without uploading.
        Assert.Equal(receipt, await client.PublishAsync(scope, release.Envelope.Signature.RootSha256, release.Envelope, trust, Resolver(release)));
        // The same release published to another workspace is a conflict, not a second publication.
        await Assert.ThrowsAsync<WorkspaceAuthoringConflictException>(() =>
            client.PublishAsync(new("tenant-a", "workspace-b"), release.Envelope.Signature.RootSha256, release.Envelope, trust, Resolver(release)).AsTask());
    }
}
