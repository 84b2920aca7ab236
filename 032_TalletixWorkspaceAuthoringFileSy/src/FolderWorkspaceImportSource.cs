/*
 * Files under the root are listed and sorted by their portable relative path. Each file's kind
 * comes from an override or from the intake policy inferred again. Each included file is read
 * again to hash it, and enumeration throws if the file no longer reads cleanly. OpenFileAsync
 * reopens a file by its path and wraps it so the length and hash recorded during enumeration are
 * checked as it is read.
 */
using System.Runtime.CompilerServices;
using Talletix.Semantics.WorkspaceAuthoring;

namespace Talletix.Workspace.Authoring.FileSystem;

/// <summary>
/// Streams the included files of a validated folder root, classified as the inspector does; each
/// file is opened through a stream that verifies its declared length and hash.
/// </summary>
public sealed class FolderWorkspaceImportSource : IWorkspaceImportSource
{
    private readonly string _root;
    /// <summary>
    /// Keyed by portable relative path, each value is the kind to use. An override includes a file
    /// even when the inferred decision would exclude it.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _overrides;

    public FolderWorkspaceImportSource(string validatedRoot, IReadOnlyDictionary<string, string> validatedOverrides)
    {
        _root = validatedRoot;
        _overrides = validatedOverrides;
    }

    public async IAsyncEnumerable<WorkspaceInterchangeFile> EnumerateFilesAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Links are skipped rather than followed; the inspector blocks them, so a preview that can
        // apply has none.
        var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false };
        // Ordinal sorting of relative paths gives the same order on every file system.
        // IgnoreInaccessible is false, so an unreadable directory throws instead of being skipped
        // silently.
        var files = Directory.EnumerateFiles(_root, "*", options)
            .Select(path => (Full: path, Relative: FolderWorkspaceImportInspector.ToPortableRelative(_root, Path.GetFullPath(path))))
            .OrderBy(file => file.Relative, StringComparer.Ordinal);
        foreach (var (full, relative) in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var info = new FileInfo(full);
            var decision = WorkspaceAuthoredFileIntakePolicy.Infer(relative, info.Length);
            var kind = _overrides.TryGetValue(relative, out var overridden) ? overridden
                : decision.Failure is null && decision.RequestedDisposition == WorkspaceAuthoredFileDisposition.Include ? decision.DeployableKind : null;
            if (kind is null) continue;
            var read = await FolderWorkspaceImportInspector.ReadIncludedFileAsync(full, relative,
                WorkspaceAuthoredFileIntakePolicy.Classify(kind, info.Length), info.Length, info.LastWriteTimeUtc, cancellationToken).ConfigureAwait(false);
            // A missing hash or any failure code means the file differs from what was previewed,
            // and the whole enumeration stops.
            if (read.ContentSha256 is null || read.FailureCode is not null)
                throw new FolderImportException("folder-import-source-changed", "A folder-import file changed or became unreadable after preview.");
            yield return new WorkspaceInterchangeFile(relative, kind, info.Length, read.ContentSha256);
        }
    }

    public ValueTask<Stream> OpenFileAsync(WorkspaceInterchangeFile file, CancellationToken cancellationToken = default)
    {
        // Forward slashes are converted to the local separator. The relative path is then
        // recomputed and must equal file.Path exactly, which rejects paths such as "../x" that
        // would leave the root.
        var full = Path.GetFullPath(Path.Combine(_root, file.Path.Replace('/', Path.DirectorySeparatorChar)));
        if (FolderWorkspaceImportInspector.ToPortableRelative(_root, full) != file.Path)
            throw new FolderImportException("folder-import-path-invalid", "A folder-import file escapes its selected root.");
        // FileShare.Read lets other readers open the file while it is being read but blocks
        // writers. The 64 KiB buffer suits the sequential read.
        var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read, 65_536, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return ValueTask.FromResult<Stream>(new VerifyingFileReadStream(stream, file.Length, file.ContentSha256));
    }

    /// <summary>
    /// No handles are held between calls, so disposal has nothing to release.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
