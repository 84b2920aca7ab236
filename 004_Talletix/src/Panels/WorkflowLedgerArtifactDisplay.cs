/*
 * Wraps one WorkflowArtifact for display. Kind and reference pass straight through, a null role
 * becomes an empty string, and the creation time and metadata JSON go through the shared display
 * factory's helpers.
 */
using Talletix.Data;

namespace Talletix.Panels;

public sealed class WorkflowLedgerArtifactDisplay
{
    public WorkflowArtifact Artifact { get; }

    public string ArtifactKind => Artifact.ArtifactKind;

    public string ArtifactRef => Artifact.ArtifactRef;

    public string RoleText => Artifact.Role ?? "";

    public string CreatedText => WorkflowLedgerDisplayModelFactory.FormatLocalDateTime(Artifact.CreatedAt);

    public string CreatedUtcText => WorkflowLedgerDisplayModelFactory.FormatUtcDateTime(Artifact.CreatedAt);

    public string MetadataPreview => WorkflowLedgerDisplayModelFactory.Preview(Artifact.MetadataJson, 90);

    public WorkflowLedgerArtifactDisplay(WorkflowArtifact artifact)
    {
        Artifact = artifact;
    }
}
