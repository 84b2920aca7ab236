namespace Talletix.Semantics.Bundles;

/// <summary>Where and under which deployable kind a revision stores its linked-certification planning shards.</summary>
public static class WorkspaceRevisionLinkedCertificationPlanningShardConstants
{
    public const string DeployableKind = "linked-certification-planning-snapshot-shard-v1";
    public const string PathPrefix = ".talletix/enterprise/linked-certification-planning/";

    /// <summary>Case-insensitive so that a differently cased path cannot reach the reserved directory.</summary>
    public static bool IsReservedPath(string path) => path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase);
}
