using System.Security.Cryptography;
using System.Text.Json;

namespace Talletix.Semantics.Artifacts;

/// <summary>The terminal summary of one certification execution, as completions and evidence carry it.</summary>
public sealed record EnterpriseExtractorExecutionSummary(
    int SchemaVersion,
    string ArtifactType,
    string Outcome,
    string Mode,
    string? Status,
    string? HealthState,
    int ItemCount,
    string? FailureCode,
    bool? TraversalComplete = null,
    bool? Truncated = null)
{
    /// <summary>camelCase JSON; the completion's result digest is taken over exactly this text.</summary>
    public string Serialize() => JsonSerializer.Serialize(this, JsonSerializerOptions.Web);
}

/// <summary>The coverage facts an execution's evidence summary reports; null when it does not say.</summary>
public sealed record EnterpriseExtractorCertificationEvidenceFacts(bool? TraversalComplete, bool? Truncated);

public static class EnterpriseExtractorCertificationEvidenceProjector
{
    /// <summary>Reads traversalComplete (or coverageComplete) and truncated when they are JSON booleans.</summary>
    public static EnterpriseExtractorCertificationEvidenceFacts Project(JsonElement? evidenceSummary)
    {
        if (evidenceSummary is not { ValueKind: JsonValueKind.Object } summary) return new(null, null);
        return new(Boolean(summary, "traversalComplete") ?? Boolean(summary, "coverageComplete"), Boolean(summary, "truncated"));

        static bool? Boolean(JsonElement summary, string name) =>
            summary.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;
    }
}

/// <summary>The certification evidence a lease uploads: its summary, whether items were cut off, and the runtime's evidence summary.</summary>
public sealed record EnterpriseExtractorCertificationEvidenceArtifact(
    int SchemaVersion,
    EnterpriseExtractorExecutionSummary Summary,
    bool ItemsTruncated,
    JsonElement? Evidence)
{
    public static EnterpriseExtractorCertificationEvidenceArtifact Create(EnterpriseExtractorExecutionSummary summary, bool itemsTruncated, JsonElement? evidence) =>
        new(1, summary, itemsTruncated, evidence?.Clone());

    public byte[] SerializeToUtf8Bytes() => JsonSerializer.SerializeToUtf8Bytes(this, JsonSerializerOptions.Web);

    /// <summary>Lower-case SHA-256 of the serialized artifact.</summary>
    public string Sha256() => Convert.ToHexStringLower(SHA256.HashData(SerializeToUtf8Bytes()));
}

/// <summary>
/// The output items of one execution, bound to the evidence they were certified with. ItemCount
/// counts the items held here; AvailableItemCount the items the run made available before they
/// were capped.
/// </summary>
public sealed record EnterpriseExtractorPreviewArtifact(
    int SchemaVersion,
    string ExtractorId,
    DateTimeOffset CreatedAt,
    string EvidenceSha256,
    int ItemCount,
    int AvailableItemCount,
    IReadOnlyList<JsonElement> Items)
{
    public static EnterpriseExtractorPreviewArtifact Create(string extractorId, DateTimeOffset createdAt,
        EnterpriseExtractorCertificationEvidenceArtifact evidence, IReadOnlyList<JsonElement> items, int availableItemCount) =>
        new(1, extractorId, createdAt, evidence.Sha256(), items.Count, availableItemCount, items.Select(static item => item.Clone()).ToArray());

    public byte[] Serialize() => JsonSerializer.SerializeToUtf8Bytes(this, JsonSerializerOptions.Web);
}
