/*
 * Checks a request for one page of document fixture summaries, optionally narrowed to one
 * extractor. Validate checks the request on its own; ValidateResult runs it again, then checks a
 * returned page against it.
 */
namespace Talletix.Workspace.Authoring;

using Talletix.Semantics.WorkspaceRevisions;

public sealed record WorkspaceDocumentFixtureQuery(
    string? ExtractorId = null,
    string? Cursor = null,
    int Limit = WorkspaceDocumentFixtureQuery.MaximumPageSize)
{
    public const int MaximumPageSize = 16;

    public void Validate()
    {
        new WorkspacePageRequest(Cursor, Limit).Validate();
        // The shared page check runs first; this adds the fixture cap, so a Limit of 17 is
        // rejected.
        if (Limit > MaximumPageSize)
            throw new WorkspaceAuthoringContractException("fixture-page-limit", "Fixture pages contain at most sixteen summaries.");
        if (ExtractorId is not null)
            WorkspaceRevisionText.RequireIdentity(ExtractorId);
    }

    public void ValidateResult(WorkspacePage<WorkspaceDocumentFixtureSummary> result)
    {
        Validate();
        result.Validate(Limit);
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in result.Items) {
            item.Validate();
            // FixtureIds must be unique under ordinal comparison, and a set ExtractorId must match
            // each item exactly.
            if (!identifiers.Add(item.FixtureId) || (ExtractorId is not null && item.ExtractorId != ExtractorId))
                throw new WorkspaceAuthoringContractException("fixture-page-invalid", "The fixture page does not match the exact selection.");
        }
    }
}
