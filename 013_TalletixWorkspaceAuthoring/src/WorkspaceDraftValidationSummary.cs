/*
 * Defines two immutable records that describe the results of validating a draft. Each record has a
 * Validate method that checks its own fields and throws WorkspaceAuthoringContractException when a
 * rule is broken. The diagnostic record checks one reported issue, and the summary record checks
 * that its counts and pass/fail flags agree with each other.
 */
namespace Talletix.Workspace.Authoring;

public sealed record WorkspaceDraftDiagnostic(
    string Code,
    string Severity,
    string Message,
    string? Path,
    int? Line,
    int? Column,
    bool ReleaseBlocking)
{
    public void Validate()
    {
        WorkspaceAuthoringContractText.RequireToken(
            Code,
            128,
            "workspace-authoring-diagnostic");
        if (!WorkspaceDiagnosticSeverities.IsKnown(Severity))
        {
            throw new WorkspaceAuthoringContractException(
                "workspace-authoring-diagnostic",
                "A workspace diagnostic severity is invalid.");
        }

        // The returned byte count is discarded, so this call serves only as a check of Message
        // against the 1024 limit.
        Talletix.Semantics.WorkspaceRevisions.WorkspaceRevisionText.GetUtf8ByteCount(
            Message,
            1024,
            "workspace-authoring-diagnostic");
        if (Path is not null)
        {
            Talletix.Semantics.WorkspaceRevisions.WorkspaceRevisionPortablePath
                .RequireCanonical(Path);
        }

        if (((Line is < 1) || (Column is < 1)) ||
            (Path is null && (Line is not null || Column is not null)))
        {
            throw new WorkspaceAuthoringContractException(
                "workspace-authoring-diagnostic",
                "A workspace diagnostic location is invalid.");
        }
    }
}

public sealed record WorkspaceDraftValidationSummary(
    string ValidationId,
    string DraftId,
    string DraftVersion,
    string ValidationDigest,
    DateTimeOffset CompletedAt,
    bool Complete,
    bool Passed,
    long DiagnosticCount,
    long ErrorCount,
    long WarningCount,
    long DependencyCount,
    long UnresolvedDependencyCount)
{
    public void Validate()
    {
        WorkspaceAuthoringContractText.RequireOpaqueId(ValidationId);
        WorkspaceAuthoringContractText.RequireOpaqueId(DraftId);
        WorkspaceAuthoringContractText.RequireOpaqueVersion(DraftVersion);
        Talletix.Semantics.WorkspaceRevisions.WorkspaceRevisionHash
            .RequireSha256(ValidationDigest);
        WorkspaceAuthoringContractText.RequireUtc(
            CompletedAt,
            "workspace-authoring-time");
        // Errors plus warnings may not exceed the diagnostic total. Unresolved dependencies may
        // not exceed the dependency total. Passed needs a complete run with no errors and no
        // unresolved dependencies, but warnings alone still allow it. For example, 5 diagnostics
        // with 2 errors and 4 warnings fails because 6 > 5.
        if ((DiagnosticCount < 0) || (ErrorCount < 0) || (WarningCount < 0) ||
            (DependencyCount < 0) || (UnresolvedDependencyCount < 0) ||
            ((ErrorCount + WarningCount) > DiagnosticCount) ||
            (UnresolvedDependencyCount > DependencyCount) ||
            (Passed && (!Complete || (ErrorCount != 0) || (UnresolvedDependencyCount != 0))))
        {
            throw new WorkspaceAuthoringContractException(
                "workspace-authoring-validation",
                "A workspace validation summary is inconsistent.");
        }
    }
}
