/*
 * Bundles an acceptance flag, a failure code and a workspace into one record with value equality.
 */
namespace Talletix.Enterprise.Node
{
    internal sealed record NodeEnterpriseLeaseWorkspaceResult
    {
        public NodeEnterpriseLeaseWorkspaceResult(bool Accepted, string FailureCode, NodeEnterpriseLeaseWorkspace Workspace) { this.Accepted = Accepted; this.FailureCode = FailureCode; this.Workspace = Workspace; }

        public bool Accepted { get; init; }

        public string FailureCode { get; init; }

        public NodeEnterpriseLeaseWorkspace Workspace { get; init; }

        /// <summary>
        /// Output order matches the constructor, so (var ok, var code, var ws) = result reads them
        /// back.
        /// </summary>
        public void Deconstruct(out bool Accepted, out string FailureCode, out NodeEnterpriseLeaseWorkspace Workspace) { Accepted = this.Accepted; FailureCode = this.FailureCode; Workspace = this.Workspace; }
    }
}
