/*
 * Keeps five strings for a lease workspace in one immutable record with value equality, built by
 * one constructor and split back by Deconstruct.
 */
namespace Talletix.Enterprise.Node
{
    internal sealed record NodeEnterpriseLeaseWorkspace
    {
        /// <summary>
        /// Stores each argument as given without checks, so null or empty strings are kept.
        /// </summary>
        public NodeEnterpriseLeaseWorkspace(string RootPath, string MarkerPath, string LeaseIdentityHash, string RevisionRootSha256, string ClosureSha256)
        { this.RootPath = RootPath; this.MarkerPath = MarkerPath; this.LeaseIdentityHash = LeaseIdentityHash; this.RevisionRootSha256 = RevisionRootSha256; this.ClosureSha256 = ClosureSha256; }

        public string RootPath { get; init; }

        public string MarkerPath { get; init; }

        public string LeaseIdentityHash { get; init; }

        public string RevisionRootSha256 { get; init; }

        public string ClosureSha256 { get; init; }

        /// <summary>
        /// Output order matches the constructor, so positional deconstruction returns the values in
        /// the same order.
        /// </summary>
        public void Deconstruct(out string RootPath, out string MarkerPath, out string LeaseIdentityHash, out string RevisionRootSha256, out string ClosureSha256)
        { RootPath = this.RootPath; MarkerPath = this.MarkerPath; LeaseIdentityHash = this.LeaseIdentityHash; RevisionRootSha256 = this.RevisionRootSha256; ClosureSha256 = this.ClosureSha256; }
    }
}
