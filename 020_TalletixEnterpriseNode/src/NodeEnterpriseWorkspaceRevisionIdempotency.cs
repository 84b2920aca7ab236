namespace Talletix.Enterprise.Node;

/// <summary>Names the activation marker written beside each verified workspace-revision activation.</summary>
internal static class NodeEnterpriseWorkspaceRevisionIdempotency
{
    /// <summary>Markers are named "{root sha256}.activation.json".</summary>
    public const string FileExtension = "activation";
}
