/*
 * Validates the records for an assistant-proposed change to a workspace draft: a save attempt, an
 * optional undo attempt and the apply command. Change status checks the save against the
 * proposal's draft version. It then checks the undo against the version recorded in the save's
 * receipt, so the two attempts form a chain. Every failure throws, either from the contract text
 * helpers or through WorkspaceAssistantGenerationRequest.Invalid().
 */
using System.Text.Json.Serialization;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Workspace.Authoring;

public sealed record WorkspaceAssistantChangeAttempt(string RequestId, string ExpectedVersion, WorkspaceDraftMutationReceipt? Receipt = null)
{
    public void Validate(WorkspaceAssistantProposal proposal, string expectedVersion)
    {
        WorkspaceAuthoringContractText.RequireIdempotencyKey(RequestId);
        WorkspaceAuthoringContractText.RequireOpaqueVersion(ExpectedVersion);
        // The attempt must name exactly the version the caller expects, and any mismatch rejects
        // it.
        if (ExpectedVersion != expectedVersion) throw WorkspaceAssistantGenerationRequest.Invalid();
        if (Receipt is not null)
        {
            Receipt.Validate();
            // A receipt must belong to the proposal's draft, start from this attempt's expected
            // version and report exactly one mutated file.
            if (Receipt.DraftId != proposal.DraftId || Receipt.PreviousVersion != ExpectedVersion || Receipt.MutatedFileCount != 1)
                throw WorkspaceAssistantGenerationRequest.Invalid();
        }
    }
}

public sealed record WorkspaceAssistantChangeStatus(WorkspaceAssistantChangeAttempt? Save, WorkspaceAssistantChangeAttempt? Undo = null)
{
    public void Validate(WorkspaceAssistantProposal proposal)
    {
        if (Save is null) throw WorkspaceAssistantGenerationRequest.Invalid();
        Save.Validate(proposal, proposal.DraftVersion);
        if (Undo is not null)
        {
            // An undo requires a save that has a receipt, and it must use a request id different
            // from the save's.
            if (Save.Receipt is null || Undo.RequestId == Save.RequestId) throw WorkspaceAssistantGenerationRequest.Invalid();
            // The undo must expect the save's resulting version; for example, if the save moved
            // the draft from v1 to v2, the undo must expect v2.
            Undo.Validate(proposal, Save.Receipt.CurrentVersion);
        }
    }
}

public sealed record WorkspaceAssistantApplyCommand(
    string DraftId,
    string ProposalId,
    string ReviewedDigest,
    string IdempotencyKey,
    bool DeveloperAccepted,
    string? UndoExpectedVersion = null)
{
    public void Validate()
    {
        WorkspaceAuthoringContractText.RequireOpaqueId(DraftId);
        WorkspaceAuthoringContractText.RequireOpaqueId(ProposalId);
        WorkspaceRevisionHash.RequireSha256(ReviewedDigest);
        WorkspaceAuthoringContractText.RequireIdempotencyKey(IdempotencyKey);
        if (UndoExpectedVersion is not null) WorkspaceAuthoringContractText.RequireOpaqueVersion(UndoExpectedVersion);
        // The format checks run first, so malformed fields are reported before a missing
        // acceptance is.
        if (!DeveloperAccepted) throw new WorkspaceAuthoringContractException("assistant-review", "Review and accept this change before saving.", null);
    }
}
