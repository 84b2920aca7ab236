using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Workspace.Authoring;

/// <summary>A registered document fixture: a reviewed input kept for one extractor's tests.</summary>
public sealed record WorkspaceDocumentFixtureSummary(string FixtureId, string ExtractorId, string InputSha256, DateTimeOffset RegisteredAt)
{
    /// <summary>The summary the server must return for this fixture; only the registration time is its own.</summary>
    public static WorkspaceDocumentFixtureSummary Create(WorkspaceDocumentFixture fixture, DateTimeOffset registeredAt) =>
        new(fixture.ComputeId(), fixture.ExtractorId, fixture.InputSha256, registeredAt);

    public void Validate()
    {
        WorkspaceAuthoringContractText.RequireOpaqueId(FixtureId);
        WorkspaceRevisionText.RequireIdentity(ExtractorId);
        WorkspaceRevisionHash.RequireSha256(InputSha256);
        WorkspaceAuthoringContractText.RequireUtc(RegisteredAt, WorkspaceAuthoringFailureCodes.Time);
    }
}
