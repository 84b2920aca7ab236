using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Enterprise.NodeClient;

/// <summary>
/// Decides whether a signed revision root is trusted, judged against the supplied time.
/// </summary>
public interface IEnterpriseWorkspaceRevisionRootTrustVerifier
{
    EnterpriseWorkspaceRevisionRootTrustResult Verify(
        WorkspaceRevisionRootEnvelope envelope,
        DateTimeOffset now);
}
