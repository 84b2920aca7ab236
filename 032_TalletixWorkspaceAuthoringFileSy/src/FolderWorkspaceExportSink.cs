/*
 * Stages a candidate export in a hidden sibling directory of the target and publishes it with one
 * directory move. The constructor creates that staging directory and an ownership marker file.
 * WriteFileAsync is called once per path; it streams the content while checking the declared
 * length, the SHA-256 digest and the private-key scanner. CommitAsync compares the staged tree
 * against the recorded paths, removes the marker and renames the staging directory to the target.
 * DisposeAsync deletes an uncommitted staging tree, and once a commit or dispose has happened,
 * further writes and commits throw.
 */
using System.Security.Cryptography;
using System.Text;
using Talletix.Semantics.WorkspaceAuthoring;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Workspace.Authoring.FileSystem;

/// <summary>Owns one private staging tree and publishes it atomically only after complete hash verification.</summary>
public sealed class FolderWorkspaceExportSink : IWorkspaceExportSink
{
    /// <summary>
    /// DisposeAsync deletes the staging tree only while this file still holds the exact version
    /// text. CommitAsync deletes it before the move, so it never appears in the published target.
    /// </summary>
    private const string OwnershipMarker = ".talletix-owned-candidate-export";
    private readonly string _targetRoot;
    private readonly string _temporaryRoot;
    private readonly string _temporaryPrefix;
    /// <summary>
    /// Case-insensitive on every platform, so "a.txt" and "A.txt" collide even on case-sensitive
    /// file systems. It is also the expected inventory that ValidateTemporaryTree checks against.
    /// </summary>
    private readonly HashSet<string> _paths = new(StringComparer.OrdinalIgnoreCase);
    private bool _committed;
    private bool _disposed;

    public FolderWorkspaceExportSink(string targetDirectory)
    {
        if (string.IsNullOrWhiteSpace(targetDirectory)) throw new ArgumentException("A candidate export target is required.", nameof(targetDirectory));
        _targetRoot = Path.GetFullPath(targetDirectory);
        if (File.Exists(_targetRoot) || Directory.Exists(_targetRoot)) throw new WorkspaceAuthoringConflictException("The candidate export target already exists and will not be overwritten.");
        var parent = Path.GetDirectoryName(_targetRoot) ?? throw new WorkspaceAuthoringContractException("workspace-authoring-interchange", "The candidate export target has no parent directory.");
        Directory.CreateDirectory(parent);
        RequirePlainDirectory(parent);
        // Staging beside the target keeps the final Directory.Move a rename within one parent
        // directory, and the GUID keeps concurrent sinks apart. For example, target /out/cand
        // stages in /out/.cand.talletix-export- followed by 32 hex digits.
        _temporaryRoot = Path.Combine(parent, $".{Path.GetFileName(_targetRoot)}.talletix-export-{Guid.NewGuid():N}");
        Directory.CreateDirectory(_temporaryRoot);
        // The trailing separator stops a sibling such as the staging name plus extra characters
        // from passing the prefix test in Resolve.
        _temporaryPrefix = _temporaryRoot + Path.DirectorySeparatorChar;
        File.WriteAllText(Path.Combine(_temporaryRoot, OwnershipMarker), "talletix-candidate-export-v1\n", new UTF8Encoding(false));
    }

    public async ValueTask WriteFileAsync(WorkspaceInterchangeFile file, Stream content, CancellationToken cancellationToken = default)
    {
        ThrowIfClosed();
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(content);
        WorkspaceRevisionPortablePath.RequireCanonical(file.Path);
        WorkspaceRevisionHash.RequireSha256(file.ContentSha256);
        // Both the 32 MiB cap and the duplicate path check run before anything touches the disk.
        if (file.Length is < 0 or > 32 * 1024 * 1024 || !_paths.Add(file.Path)) throw new WorkspaceAuthoringConflictException("A candidate export file is oversized, duplicated, or case-colliding.");
        if (WorkspacePrivateKeyMaterial.HasBlockedFileName(file.Path)) throw new WorkspaceAuthoringContractException("workspace-authoring-interchange", "A candidate export contains a private-key-bearing file name.");
        var target = Resolve(file.Path);
        var parent = Path.GetDirectoryName(target)!;
        CreatePlainDirectories(parent);
        // CreateNew makes the open fail if the file already exists, so a staged file is never
        // overwritten.
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None, BufferSize = 64 * 1024, Options = FileOptions.SequentialScan | FileOptions.Asynchronous };
        await using var output = new FileStream(target, options);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var marker = new WorkspacePrivateKeyMaterial.Scanner();
        var buffer = new byte[64 * 1024];
        long length = 0;
        while (true)
        {
            var read = await content.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            // Once the running total passes the declared length, the loop stops. Disk use is
            // therefore bounded by file.Length even when the stream is longer.
            checked { length += read; }
            if (length > file.Length) throw new WorkspaceAuthoringConflictException("A candidate export file exceeded its declared length.");
            hash.AppendData(buffer, 0, read);
            if (marker.Append(buffer.AsSpan(0, read))) throw new WorkspaceAuthoringContractException("workspace-authoring-interchange", "Recognizable private-key material was found in a candidate export file.");
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        // Forces the bytes to stable storage before the digest verdict, so a committed tree does
        // not depend on the OS cache.
        output.Flush(flushToDisk: true);
        var digest = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        // A short stream also fails here. With a declared Length of 12 and a stream that ends
        // after 10 bytes, length is 10 and the check throws. The hex digest is lowercased before
        // the ordinal comparison.
        if (length != file.Length || !string.Equals(digest, file.ContentSha256, StringComparison.Ordinal)) throw new WorkspaceAuthoringConflictException("A candidate export file failed exact length or digest verification.");
        // Rechecks after writing that the target is a plain file and not a directory or reparse
        // point.
        RequirePlainFile(target);
    }

