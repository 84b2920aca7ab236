namespace Talletix.Semantics.Bundles;

/// <summary>Where and under which deployable kind a revision stores its pipeline-preflight shards.</summary>
public static class WorkspaceRevisionPipelinePreflightShardConstants
{
    public const string DeployableKind = "pipeline-preflight-snapshot-shard-v1";
    public const string PathPrefix = ".talletix/enterprise/pipeline-preflight/";

    /// <summary>Case-insensitive so that a differently cased path cannot reach the reserved directory.</summary>
    public static bool IsReservedPath(string path) => path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase);
}
