namespace Talletix.Semantics.Execution;

/// <summary>The tenant, workspace and document provider a captured document input belongs to.</summary>
public sealed record EnterpriseDocumentCaptureSelection(string TenantId, string WorkspaceId, string ProviderId)
{
    /// <summary>Each identity is non-empty trimmed text without control characters, at most 128 characters.</summary>
    public bool IsValid => new[] { TenantId, WorkspaceId, ProviderId }.All(static value =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 128 && value.Trim() == value && !value.Any(char.IsControl));
}
