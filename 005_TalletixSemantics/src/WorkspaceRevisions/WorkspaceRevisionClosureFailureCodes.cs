/*
 * String failure codes, each "workspace-revision-closure-" plus a suffix, for exact revision
 * closure extraction: work plan, policy, capability, secret, missing path, proof, deployable kind,
 * dependency and limit cases.
 */
namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>Stable negative-result codes for exact revision closure extraction.</summary>
public static class WorkspaceRevisionClosureFailureCodes
{
    /// <summary>
    /// WorkspaceRevisionFailureCodes.Closure is the bare prefix "workspace-revision-closure", so a
    /// prefix match on it also matches every code here.
    /// </summary>
    public const string WorkPlan = "workspace-revision-closure-work-plan";
    public const string PolicyDenied = "workspace-revision-closure-policy-denied";
    public const string Capability = "workspace-revision-closure-capability";
    public const string Secret = "workspace-revision-closure-secret";
    public const string PathMissing = "workspace-revision-closure-path-missing";
    public const string Proof = "workspace-revision-closure-proof";
    public const string DeployableKind = "workspace-revision-closure-deployable-kind";
    public const string Dependency = "workspace-revision-closure-dependency";
    public const string Limit = "workspace-revision-closure-limit";
}
