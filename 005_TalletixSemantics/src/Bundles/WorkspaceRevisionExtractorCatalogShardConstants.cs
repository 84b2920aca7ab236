namespace Talletix.Semantics.Bundles;

/// <summary>Where and under which deployable kind a revision stores its extractor-catalog shards.</summary>
public static class WorkspaceRevisionExtractorCatalogShardConstants
{
    public const string DeployableKind = "extractor-catalog-snapshot-shard-v1";
    public const string PathPrefix = ".talletix/enterprise/extractor-catalog/";

    /// <summary>Case-insensitive so that a differently cased path cannot reach the reserved directory.</summary>
    public static bool IsReservedPath(string path) => path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase);
}
