/*
 * Holds one capture consumer selection and checks its fields using the shared identity, SHA-256
 * and transfer-position rules.
 */
using System.Text.Json.Serialization;
using Talletix.Semantics.WorkspaceRevisions;
namespace Talletix.Semantics.Execution;

/// <summary>One bounded capture consumer selected by read-only discovery.</summary>
public sealed record EnterpriseCaptureConsumerSelection(
    string TenantId,
    string WorkspaceId,
    string ConsumerId,
    string TransferSha256,
    string Ordinal)
{
    /// <summary>
    /// Left out of JSON. Returns false only on ArgumentException or
    /// WorkspaceRevisionContractException; any other exception still propagates.
    /// </summary>
    [JsonIgnore]
    public bool IsValid { get { try { foreach (string value in new[] { TenantId, WorkspaceId, ConsumerId }) { WorkspaceRevisionText.RequireIdentity(value, 128); } WorkspaceRevisionHash.RequireSha256(TransferSha256); EnterpriseDiscoveryTransferContract.Position(Ordinal); return true; } catch (Exception value) when (value is ArgumentException or WorkspaceRevisionContractException) { return false; } } }
    /// <summary>
    /// Identities are left out of string output.
    /// </summary>
    public override string ToString() => "Capture consumer selection (identities omitted)";
}
