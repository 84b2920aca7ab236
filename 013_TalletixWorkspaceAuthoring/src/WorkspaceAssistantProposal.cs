namespace Talletix.Workspace.Authoring;

/// <summary>An assistant's proposed change to one draft at the version it was generated from.</summary>
public sealed record WorkspaceAssistantProposal(string ProposalId, string DraftId, string DraftVersion);

public static class WorkspaceAssistantGenerationRequest
{
    /// <summary>One generic failure, so callers cannot probe which rule of an assistant record broke.</summary>
    public static WorkspaceAuthoringContractException Invalid() =>
        new("assistant-request", "The assistant change record is invalid or inconsistent.");
}
