/*
 * Two immutable records hold the outcome of exporting pipeline execution evidence: a summary of
 * counts, bytes, truncation and warnings, and one entry per written file.
 */
namespace Talletix.RemoteOps;

/// <summary>
/// Record equality compares the Files and Warnings lists by reference, not by their contents.
/// </summary>
public sealed record RemoteOpsPipelineExecutionEvidenceExportResult(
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
    IReadOnlyList<RemoteOpsPipelineExecutionEvidenceExportFile> Files,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Each entry ties a written path and size to its collection key and its run, pipeline, extractor
/// and result identifiers.
/// </summary>
public sealed record RemoteOpsPipelineExecutionEvidenceExportFile(
    string Kind,
    string Collection,
    string Key,
    string Path,
    long Bytes,
    string RunId,
    string PipelineId,
    string ExtractorId,
    string ResultId);
