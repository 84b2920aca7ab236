/*
 * Turns an exact closure into files on disk and checks a directory against a closure.
 * MaterializeAsync reads each referenced cached artifact once and verifies it against its
 * descriptor. It cuts content-pack entries out by index, re-checks each file's length and SHA-256,
 * and writes the file at a path that ResolveContainedFile keeps inside the destination.
 * VerifyDirectoryAsync walks the tree without following links, and compares every directory, file
 * length and digest with the closure.
 */
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Enterprise.NodeClient;

/// <summary>
/// Writes the files of an exact closure from verified cached artifacts into a directory, and
/// checks that a directory holds exactly the closure: every listed file with its length and
/// SHA-256, no other file or directory, and no link or reparse point anywhere under the root.
/// Broken closures, artifacts or paths throw InvalidDataException or ArgumentException.
/// </summary>
public static class EnterpriseExactClosureMaterializer
{
    public static async Task MaterializeAsync(string destinationRoot, WorkspaceRevisionExactClosure closure,
        IReadOnlyList<EnterpriseWorkspaceRevisionCachedArtifact> cachedArtifacts, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(closure);
        ArgumentNullException.ThrowIfNull(cachedArtifacts);
        if (!Directory.Exists(destinationRoot)) throw new InvalidDataException("The materialization directory does not exist.");
        // Keyed by descriptor, so closure entries that share an artifact reuse its bytes and its
        // parsed pack instead of reading and verifying them again.
        Dictionary<WorkspaceRevisionArtifactDescriptor, (byte[] Bytes, WorkspaceRevisionContentPack? Pack)> read = [];
        try
        {
            // Validate runs inside the try, so a contract failure in the closure surfaces as
            // InvalidDataException like the other closure faults.
            closure.Validate();
            foreach (WorkspaceRevisionClosureEntry entry in closure.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!read.TryGetValue(entry.ContentArtifact, out var artifact))
                {
                    // Each artifact is read once and checked against its descriptor before any file is cut from it.
                    string path = cachedArtifacts.FirstOrDefault(cached => cached.Descriptor == entry.ContentArtifact)?.FilePath
                        ?? throw new InvalidDataException("A closure artifact is not in the cache.");
                    byte[] bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
                    WorkspaceRevisionCanonical.VerifyArtifact(entry.ContentArtifact, bytes);
                    // Only ContentPack artifacts are parsed; for any other kind, the whole
                    // artifact's bytes are the file content.
                    read[entry.ContentArtifact] = artifact = (bytes, entry.ContentArtifact.Kind == WorkspaceRevisionArtifactKind.ContentPack ? WorkspaceRevisionCanonical.ReadContentPack(bytes) : null);
                }
                ReadOnlyMemory<byte> content = artifact.Bytes;
                if (artifact.Pack is { } pack)
                {
                    // The index must fall inside the pack, and that pack entry's path must equal
                    // the closure path; index 3 in a three-entry pack throws.
                    if (entry.PackEntryIndex >= pack.Entries.Count || pack.Entries[entry.PackEntryIndex].Path != entry.Path)
                        throw new InvalidDataException("A closure entry names a missing pack entry.");
                    content = pack.Entries[entry.PackEntryIndex].Content;
                }
                // Each file is checked again against the closure's own length and digest, because
                // a pack entry's slice is not covered by the artifact-level verification.
                if (content.Length != entry.ContentLength || WorkspaceRevisionHash.Sha256(content.Span) != entry.ContentSha256)
                    throw new InvalidDataException("A closure file does not match its digest.");
                // A non-canonical or escaping path throws ArgumentException here, and that
                // exception is not converted to InvalidDataException.
                string target = ResolveContainedFile(destinationRoot, entry.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // CreateNew fails when the file already exists, so materialization never
                // overwrites; files written before a failure stay on disk.
                await using var file = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await file.WriteAsync(content, cancellationToken).ConfigureAwait(false);
                await file.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (WorkspaceRevisionContractException exception) { throw new InvalidDataException(exception.Message, exception); }
    }

    /// <summary>False when anything under root differs from the closure; a closure that is itself invalid never verifies.</summary>
    public static async Task<bool> VerifyDirectoryAsync(string root, WorkspaceRevisionExactClosure closure, CancellationToken cancellationToken = default)
    {
        // An invalid closure yields false instead of an exception.
        try { closure.Validate(); }
        catch (WorkspaceRevisionContractException) { return false; }
        // A root that is itself a link is refused before anything under it is enumerated.
        if (!Directory.Exists(root) || IsLink(root)) return false;
        var expected = closure.Entries.ToDictionary(static entry => entry.Path, StringComparer.Ordinal);
        // Every proper directory prefix of each expected path; "a/b/c.txt" contributes "a" and
        // "a/b", so a directory outside this set, even an empty one, fails verification.
        var directories = expected.Keys.SelectMany(static path => Enumerable.Range(0, path.Length).Where(index => path[index] == '/').Select(index => path[..index]))
            .ToHashSet(StringComparer.Ordinal);
        int files = 0;
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.TryPop(out string? directory))
            foreach (string item in Directory.EnumerateFileSystemEntries(directory))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Links are refused before any Directory.Exists test or descent, so a linked
                // directory is never walked.
                if (IsLink(item)) return false;
                // Separators are normalized to '/' so that relative paths compare ordinally with
                // the closure paths.
                string relative = Path.GetRelativePath(root, item).Replace(Path.DirectorySeparatorChar, '/');
                if (Directory.Exists(item))
                {
                    if (!directories.Contains(relative)) return false;
                    pending.Push(item);
                    continue;
                }
                // The cheap length comparison comes first, so a file of the wrong size is never
                // hashed.
                if (!expected.TryGetValue(relative, out var entry) || new FileInfo(item).Length != entry.ContentLength) return false;
                await using (var file = new FileStream(item, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
                    if (Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(file, cancellationToken).ConfigureAwait(false)) != entry.ContentSha256)
                        return false;
                files++;
            }
        // Each counted file matched a different expected path, so an equal count means no listed
        // file is missing.
        return files == expected.Count;
    }

    /// <summary>The full path of a closure file under directory; a non-canonical path or one that escapes throws ArgumentException.</summary>
    public static string ResolveContainedFile(string directory, string path)
    {
        // Only canonical portable paths pass; the contract failure is rethrown as
        // ArgumentException for the path argument.
        try { WorkspaceRevisionPortablePath.RequireCanonical(path); }
        catch (WorkspaceRevisionContractException exception) { throw new ArgumentException("A closure path is not canonical.", nameof(path), exception); }
        string root = Path.GetFullPath(directory);
        // Combining the '/'-split segments yields a platform path, and GetFullPath resolves
        // whatever the combination produces before the containment test.
        string full = Path.GetFullPath(Path.Combine([root, .. path.Split('/')]));
        // The prefix includes a trailing separator, so a sibling such as "root2/x" does not pass
        // for "root", and the root itself is never returned.
        if (!full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new ArgumentException("A closure path escapes its directory.", nameof(path));
        return full;
    }

    /// <summary>
    /// A path counts as a link when it has a link target or carries the reparse-point attribute.
    /// </summary>
    private static bool IsLink(string path)
    {
        var info = new FileInfo(path);
        return info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint);
    }
}
