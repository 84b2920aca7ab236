using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.DataProducts;

/// <summary>The pipeline plan file a data product is materialized with, pinned by workspace path, SHA-256 and length.</summary>
public sealed record DataProductPipelineArtifact(string Path, string Sha256, long Length)
{
    public IReadOnlyDictionary<string, string[]> Validate() => DataProductArtifactRules.Validate(Path, Sha256, Length);
    public DataProductPipelineArtifact Normalize() => this with { Path = Path?.Trim() ?? string.Empty, Sha256 = Sha256?.Trim().ToLowerInvariant() ?? string.Empty };
}

/// <summary>The record schema file a data product's records must satisfy, pinned by workspace path, SHA-256 and length.</summary>
public sealed record DataProductRecordSchemaArtifact(string Path, string Sha256, long Length)
{
    public IReadOnlyDictionary<string, string[]> Validate() => DataProductArtifactRules.Validate(Path, Sha256, Length);
    public DataProductRecordSchemaArtifact Normalize() => this with { Path = Path?.Trim() ?? string.Empty, Sha256 = Sha256?.Trim().ToLowerInvariant() ?? string.Empty };
}

internal static class DataProductArtifactRules
{
    /// <summary>An empty map when the pin is sound; otherwise one entry per failing member.</summary>
    public static IReadOnlyDictionary<string, string[]> Validate(string? path, string? sha256, long length)
    {
        Dictionary<string, string[]> errors = new(StringComparer.Ordinal);
        try { WorkspaceRevisionPortablePath.RequireCanonical(path); }
        catch (WorkspaceRevisionContractException) { errors["Path"] = ["Path must be a canonical workspace path."]; }
        try { WorkspaceRevisionHash.RequireSha256(sha256); }
        catch (WorkspaceRevisionContractException) { errors["Sha256"] = ["Sha256 must be a lower-case SHA-256 digest."]; }
        if (length is < 1 or > WorkspaceRevisionSafetyLimits.MaximumStandaloneBlobBytes) errors["Length"] = ["Length is out of range."];
        return errors;
    }
}
