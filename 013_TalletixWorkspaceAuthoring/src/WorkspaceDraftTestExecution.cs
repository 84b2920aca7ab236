using Talletix.Semantics.Artifacts;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Workspace.Authoring;

/// <summary>One finding of a draft test; SourcePath and Line point into the snapshot when the runtime named a place in it.</summary>
public sealed record WorkspaceDraftTestDiagnostic(string Code, string Message, string? SourcePath = null, int? Line = null);

/// <summary>
/// The outcome of one draft test: State is "succeeded", "failed", "timed-out" or "cancelled";
/// Output holds the items of a run that returned any.
/// </summary>
public sealed record WorkspaceDraftTestExecution(
    string State,
    long ElapsedMilliseconds,
    IReadOnlyList<WorkspaceDraftTestDiagnostic> Diagnostics,
    EnterpriseExtractorPreviewArtifact? Output = null)
{
    public const int MaximumDiagnostics = 20;

    public void Validate(WorkspaceDraftTestRequest request)
    {
        if (State is not ("succeeded" or "failed" or "timed-out" or "cancelled") || ElapsedMilliseconds is < 0 or > 600_000 ||
            Diagnostics is null || Diagnostics.Count > MaximumDiagnostics || Output is not null && Output.ExtractorId != request.ExtractorId ||
            Diagnostics.Any(d => d is null || string.IsNullOrWhiteSpace(d.Message) || d.Message.Length > 1_001 || d.Line is < 1))
            throw WorkspaceDraftTestRequest.Invalid("The draft test result is out of bounds.");
        foreach (var diagnostic in Diagnostics)
        {
            WorkspaceAuthoringContractText.RequireToken(diagnostic.Code, WorkspaceAuthoringLimits.MaximumDiagnosticCodeUtf8Bytes, WorkspaceAuthoringFailureCodes.Diagnostic);
            if (diagnostic.SourcePath is not null) WorkspaceRevisionPortablePath.RequireCanonical(diagnostic.SourcePath);
        }
    }
}

/// <summary>The answer to a run: the executed snapshot's hash and its outcome.</summary>
public sealed record WorkspaceDraftTestExecutionResponse(string SnapshotSha256, WorkspaceDraftTestExecution Execution);

/// <summary>
/// Whether a draft-test runner answers for the scope (Connected), accepts runs now (Enabled),
/// a message for the author, and the execution families it runs.
/// </summary>
public sealed record WorkspaceDraftTestAvailability(bool Connected, bool Enabled, string Message, IReadOnlyList<string> ExecutionFamilies);
