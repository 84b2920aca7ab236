/*
 * Declares immutable records that hold the results of workspace file stat, read and text-search
 * operations, with each search match as its own record.
 */
using System.Text;

using Microsoft.Extensions.Primitives;

namespace Talletix.RemoteOps;

/// <summary>
/// Size and LastWriteTimeUtc are nullable here, unlike in the read result, so a stat result can
/// omit them.
/// </summary>
public sealed record RemoteOpsWorkspaceFileStatResult( string Path, string Kind, bool Exists, long? Size, DateTime? LastWriteTimeUtc, string Extension, bool Readable, bool Writable, string Hash, string RejectionReason );

public sealed record RemoteOpsWorkspaceFileReadResult( string Path, string Content, string Encoding, long Size, DateTime LastWriteTimeUtc, string Hash, string Etag, bool ReadOnly, bool Writable );

/// <summary>
/// The three counts and the HasMore and ScanCapped flags are carried separately from Matches.
/// </summary>
public sealed record RemoteOpsWorkspaceFileSearchResult( string Query, string Path, int ScannedFileCount, int MatchedFileCount, int ReturnedCount, bool HasMore, bool ScanCapped, IReadOnlyList<RemoteOpsWorkspaceFileSearchMatch> Matches );

public sealed record RemoteOpsWorkspaceFileSearchMatch( string Path, int LineNumber, int Column, string Preview );
