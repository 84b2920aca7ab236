namespace Talletix.Workspace.Authoring.FileSystem;

/// <summary>
/// Describes a non-contextual source issue found while inspecting a folder import.
/// </summary>
public sealed record FolderImportIssue(string Code, string Path);

/// <summary>
/// Aggregate counts for one import classification and disposition.
/// </summary>
public sealed record FolderImportClassificationAggregate(string Code, string Disposition, long FileCount, long TotalBytes);

/// <summary>
/// Bounded preview produced by inspecting a folder import.
/// </summary>
public sealed record FolderImportPreview(
    string SourceRoot,
    string SourceFingerprint,
    bool CanApply,
    long InspectedEntryCount,
    long InspectedFileCount,
    long InspectedBytes,
    long IncludedFileCount,
    long IncludedBytes,
    long ExcludedFileCount,
    long ExcludedBytes,
    long BlockedEntryCount,
    long DependencyCount,
    long UnresolvedDependencyCount,
    IReadOnlyList<FolderImportClassificationAggregate> Classifications,
    IReadOnlyList<FolderImportIssue> Issues,
    bool IssuesTruncated);

/// <summary>
/// Source-boundary or resource-bound failure from the conservative folder import preview.
/// </summary>
public sealed class FolderImportException : Exception
{
    /// <summary>
    /// Code and message are kept apart, so callers can branch on Code without parsing the message
    /// text; the inner exception is optional and defaults to null when the failure has no
    /// underlying cause.
    /// </summary>
    public FolderImportException(string code, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        this.Code = code;
    }

    /// <summary>
    /// Set only in the constructor and has no setter, so the code stays fixed for the exception's
    /// lifetime.
    /// </summary>
    public string Code { get; }
}
