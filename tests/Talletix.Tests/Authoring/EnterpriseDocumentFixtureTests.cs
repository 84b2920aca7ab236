using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Talletix.Semantics.Execution;
using Talletix.Stubs.EnterpriseControlPlane;
using Talletix.Workspace.Authoring;
using Talletix.Workspace.Authoring.Http;
using Xunit;

namespace Talletix.Tests.Authoring;

public sealed class EnterpriseDocumentFixtureTests
{
    /// <summary>
    /// Submissions and fixtures must match this tenant and workspace, or import is refused.
    /// </summary>
    private static readonly WorkspaceAuthoringScope Scope = new("tenant-a", "workspace-a");
    private static readonly byte[] Document = Encoding.UTF8.GetBytes("%PDF-1.7 invoice 42");

    private sealed class Operator : IWorkspaceOperatorCredentialProvider
    {
        public ValueTask<string> GetAccessTokenAsync(CancellationToken cancellationToken = default) => ValueTask.FromResult("operator-token");
    }

    /// <summary>
    /// A fixture is tied to its content by the lower-hex SHA-256 and the byte length. Import
    /// compares both with the submitted bytes.
    /// </summary>
    private static WorkspaceDocumentFixture FixtureFor(byte[] content, string extractor = "invoice-detail") =>
        new(extractor, Convert.ToHexStringLower(SHA256.HashData(content)), content.Length, "application/pdf",
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("{\"total\":42}"))));

    [Fact]
    public async Task Import_AdmitsTheInputAndRegistersTheFixture()
    {
        await using var plane = await EnterpriseControlPlaneStandIn.StartAsync();
        using var http = new HttpClient();
        var client = new EnterpriseWorkspaceDocumentFixtureClient(http, new Uri(plane.BaseUrl), new Operator());
        var submission = new EnterpriseDocumentInputSubmission(new("tenant-a", "workspace-a", "mailbox"), "invoice-detail", "application/pdf", Document);
        var fixture = FixtureFor(Document);

        var summary = await client.ImportAsync(Scope, submission, fixture);

        Assert.Equal(WorkspaceDocumentFixtureSummary.Create(fixture, summary.RegisteredAt), summary);
        Assert.Equal(fixture.ComputeId(), summary.FixtureId);
        var admitted = Assert.IsType<JsonObject>(plane.Documents.First());
        // The idempotency key comes from the fixture id, so importing the same fixture again maps
        // to the same key.
        Assert.Equal("fixture_" + fixture.ComputeId(), (string?)admitted["idempotencyKey"]);
        Assert.Equal(submission.Preview!.ConfirmationHash, (string?)admitted["confirmationHash"]);
    }

    [Fact]
    public async Task Import_RefusesAFixtureOfOtherBytesOrAnotherWorkspace()
    {
        using var http = new HttpClient();
        // No server is started: both refusals must happen before any request is sent.
        var client = new EnterpriseWorkspaceDocumentFixtureClient(http, new Uri("http://127.0.0.1:9/"), new Operator());
        var submission = new EnterpriseDocumentInputSubmission(new("tenant-a", "workspace-b", "mailbox"), "invoice-detail", "application/pdf", Document);

        // The submission targets workspace-b while the scope is workspace-a.
        await Assert.ThrowsAsync<WorkspaceAuthoringConflictException>(() => client.ImportAsync(Scope, submission, FixtureFor(Document)).AsTask());
        await Assert.ThrowsAsync<WorkspaceAuthoringConflictException>(() =>
            client.ImportAsync(Scope, submission with { Selection = new("tenant-a", "workspace-a", "mailbox") }, FixtureFor([1, 2, 3])).AsTask());
        // This base address is refused when the client is constructed.
        Assert.Throws<ArgumentException>(() => new EnterpriseWorkspaceDocumentFixtureClient(http, new Uri("http://localhost/"), new Operator()));
    }
}
