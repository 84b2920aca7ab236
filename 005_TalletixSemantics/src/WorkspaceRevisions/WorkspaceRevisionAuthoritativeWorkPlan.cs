namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>One file a work plan requires with exactly this kind, digest and length.</summary>
public sealed record WorkspaceRevisionRequiredContentBinding(string Path, string DeployableKind, string ContentSha256, long Length);

/// <summary>
/// What one unit of work may take from a signed revision: the manifests, modules and schemas by
/// path, the capabilities it needs against those available, whether policy allows it, the
/// closure bounds, the exact content it requires and the entry points it runs.
/// </summary>
public sealed record WorkspaceRevisionAuthoritativeWorkPlan(
    string WorkKind,
    string WorkInputSha256,
    IReadOnlyList<string> ManifestPaths,
    IReadOnlyList<string> ModulePaths,
    IReadOnlyList<string> SchemaPaths,
    IReadOnlyList<string> AssetPaths,
    IReadOnlyList<string> SecretNames,
    IReadOnlyList<string> GeneratedBindings,
    IReadOnlyList<string> RequiredCapabilities,
    IReadOnlyList<string> AvailableCapabilities,
    bool PolicyAllowed,
    bool RequireExactContent,
    int MaximumFiles,
    long MaximumExpandedBytes,
    IReadOnlyList<WorkspaceRevisionRequiredContentBinding> RequiredContent,
    IReadOnlyList<string> EntryPaths)
{
    /// <summary>Returns the closure failure codes the plan breaks; empty when a closure may be cut for it.</summary>
    public IReadOnlyList<string> Validate()
    {
        List<string> failures = [];
        try
        {
            WorkspaceRevisionText.RequireIdentity(WorkKind, WorkspaceRevisionSafetyLimits.MaximumContractTokenUtf8Bytes);
            WorkspaceRevisionHash.RequireSha256(WorkInputSha256);
        }
        catch (WorkspaceRevisionContractException) { failures.Add(WorkspaceRevisionClosureFailureCodes.WorkPlan); }
        if (!PolicyAllowed) failures.Add(WorkspaceRevisionClosureFailureCodes.PolicyDenied);
        if (RequiredCapabilities.Except(AvailableCapabilities, StringComparer.Ordinal).Any()) failures.Add(WorkspaceRevisionClosureFailureCodes.Capability);
        if (SecretNames.Count > 0) failures.Add(WorkspaceRevisionClosureFailureCodes.Secret);
        if (MaximumFiles is < 1 or > WorkspaceRevisionSafetyLimits.MaximumClosureFiles || RequiredContent.Count > MaximumFiles ||
            MaximumExpandedBytes is < 1 or > WorkspaceRevisionSafetyLimits.MaximumClosureExpandedBytes ||
            RequiredContent.Sum(static file => file.Length) > MaximumExpandedBytes)
            failures.Add(WorkspaceRevisionClosureFailureCodes.Limit);
        try
        {
            WorkspaceRevisionPortablePath.RequireCanonicalOrder(RequiredContent.Select(static file => file.Path));
            var required = RequiredContent.Select(static file => file.Path).ToHashSet(StringComparer.Ordinal);
            // Every named path and entry point must be part of the exact required content.
            if (ManifestPaths.Concat(ModulePaths).Concat(SchemaPaths).Concat(AssetPaths).Concat(EntryPaths).Any(path => !required.Contains(path)) ||
                EntryPaths.Count == 0)
                failures.Add(WorkspaceRevisionClosureFailureCodes.PathMissing);
            foreach (var file in RequiredContent)
            {
                WorkspaceRevisionHash.RequireSha256(file.ContentSha256);
                if (file.Length < 0) failures.Add(WorkspaceRevisionClosureFailureCodes.Proof);
            }
        }
        catch (WorkspaceRevisionContractException) { failures.Add(WorkspaceRevisionClosureFailureCodes.Proof); }
        return failures.Distinct(StringComparer.Ordinal).ToArray();
    }
}
