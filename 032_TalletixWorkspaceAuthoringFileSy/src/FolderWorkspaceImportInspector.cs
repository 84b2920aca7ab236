/*
 * Builds a read-only preview of importing a folder tree into a workspace, deciding for every entry
 * whether it would be included, excluded or blocked, and summarising the result in counts,
 * per-code aggregates, a capped issue list and a fingerprint. PreviewAsync walks the tree with an
 * explicit stack and hands each regular file to InspectFileAsync, which applies the intake policy
 * and overrides and, for included files, calls ReadIncludedFileAsync to hash, scan and decode the
 * content. All outcomes flow into one PreviewAccumulator. It must see every entry before
 * ResolveDependencies and RequireAllOverridesUsed run, and Complete must come last because it
 * finalises and disposes the fingerprint hash.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Talletix.Semantics.WorkspaceAuthoring;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Workspace.Authoring.FileSystem;

public sealed class FolderWorkspaceImportInspector
{
    /// <summary>
    /// Throws on malformed byte sequences instead of substituting replacement characters, so a bad
    /// text file surfaces as DecoderFallbackException and is reported as a UTF-8 failure.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 =
        new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public async ValueTask<FolderImportPreview> PreviewAsync(
        string sourceRoot,
        IReadOnlyDictionary<string, string>? classificationOverrides = null,
        CancellationToken cancellationToken = default)
    {
        // Root and override validation failures throw FolderImportException out of this method
        // before any traversal starts, unlike per-entry problems, which become blocked outcomes.
        var root = ValidateRoot(sourceRoot);
        var overrides = ValidateOverrides(classificationOverrides);
        var accumulator = new PreviewAccumulator(root);
        // An explicit stack keeps deep trees from growing the call stack; directories found in the
        // loop below are pushed and walked later.
        var pending = new Stack<string>();
        pending.Push(root);

        while (pending.Count != 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directory = pending.Pop();
            string[] entries;
            try
            {
                // Sorting case-insensitively with an ordinal tie-break makes the visit order, and
                // so the fingerprint and which of two case-variant names wins a collision,
                // independent of the file system's enumeration order.
                entries = Directory.EnumerateFileSystemEntries(directory)
                    .OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
                    .ThenBy(path => Path.GetFileName(path), StringComparer.Ordinal)
                    .ToArray();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // An unreadable directory is recorded as one blocked entry and its contents are
                // skipped; the root itself is reported as "." because ToPortableRelative rejects
                // the root path.
                accumulator.AddBlocked(
                    "folder-import-source-read",
                    RelativeOrRoot(root, directory),
                    length: 0);
                continue;
            }

            // Walking the sorted array backwards means files in a directory are inspected in
            // descending name order, while subdirectories are pushed in descending order and
            // therefore popped in ascending order.
            for (var index = entries.Length - 1; index >= 0; index--)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var fullPath = Path.GetFullPath(entries[index]);
                // Throws FolderImportException out of the whole preview when an entry falls
                // outside the root or is not a canonical portable path.
                var relative = ToPortableRelative(root, fullPath);
                // Every entry counts toward the one-million-entry bound, including directories,
                // links and blocked entries; exceeding it aborts the preview with an exception.
                accumulator.CountEntry();

                FileAttributes attributes;
                try
                {
                    attributes = File.GetAttributes(fullPath);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    accumulator.AddBlocked("folder-import-source-read", relative, length: 0);
                    continue;
                }

                // Links and reparse points are never followed, so a symlinked folder cannot pull
                // content from outside the root or create a cycle.
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    accumulator.AddBlocked("folder-import-link-rejected", relative, length: 0);
                    continue;
                }

                if ((attributes & FileAttributes.Directory) != 0)
                {
                    pending.Push(fullPath);
                    continue;
                }

                // Entries that are neither flagged Normal/Archive nor seen as regular files by
                // File.Exists are blocked rather than opened; off Windows, where devices, sockets
                // and pipes pass both checks, so is every entry that is not a regular file.
                if ((attributes & (FileAttributes.Normal | FileAttributes.Archive)) == 0
                    && !File.Exists(fullPath)
                    || !OperatingSystem.IsWindows() && !new Mono.Unix.UnixFileInfo(fullPath).IsRegularFile)
                {
                    accumulator.AddBlocked("folder-import-non-file-rejected", relative, length: 0);
                    continue;
                }

                await InspectFileAsync(
                        fullPath,
                        relative,
                        overrides,
                        accumulator,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        accumulator.ResolveDependencies();
        accumulator.RequireAllOverridesUsed(overrides.Keys);
        return accumulator.Complete();
    }

    private static async ValueTask InspectFileAsync(
        string fullPath,
        string relative,
        IReadOnlyDictionary<string, string> overrides,
        PreviewAccumulator accumulator,
        CancellationToken cancellationToken)
    {
        // Overrides are keyed by the portable relative path with ordinal comparison, so an
        // override must match the entry's exact casing and forward slashes.
        var overrideUsed = overrides.TryGetValue(relative, out var deployableKind);
        long length;
        DateTime writeTime;
        try
        {
            var info = new FileInfo(fullPath);
            info.Refresh();
            length = info.Length;
            writeTime = info.LastWriteTimeUtc;
            // The 32 MiB per-file limit (33,554,432 = 32 × 1024 × 1024) is checked before
            // CountFile, so oversized files do not add to the inspected byte total.
            if (length < 0 || length > 33_554_432)
            {
                accumulator.AddBlocked("folder-import-file-length", relative, length: 0);
                return;
            }

            // May throw once the running total passes 8 GiB; because this is inside the try, that
            // FolderImportException is caught below and the file ends as a blocked source-read
            // entry.
            accumulator.CountFile(length);
            var inference = WorkspaceAuthoredFileIntakePolicy.Infer(relative, length);
            if (inference.Failure is not null)
            {
                accumulator.AddBlocked(inference.Failure, relative, length);
                return;
            }

            // The override is marked used only after the length and inference checks pass, so an
            // override naming a file blocked earlier is also reported by RequireAllOverridesUsed.
            if (overrideUsed)
            {
                accumulator.MarkOverrideUsed(relative);
                if (!WorkspaceAuthoredFileIntakePolicy.IsKnownDeployableKind(deployableKind))
                {
                    accumulator.AddBlocked(
                        "folder-import-override-invalid",
                        relative,
                        length);
                    return;
                }

                // A valid override forces inclusion with the given deployable kind, replacing
                // whatever disposition the policy inferred.
                inference = inference with
                {
                    RequestedDisposition = WorkspaceAuthoredFileDisposition.Include,
                    DeployableKind = deployableKind,
                    WillMaterialize = true,
                };
            }

            // The path set ignores case, so the first of two names differing only in case is kept
            // and the later one is blocked; excluded files also claim their name here.
            if (!accumulator.TryAddPath(relative))
            {
                accumulator.AddBlocked("folder-import-case-collision", relative, length);
                return;
            }

            if (inference.RequestedDisposition != WorkspaceAuthoredFileDisposition.Include)
            {
                accumulator.AddExcluded(inference.ExclusionCode ?? inference.Code, relative, length);
                return;
            }

            var classification = WorkspaceAuthoredFileIntakePolicy.Classify(
                inference.DeployableKind!,
                length);
            var included = await ReadIncludedFileAsync(
                    fullPath,
                    relative,
                    classification,
                    length,
                    writeTime,
                    cancellationToken)
                .ConfigureAwait(false);
            // A result with no hash, or with a failure code, is blocked; the fallback code covers
            // a null hash with no stated reason.
            if (included.ContentSha256 is null || included.FailureCode is not null)
            {
                accumulator.AddBlocked(
                    included.FailureCode ?? "folder-import-source-read",
                    relative,
                    length);
                return;
            }

            accumulator.AddIncluded(
                inference.Code,
                relative,
                length,
                included.ContentSha256,
                included.Dependencies);
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or FolderImportException
            or WorkspaceRevisionContractException)
        {
            accumulator.AddBlocked("folder-import-source-read", relative, length: 0);
        }
    }

    /// <summary>
    /// Streams the file once in 64 KiB chunks, feeding each chunk to the SHA-256 hash, the
    /// private-key scanner and, for text classifications, a buffer for later UTF-8 decoding. Any
    /// failure returns a result with a failure code instead of throwing. After reading, the file's
    /// length and write time are compared with the values the caller captured earlier to detect
    /// changes made during the preview.
    /// </summary>
    internal static async ValueTask<IncludedFileReadResult> ReadIncludedFileAsync(
        string fullPath,
        string relative,
        WorkspaceAuthoredFileClassification classification,
        long expectedLength,
        DateTime expectedWriteTime,
        CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 65_536,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var secret = new WorkspacePrivateKeyMaterial.Scanner();
        // The caller has already capped expectedLength at 32 MiB, so the checked cast to int
        // cannot overflow here; the capacity only avoids regrowth.
        using var decodedText = classification.RequiresUtf8Text
            ? new MemoryStream(checked((int)expectedLength))
            : null;
        var rented = System.Buffers.ArrayPool<byte>.Shared.Rent(65_536);
        long observedLength = 0;
        try
        {
            try
            {
                while (true)
                {
                    var read = await stream
                        .ReadAsync(rented.AsMemory(0, rented.Length), cancellationToken)
                        .ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }

                    observedLength = checked(observedLength + read);
                    // Re-checks the limit against bytes actually read, because the file can grow
                    // after its length was sampled.
                    if (observedLength > 33_554_432L)
                    {
                        return IncludedFileReadResult.Failed("folder-import-file-length");
                    }
                    hash.AppendData(rented, 0, read);
                    // The scanner is fed chunk by chunk, and the first chunk at which it reports
                    // key material stops the read before that data reaches the text buffer.
                    if (secret.Append(rented.AsSpan(0, read)))
                    {
                        return IncludedFileReadResult.Failed("folder-import-private-key-material");
                    }
                    if (decodedText is not null)
                    {
                        await decodedText
                            .WriteAsync(rented.AsMemory(0, read), cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
            }
            catch (Exception exception) when (
                exception is IOException
                          or UnauthorizedAccessException
                          or OverflowException)
            {
                return IncludedFileReadResult.Failed("folder-import-source-read");
            }
        }
        finally
        {
            // The pooled buffer held file content, so it is zeroed before going back to the shared
            // pool, where other code could rent it; this runs on every exit path, including the
            // early failure returns.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(rented);
            System.Buffers.ArrayPool<byte>.Shared.Return(rented);
        }

        var current = new FileInfo(fullPath);
        current.Refresh();
        // Detects a file changed during the preview: for example, a file sampled at 100 bytes but
        // read as 120, or rewritten with a new timestamp, is reported as changed rather than
        // hashed as if stable.
        if (observedLength != expectedLength
            || current.Length != expectedLength
            || current.LastWriteTimeUtc != expectedWriteTime)
        {
            return IncludedFileReadResult.Failed("folder-import-source-changed");
        }

        IReadOnlyList<WorkspaceModuleDependency> dependencies = [];
        if (decodedText is not null)
        {
            // GetBuffer exposes the backing array without copying, so the span is cut to the
            // written length and that region is zeroed afterwards in the finally block.
            var bytes = decodedText.GetBuffer().AsSpan(0, checked((int)decodedText.Length));
            try
            {
                var text = StrictUtf8.GetString(bytes);
                // Only script module kinds are parsed for dependencies; other text kinds are
                // decoded purely to prove they are valid UTF-8.
                if (classification.DeployableKind is "script-module" or "generated-script-module")
                {
                    dependencies = WorkspaceModuleDependencyInspector.Inspect(relative, text);
                }
            }
            catch (System.Text.DecoderFallbackException)
            {
                return IncludedFileReadResult.Failed("folder-import-utf8");
            }
            catch (WorkspaceRevisionContractException)
            {
                return IncludedFileReadResult.Failed("folder-import-dependency");
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
            }
        }

        // The hash is emitted as lowercase hexadecimal, matching the fingerprint encoding used by
        // Complete.
        return new IncludedFileReadResult(
            Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(),
            dependencies,
            FailureCode: null);
    }

    /// <summary>
    /// Either a hash with its dependencies or a failure code; Failed always yields a null hash and
    /// an empty dependency list.
    /// </summary>
    internal sealed record IncludedFileReadResult(
        string? ContentSha256,
        IReadOnlyList<WorkspaceModuleDependency> Dependencies,
        string? FailureCode)
    {
        public static IncludedFileReadResult Failed(string code) =>
            new(
                ContentSha256: null,
                Dependencies: [],
                code);
    }

    internal static string ValidateRoot(string sourceRoot)
    {
        if (string.IsNullOrWhiteSpace(sourceRoot))
        {
            throw new FolderImportException(
                "folder-import-root-invalid",
                "A folder-import source root is required.");
        }

        // The full path is taken before the existence and link checks so that relative inputs
        // resolve against the current directory.
        var root = Path.GetFullPath(sourceRoot);
        if (!Directory.Exists(root))
        {
            throw new FolderImportException(
                "folder-import-root-missing",
                "The folder-import source root does not exist.");
        }

        var attributes = File.GetAttributes(root);
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new FolderImportException(
                "folder-import-link-rejected",
                "The folder-import source root must not be a link or reparse point.");
        }

        // Trailing separators are removed so that ToPortableRelative can test entries against root
        // plus one separator, for example "C:\src\" becomes "C:\src" and "C:\src\a.txt" still
        // matches.
        return Path.TrimEndingDirectorySeparator(root);
    }

    internal static IReadOnlyDictionary<string, string> ValidateOverrides(
        IReadOnlyDictionary<string, string>? overrides)
    {
        if (overrides is null)
        {
            // A missing override map becomes an empty ordinal dictionary, so callers never need to
            // handle null.
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        if (overrides.Count > 500)
        {
            throw new FolderImportException(
                "folder-import-override-invalid",
                "The folder-import override count exceeds its bound.");
        }

        // Copying into a fresh ordinal dictionary makes lookups exact-match regardless of the
        // comparer the caller supplied; a key that collides under ordinal comparison makes Add
        // throw ArgumentException, which is wrapped like the other failures.
        var validated = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (path, kind) in overrides)
        {
            try
            {
                WorkspaceRevisionPortablePath.RequireCanonical(path);
                WorkspaceRevisionDeployableKindCatalog.RequireAllowed(kind);
                validated.Add(path, kind);
            }
            catch (Exception exception) when (exception is WorkspaceRevisionContractException
                                              or ArgumentException)
            {
                throw new FolderImportException(
                    "folder-import-override-invalid",
                    "A folder-import classification override is invalid.",
                    exception);
            }
        }

        return validated;
    }

    internal static string ToPortableRelative(string root, string fullPath)
    {
        // Case-insensitive matching on Windows lets a root typed with different casing still
        // contain its entries.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // Requiring root plus a separator, not just root, stops a sibling such as "C:\srcx" from
        // passing as inside "C:\src".
        if (!fullPath.StartsWith(
                root + Path.DirectorySeparatorChar,
                comparison))
        {
            throw new FolderImportException(
                "folder-import-path-invalid",
                "A folder-import entry escapes its selected root.");
        }

        // Backslashes become forward slashes so the same file produces the same relative path on
        // every platform.
        var relative = Path.GetRelativePath(root, fullPath).Replace('\\', '/');
        try
        {
            WorkspaceRevisionPortablePath.RequireCanonical(relative);
            return relative;
        }
        catch (WorkspaceRevisionContractException exception)
        {
            throw new FolderImportException(
                "folder-import-path-invalid",
                "A folder-import entry is not a canonical portable path.",
                exception);
        }
    }

    private static string RelativeOrRoot(string root, string path) =>
        string.Equals(
            root,
            path,
            OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal)
            ? "."
            : ToPortableRelative(root, path);

    /// <summary>
    /// Collects every entry outcome: counters, per-code aggregates, a capped issue list, included
    /// paths for dependency resolution, and a running SHA-256 fingerprint over each outcome in
    /// visit order. Two previews of the same tree produce the same fingerprint only if they visit
    /// entries in the same order with the same results.
    /// </summary>
    private sealed class PreviewAccumulator
    {
        private readonly string _root;
        private readonly IncrementalHash _fingerprint = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        /// <summary>
        /// Case-insensitive, so it detects names that would collide on a case-insensitive target;
        /// _includedPaths stays ordinal because dependency targets must match exactly.
        /// </summary>
        private readonly HashSet<string> _paths = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _includedPaths = new(StringComparer.Ordinal);
        private readonly HashSet<string> _usedOverrides = new(StringComparer.Ordinal);
        private readonly List<(string Path, IReadOnlyList<WorkspaceModuleDependency> Dependencies)> _dependencies = [];
        private readonly Dictionary<(string Code, string Disposition), MutableAggregate> _aggregates = new();
        private readonly List<FolderImportIssue> _issues = [];
        private long _entryCount;
        private long _fileCount;
        private long _inspectedBytes;
        private long _includedFileCount;
        private long _includedBytes;
        private long _excludedFileCount;
        private long _excludedBytes;
        private long _blockedEntryCount;
        private long _dependencyCount;
        private long _unresolvedDependencyCount;
        private bool _issuesTruncated;

        public PreviewAccumulator(string root)
        {
            _root = root;
            // A fixed version tag starts the fingerprint so hashes from a different fingerprint
            // layout cannot coincide with these.
            Append("talletix.workspace-folder-import-preview.v1");
        }

        public void CountEntry()
        {
            _entryCount = checked(_entryCount + 1);
            if (_entryCount > 1_000_000)
            {
                throw new FolderImportException(
                    "folder-import-entry-limit",
                    "The folder-import entry count exceeds its hard bound.");
            }
        }

        public void CountFile(long length)
        {
            _fileCount = checked(_fileCount + 1);
            _inspectedBytes = checked(_inspectedBytes + Math.Max(0, length));
            if (_inspectedBytes > 8 * 1024L * 1024L * 1024L)
            {
                throw new FolderImportException(
                    "folder-import-total-bytes-limit",
                    "The folder-import byte count exceeds its hard bound.");
            }
        }

        public bool TryAddPath(string path) => _paths.Add(path);

        public void AddIncluded(
            string code,
            string path,
            long length,
            string contentSha256,
            IReadOnlyList<WorkspaceModuleDependency> dependencies)
        {
            _includedFileCount = checked(_includedFileCount + 1);
            _includedBytes = checked(_includedBytes + length);
            _includedPaths.Add(path);
            _dependencies.Add((path, dependencies));
            AddAggregate(code, "included", length);
            AppendFingerprint(path, code, "included", length, contentSha256);
        }

        public void AddExcluded(string code, string path, long length)
        {
            _excludedFileCount = checked(_excludedFileCount + 1);
            _excludedBytes = checked(_excludedBytes + Math.Max(0, length));
            AddAggregate(code, "excluded", length);
            AppendFingerprint(path, code, "excluded", length, string.Empty);
        }

        public void AddBlocked(string code, string path, long length)
        {
            _blockedEntryCount = checked(_blockedEntryCount + 1);
            AddAggregate(code, "blocked", length);
            AppendFingerprint(path, code, "blocked", length, string.Empty);
            AddIssue(code, path);
        }

        public void MarkOverrideUsed(string path)
        {
            _usedOverrides.Add(path);
        }

        /// <summary>
        /// Must run after the traversal, because a dependency may name a file visited later. Each
        /// dependency whose target is not an included path counts as unresolved and adds an issue
        /// under the dependent file's path, so a file with three missing targets adds three issues.
        /// </summary>
        public void ResolveDependencies()
        {
            foreach (var file in _dependencies)
            {
                foreach (var dependency in file.Dependencies)
                {
                    _dependencyCount = checked(_dependencyCount + 1);
                    if (!_includedPaths.Contains(dependency.Path))
                    {
                        _unresolvedDependencyCount = checked(_unresolvedDependencyCount + 1);
                        AddIssue("folder-import-unresolved-dependency", file.Path);
                    }
                }
            }
        }

        /// <summary>
        /// Any override whose path was never marked used, because no file by that name was found or
        /// the file was blocked first, becomes a blocked entry and therefore prevents apply.
        /// </summary>
        public void RequireAllOverridesUsed(IEnumerable<string> overrides)
        {
            foreach (var path in overrides)
            {
                if (!_usedOverrides.Contains(path))
                {
                    AddBlocked(
                        "folder-import-override-invalid",
                        path,
                        0);
                }
            }
        }

        /// <summary>
        /// Finalises and disposes the fingerprint hash, so this must be the accumulator's last call
        /// and can only succeed once.
        /// </summary>
        public FolderImportPreview Complete()
        {
            var fingerprint = Convert.ToHexString(_fingerprint.GetHashAndReset()).ToLowerInvariant();
            _fingerprint.Dispose();
            // Ordering aggregates by disposition and then code gives a stable output order
            // regardless of dictionary insertion order.
            var aggregates = _aggregates
                .OrderBy(item => item.Key.Disposition, StringComparer.Ordinal)
                .ThenBy(item => item.Key.Code, StringComparer.Ordinal)
                .Select(item => new FolderImportClassificationAggregate(
                    item.Key.Code,
                    item.Key.Disposition,
                    item.Value.FileCount,
                    item.Value.TotalBytes))
                .ToArray();
            return new FolderImportPreview(
                _root,
                fingerprint,
                CanApply: _blockedEntryCount == 0 && _unresolvedDependencyCount == 0 &&
                           _includedFileCount != 0,
                _entryCount,
                _fileCount,
                _inspectedBytes,
                _includedFileCount,
                _includedBytes,
                _excludedFileCount,
                _excludedBytes,
                _blockedEntryCount,
                _dependencyCount,
                _unresolvedDependencyCount,
                aggregates,
                _issues.ToArray(),
                _issuesTruncated);
        }

        private void AddAggregate(string code, string disposition, long length)
        {
            var key = (code, disposition);
            if (!_aggregates.TryGetValue(key, out var aggregate))
            {
                // Caps the number of distinct (code, disposition) pairs at 64; a new pair beyond
                // that throws instead of growing the dictionary.
                if (_aggregates.Count >= 64)
                {
                    throw new FolderImportException(
                        "folder-import-entry-limit",
                        "The folder-import classification count exceeds its hard bound.");
                }
                aggregate = new MutableAggregate();
                _aggregates.Add(key, aggregate);
            }
            aggregate.FileCount = checked(aggregate.FileCount + 1);
            aggregate.TotalBytes = checked(aggregate.TotalBytes + Math.Max(0, length));
        }

        private void AddIssue(string code, string path)
        {
            // Issues past the first 50 are dropped and only the truncation flag records that more
            // existed; the counters still include every blocked entry.
            if (_issues.Count >= 50)
            {
                _issuesTruncated = true;
                return;
            }
            _issues.Add(new FolderImportIssue(code, path));
        }

        private void AppendFingerprint(
            string path,
            string code,
            string disposition,
            long length,
            string contentSha256)
        {
            Append(path);
            Append(code);
            Append(disposition);
            // Invariant culture keeps the length text identical on every machine, so the
            // fingerprint does not vary with locale.
            Append(length.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Append(contentSha256);
        }

        /// <summary>
        /// Each value is written as a four-byte big-endian length followed by its UTF-8 bytes, so
        /// adjacent fields cannot run together: "ab" then "c" hashes differently from "a" then
        /// "bc", and an empty hash field still adds four zero-length bytes.
        /// </summary>
        private void Append(string value)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(value);
            Span<byte> length = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(length, bytes.Length);
            _fingerprint.AppendData(length);
            _fingerprint.AppendData(bytes);
        }

        private sealed class MutableAggregate
        {
            public long FileCount { get; set; }
            public long TotalBytes { get; set; }
        }
    }
}
