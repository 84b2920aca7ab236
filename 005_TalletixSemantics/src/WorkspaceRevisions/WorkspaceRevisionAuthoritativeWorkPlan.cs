namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>
/// What one unit of work may take from a signed revision: its root paths by role, the capabilities
/// it needs against those the node offers, the policy verdict, the closure limits and the exact
/// content every required file must have. An exact closure is cut only from a plan that validates.
/// </summary>
public sealed record WorkspaceRevisionAuthoritativeWorkPlan(
    string WorkKind,
    string WorkInputSha256,
    IReadOnlyList<string> DescriptorPaths,
    IReadOnlyList<string> ModulePaths,
    IReadOnlyList<string> SchemaPaths,
    IReadOnlyList<string> GeneratedModulePaths,
    IReadOnlyList<string> PipelinePaths,
    IReadOnlyList<string> CatalogPaths,
    IReadOnlyList<string> RequiredCapabilities,
    IReadOnlyList<string> AvailableCapabilities,
    bool PolicyAllowed,
    bool ExcludeSecrets,
    int MaximumFiles,
    long MaximumExpandedBytes,
    IReadOnlyList<WorkspaceRevisionRequiredContentBinding> RequiredContent,
    IReadOnlyList<string> EntryPaths)
{
    /// <summary>
    /// The closure failure codes that stop this plan, each reported once; empty when a closure may
    /// be cut from it.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        List<string> codes = [];
        void Add(string code) { if (!codes.Contains(code)) codes.Add(code); }
        IReadOnlyList<string>[] roles = [DescriptorPaths, ModulePaths, SchemaPaths, GeneratedModulePaths, PipelinePaths, CatalogPaths, EntryPaths];
        if (roles.Any(static paths => paths is null) || RequiredCapabilities is null || AvailableCapabilities is null || RequiredContent is null)
            return [WorkspaceRevisionClosureFailureCodes.WorkPlan];
        if (!Valid(() => WorkspaceRevisionText.RequireIdentity(WorkKind)) || !Valid(() => WorkspaceRevisionHash.RequireSha256(WorkInputSha256)) ||
            EntryPaths.Count == 0 || roles.Any(paths => !Valid(() => WorkspaceRevisionPortablePath.RequireCanonicalOrder(paths))))
            Add(WorkspaceRevisionClosureFailureCodes.WorkPlan);
        if (!PolicyAllowed) Add(WorkspaceRevisionClosureFailureCodes.PolicyDenied);
        // Capabilities compare exactly; one the node lacks refuses the whole plan.
        if (RequiredCapabilities.Any(capability => !AvailableCapabilities.Contains(capability, StringComparer.Ordinal)))
            Add(WorkspaceRevisionClosureFailureCodes.Capability);
        if (!ExcludeSecrets) Add(WorkspaceRevisionClosureFailureCodes.Secret);
        // Each pinned file needs a canonical path in canonical order, a kind, a digest and a
        // length; the first bad one is enough to refuse the plan.
        if (!Valid(() => WorkspaceRevisionPortablePath.RequireCanonicalOrder(RequiredContent.Select(static file => file.Path))) ||
            RequiredContent.Any(file => file.Length < 0 || !Valid(() => WorkspaceRevisionText.RequireIdentity(file.Kind)) ||
                !Valid(() => WorkspaceRevisionHash.RequireSha256(file.ContentSha256))))
            Add(WorkspaceRevisionClosureFailureCodes.Proof);
        // Every root of every role must be one of the pinned files.
        var pinned = RequiredContent.Select(static file => file.Path).ToHashSet(StringComparer.Ordinal);
        if (roles.SelectMany(static paths => paths).Any(path => !pinned.Contains(path))) Add(WorkspaceRevisionClosureFailureCodes.PathMissing);
        if (MaximumFiles is < 1 or > WorkspaceRevisionSafetyLimits.MaximumClosureFiles ||
            MaximumExpandedBytes is < 1 or > WorkspaceRevisionSafetyLimits.MaximumClosureExpandedBytes ||
            RequiredContent.Count > MaximumFiles || RequiredContent.Sum(static file => Math.Max(file.Length, 0)) > MaximumExpandedBytes)
            Add(WorkspaceRevisionClosureFailureCodes.Limit);
        return codes;
    }

    private static bool Valid(Action check)
    {
        try { check(); return true; }
        catch (WorkspaceRevisionContractException) { return false; }
    }
}
