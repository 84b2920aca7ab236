using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Workspace.Authoring;

/// <summary>A registered document fixture: a reviewed input kept for one extractor's tests.</summary>
public sealed record WorkspaceDocumentFixtureSummary(string FixtureId, string ExtractorId, string InputSha256, DateTimeOffset RegisteredAt)
{
    public void Validate()
    {
        WorkspaceAuthoringContractText.RequireOpaqueId(FixtureId);
        WorkspaceRevisionText.RequireIdentity(ExtractorId);
        WorkspaceRevisionHash.RequireSha256(InputSha256);
        WorkspaceAuthoringContractText.RequireUtc(RegisteredAt, WorkspaceAuthoringFailureCodes.Time);
    }
}
