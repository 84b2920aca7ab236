/*
 * Holds a fixed set of deployable kind names and checks a candidate against it with ordinal,
 * case-sensitive matching, either as a yes/no test or by throwing an artifact-kind contract
 * failure.
 */
namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>The deployable kinds a revision file may carry.</summary>
public static class WorkspaceRevisionDeployableKindCatalog
{
    public static IReadOnlySet<string> Kinds { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "extractor-catalog", "extractor-manifest", "extractor-descriptor", "script-module", "generated-script-module",
        "schema", "pipeline-catalog", "pipeline-plan", "destination-catalog", "tool-catalog", "catalog-membership-index"
    };

    public static bool IsAllowed(string? kind) => kind is not null && Kinds.Contains(kind);

    /// <summary>
    /// Null or unknown kinds throw; a known kind comes back unchanged.
    /// </summary>
    public static string RequireAllowed(string? kind) => IsAllowed(kind) ? kind! :
        throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.ArtifactKind, "The deployable kind is not known.");
}
