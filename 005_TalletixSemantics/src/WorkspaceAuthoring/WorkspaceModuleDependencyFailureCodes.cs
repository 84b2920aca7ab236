/*
 * String failure codes, all prefixed "release-source-", for rejecting a committed-source
 * dependency proof on computed, ambiguous, external or escaping dependencies, unclear syntax,
 * source length, or token and dependency limits.
 */
namespace Talletix.Semantics.WorkspaceAuthoring;

/// <summary>Stable failure reasons for deterministic committed-source dependency proof.</summary>
public static class WorkspaceModuleDependencyFailureCodes
{
    public const string ComputedDependency = "release-source-computed-dependency";
    public const string AmbiguousDependency = "release-source-dependency-ambiguous";
    public const string ExternalDependency = "release-source-external-dependency";
    public const string EscapedDependency = "release-source-dependency-escape";
    public const string AmbiguousSyntax = "release-source-syntax-ambiguous";
    /// <summary>
    /// The value names a length check ("length-invalid"), not size alone.
    /// </summary>
    public const string SourceTooLarge = "release-source-length-invalid";
    public const string TokenLimit = "release-source-token-limit";
    public const string DependencyLimit = "release-source-dependency-limit";
}
