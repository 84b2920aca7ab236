namespace Talletix.Workspace.Authoring.Http;

/// <summary>
/// The answer to one inspection: its evidence, or a stable error code and message; ReferenceId
/// names the evidence a server kept.
/// </summary>
public sealed record WorkspaceSourceInspectionResponse(
    WorkspaceAuthoringScope Scope,
    WorkspaceSourceInspectionRequest Request,
    string? ReferenceId,
    WorkspaceSourceEvidence? Evidence,
    string? ErrorCode,
    string? ErrorMessage)
{
    /// <summary>Unreferenced answers (a local runner keeps nothing) carry no reference id.</summary>
    public void Validate(WorkspaceAuthoringScope scope, WorkspaceSourceInspectionRequest request, bool unreferenced = false)
    {
        if (Scope != scope || Request != request || (Evidence is null) == (ErrorCode is null) || (ErrorCode is null) != (ErrorMessage is null) ||
            unreferenced && ReferenceId is not null || Evidence is not null && Evidence.ReferenceId != ReferenceId ||
            ErrorCode is not null && (ErrorCode.Length is 0 or > 64 || ErrorCode.Any(char.IsWhiteSpace)))
            throw new WorkspaceSourceInspectionException("source-response", "The inspection answer is inconsistent.");
        Evidence?.Validate(scope, request);
    }
}
