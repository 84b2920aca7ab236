using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Catalog;

/// <summary>Names one revision of one workspace of one tenant.</summary>
public sealed record WorkspaceRevisionKey(string TenantId, string WorkspaceId, string RevisionId)
{
    /// <summary>Only trims; unsafe values pass through for Validate to reject.</summary>
    public WorkspaceRevisionKey Normalize() => new(TenantId?.Trim()!, WorkspaceId?.Trim()!, RevisionId?.Trim()!);

    /// <summary>Problems keyed by member name; empty when every part is a valid identity.</summary>
    public IReadOnlyDictionary<string, string[]> Validate()
    {
        Dictionary<string, string[]> problems = new(StringComparer.Ordinal);
        Check(TenantId, WorkspaceRevisionSafetyLimits.MaximumTenantIdUtf8Bytes, nameof(TenantId), problems);
        Check(WorkspaceId, WorkspaceRevisionSafetyLimits.MaximumWorkspaceIdUtf8Bytes, nameof(WorkspaceId), problems);
        Check(RevisionId, WorkspaceRevisionSafetyLimits.MaximumRevisionIdUtf8Bytes, nameof(RevisionId), problems);
        return problems;
    }

    private static void Check(string? value, int maximum, string name, Dictionary<string, string[]> problems)
    {
        try { WorkspaceRevisionText.RequireIdentity(value?.Trim(), maximum); }
        catch (WorkspaceRevisionContractException) { problems[name] = [$"{name} is required and must be at most {maximum} UTF-8 bytes."]; }
    }
}
