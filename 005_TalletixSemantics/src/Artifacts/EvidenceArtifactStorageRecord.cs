namespace Talletix.Semantics.Artifacts;

/// <summary>Where and how one published artifact is stored: its storage key, digest, length and media type.</summary>
public sealed record EvidenceArtifactStorageRecord(string StorageKey, string Sha256, long Length, string MediaType, DateTimeOffset CreatedAt);
