using System;

namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>
/// Pairs a logical workspace file with its discovery stage at its current revision.
/// </summary>
public sealed record WorkspaceDiscoveryRevisionStageRecord(
    WorkspaceRevisionProjectedEntry Entry,
    WorkspaceDiscoveryRevisionStage Stage)
{
    /// <summary>
    /// Encodes the stage and reads it back for the entry, so the codec can reject an invalid pairing.
    /// </summary>
    public void Validate()
    {
        // The result is discarded; only a throw from Read signals failure. The cast selects the
        // ReadOnlyMemory overload, passing the written bytes straight back.
        WorkspaceDiscoveryRevisionStageContract.Read(
            Entry,
            (ReadOnlyMemory<byte>)WorkspaceDiscoveryRevisionStageContract.Write(Stage));
    }
}
