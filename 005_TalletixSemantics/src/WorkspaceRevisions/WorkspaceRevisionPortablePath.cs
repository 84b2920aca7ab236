/*
 * Checks workspace-relative paths one at a time or as a sequence, throwing a
 * WorkspaceRevisionContractException with a path code on the first breach. RequireCanonical checks
 * the whole text, its UTF-8 size and then each '/'-separated segment. RequireCanonicalOrder runs
 * that check on every path, then compares each path with the ones before it.
 */
using System.Text;

namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>
/// Workspace-relative paths as revisions store them: '/'-separated NFC segments, no empty, '.' or
/// '..' segment, no backslash or drive, ordered by ordinal comparison and unique ignoring case.
/// </summary>
public static class WorkspaceRevisionPortablePath
{
    public static IComparer<string> CanonicalComparer { get; } = StringComparer.Ordinal;

    public static string RequireCanonical(string? path)
    {
        if (string.IsNullOrEmpty(path) || !path.IsNormalized(NormalizationForm.FormC) || path.Contains('\\') || path.Contains(':'))
            throw Invalid(WorkspaceRevisionFailureCodes.Path);
        // The whole path's byte limit is checked before splitting; text that is not valid UTF-8
        // fails with the Utf8 code instead.
        WorkspaceRevisionText.GetUtf8ByteCount(path, WorkspaceRevisionSafetyLimits.MaximumPathUtf8Bytes, WorkspaceRevisionFailureCodes.Path);
        foreach (string segment in path.Split('/'))
        {
            // A leading, trailing or doubled '/' yields an empty segment, so "a//b" and "/a" fail
            // here.
            if (segment.Length == 0 || segment is "." or ".." || segment.Any(char.IsControl) || segment.Trim().Length != segment.Length)
                throw Invalid(WorkspaceRevisionFailureCodes.Path);
            WorkspaceRevisionText.GetUtf8ByteCount(segment, WorkspaceRevisionSafetyLimits.MaximumPathSegmentUtf8Bytes, WorkspaceRevisionFailureCodes.Path);
        }
        return path;
    }

    /// <summary>Every path canonical, strictly ascending, and no two equal ignoring case.</summary>
    public static void RequireCanonicalOrder(IEnumerable<string> paths)
    {
        string? previous = null;
        HashSet<string> folded = new(StringComparer.OrdinalIgnoreCase);
        foreach (string path in paths)
        {
            RequireCanonical(path);
            // An exact repeat compares equal and fails as PathOrder, so the case check below only
            // catches different spellings: "A" (0x41) sorts before "a" (0x61), passes order, then
            // collides.
            if (previous is not null && CanonicalComparer.Compare(previous, path) >= 0)
                throw Invalid(WorkspaceRevisionFailureCodes.PathOrder);
            if (!folded.Add(path)) throw Invalid(WorkspaceRevisionFailureCodes.PathCaseCollision);
            previous = path;
        }
    }

    private static WorkspaceRevisionContractException Invalid(string code) =>
        new(code, "A workspace revision path is not canonical or not in canonical order.");
}