    public ValueTask CommitAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfClosed();
        cancellationToken.ThrowIfCancellationRequested();
        // Refuses to publish when no file was ever accepted.
        if (_paths.Count == 0) throw new WorkspaceAuthoringConflictException("A candidate export cannot be empty.");
        ValidateTemporaryTree();
        // The marker is removed only after validation succeeds. If the move then fails,
        // DisposeAsync no longer deletes the staging tree.
        File.Delete(Path.Combine(_temporaryRoot, OwnershipMarker));
        // Checks again because the target could have been created after the constructor ran.
        if (File.Exists(_targetRoot) || Directory.Exists(_targetRoot)) throw new WorkspaceAuthoringConflictException("The candidate export target appeared before publication.");
        Directory.Move(_temporaryRoot, _targetRoot);
        _committed = true;
        return ValueTask.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        if (_disposed) return ValueTask.CompletedTask;
        _disposed = true;
        if (!_committed && Directory.Exists(_temporaryRoot))
        {
            var marker = Path.Combine(_temporaryRoot, OwnershipMarker);
            // Uses a recursive delete, but only when the directory still carries this sink's
            // marker text.
            if (File.Exists(marker) && string.Equals(File.ReadAllText(marker, Encoding.UTF8), "talletix-candidate-export-v1\n", StringComparison.Ordinal)) Directory.Delete(_temporaryRoot, recursive: true);
        }
        return ValueTask.CompletedTask;
    }

    private string Resolve(string path)
    {
        // GetFullPath collapses "." and ".." segments, so a path climbing out of the staging root
        // is caught by the prefix check that follows.
        var candidate = Path.GetFullPath(Path.Combine(_temporaryRoot, path.Replace('/', Path.DirectorySeparatorChar)));
        if (!candidate.StartsWith(_temporaryPrefix, PathComparison())) throw new WorkspaceAuthoringContractException("workspace-authoring-interchange", "A candidate export path escapes its owned target.");
        return candidate;
    }

    private void CreatePlainDirectories(string directory)
    {
        // Walks the path one segment at a time so every intermediate directory is checked. Each
        // one must not be a file or a reparse point before anything is created beneath it.
        var relative = Path.GetRelativePath(_temporaryRoot, directory);
        var current = _temporaryRoot;
        foreach (var segment in relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            if (File.Exists(current)) throw new WorkspaceAuthoringConflictException("A candidate export directory collides with a file.");
            if (!Directory.Exists(current)) Directory.CreateDirectory(current);
            RequirePlainDirectory(current);
        }
    }

    private void ValidateTemporaryTree()
    {
        RequirePlainDirectory(_temporaryRoot);
        var observed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in Directory.EnumerateFileSystemEntries(_temporaryRoot, "*", SearchOption.AllDirectories))
        {
            // Any link anywhere in the tree fails the commit.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new WorkspaceAuthoringConflictException("The candidate export temporary tree contains a link or reparse point.");
            if (Directory.Exists(path)) continue;
            RequirePlainFile(path);
            // The marker is not part of the inventory, so it is skipped.
            if (Path.GetFileName(path) == OwnershipMarker) continue;
            // On Windows the relative path uses backslashes. Converting them gives the portable
            // form stored in _paths.
            var relative = Path.GetRelativePath(_temporaryRoot, path).Replace('\\', '/');
            WorkspaceRevisionPortablePath.RequireCanonical(relative);
            // Rejects any staged file that WriteFileAsync did not record, and any file seen twice.
            if (!observed.Add(relative) || !_paths.Contains(relative)) throw new WorkspaceAuthoringConflictException("The candidate export temporary inventory changed before publication.");
        }
        // Together with the loop, this makes the staged files exactly equal to _paths. It catches
        // files recorded but missing from disk.
        if (observed.Count != _paths.Count) throw new WorkspaceAuthoringConflictException("The candidate export temporary inventory is incomplete.");
    }

    private static void RequirePlainDirectory(string path)
    {
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.Directory) == 0 || (attributes & FileAttributes.ReparsePoint) != 0) throw new WorkspaceAuthoringConflictException("A candidate export directory is not a plain directory.");
    }

    private static void RequirePlainFile(string path)
    {
        if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new WorkspaceAuthoringConflictException("A candidate export path is not a plain file.");
    }

    private void ThrowIfClosed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_committed) throw new InvalidOperationException("The candidate export was already committed.");
    }

    /// <summary>
    /// Windows paths compare case-insensitively, others ordinally. This matches how each file
    /// system resolves the prefix in Resolve.
    /// </summary>
    private static StringComparison PathComparison() => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}
