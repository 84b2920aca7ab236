namespace Talletix.Workspace.Authoring.Http;

/// <summary>
/// What a rendered inspection saw of the page: its ready state, whether it stopped changing in
/// time, requests blocked or still pending, and the fixed viewport.
/// </summary>
public sealed record WorkspaceSourceBrowserObservation(string? ReadyState, bool SettleTimedOut, int BlockedRequests,
    int ViewportWidth, int ViewportHeight, int PendingRequests);

/// <summary>
/// The bounded text an author sees of one inspected source. Representation is "visible-text" for a
/// plain fetch or "rendered-outline" for a rendered page (which carries Browser); ReferenceId names
/// evidence a server kept, and is null where nothing is kept.
/// </summary>
public sealed record WorkspaceSourceEvidence(
    WorkspaceSourceInspectionSelection Selection,
    DateTimeOffset CapturedAt,
    string FinalUrl,
    int StatusCode,
    string ContentType,
    string Representation,
    string Text,
    bool Truncated,
    string? ReferenceId = null,
    WorkspaceSourceBrowserObservation? Browser = null)
{
    public const int MaximumTextCharacters = 65_536;

    public void Validate(WorkspaceAuthoringScope scope, WorkspaceSourceInspectionRequest request)
    {
        Selection.Validate(scope, request);
        var rendered = request.Mode == "browser";
        if (!WorkspaceSourceEvidenceText.TryUrl(FinalUrl, out _) || StatusCode is < 200 or > 299 || string.IsNullOrWhiteSpace(ContentType) ||
            Representation != (rendered ? "rendered-outline" : "visible-text") || Text is null || Text.Length > MaximumTextCharacters ||
            rendered != Browser is not null || Browser is { BlockedRequests: < 0 or > 1000 } or { PendingRequests: < 0 or > 1000 } ||
            ReferenceId is not null && ReferenceId.Any(char.IsWhiteSpace))
            throw new WorkspaceSourceInspectionException("source-evidence", "The source evidence is out of bounds.");
    }
}
