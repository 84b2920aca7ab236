/*
 * Two immutable records carry the outcome of an evidence export: a summary with workspace state,
 * counts, truncation details and warnings, plus one entry per written file.
 */
namespace Talletix.RemoteOps;

public sealed record RemoteOpsExtractorCertificationEvidenceExportResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool StoreOpen,
    DateTimeOffset GeneratedAt,
    int RequestedCount,
    int ExportedCount,
    int SkippedCount,
    int WrittenFileCount,
    long WrittenBytes,
    bool Truncated,
    string TruncationReason,
    IReadOnlyList<RemoteOpsExtractorCertificationEvidenceExportFile> Files,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Each entry ties a written path and byte size to its collection, key, run and extractor.
/// </summary>
public sealed record RemoteOpsExtractorCertificationEvidenceExportFile(
    string Kind,
    string Collection,
    string Key,
    string Path,
    long Bytes,
    string RunId,
    string ExtractorId);
