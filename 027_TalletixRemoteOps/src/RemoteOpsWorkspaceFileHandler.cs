/*
 * Lets remote clients browse, search, read, diff and write text files inside the open workspace.
 * Every path goes through Resolve, which keeps it relative to the workspace root, and content
 * access goes through GetRejectionReason, which blocks hidden names and unlisted extensions. Reads
 * and writes share the sha256: content hash: read, stat and context return it, and diff and write
 * compare a caller's expectedHash with it to detect changes made in between. Classify sorts a path
 * into runtime areas, which set the reload hint and the invalidation list that a write publishes
 * on the event bus.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using Talletix.Data;
using Talletix.Services;

namespace Talletix.RemoteOps;

/// <summary>
/// Bounded text-file access to the active workspace for workspace.files.*. Every path is relative to
/// the workspace root and may not leave it; only known text extensions can be read or written, and
/// writes use the content hash for optimistic conflict detection.
/// </summary>
public sealed class RemoteOpsWorkspaceFileHandler
{
    /// <summary>
    /// Content cap for reads, writes and searched files: 1 MiB.
    /// </summary>
    public const int MaxFileBytes = 1024 * 1024;
    /// <summary>
    /// take ceilings for tree and search results; a search also stops after scanning 5000 eligible
    /// files.
    /// </summary>
    public const int MaxTreeEntries = 2000;
    public const int MaxSearchResults = 500;
    public const int MaxSearchScannedFiles = 5000;
    private const int DefaultTreeEntries = 500;
    private const int DefaultSearchResults = 100;
    /// <summary>
    /// The tree stops counting here, so total never exceeds 10,000, and capped tells the caller
    /// that the count is a floor.
    /// </summary>
    private const int MaxCountedTreeEntries = 10_000;
    /// <summary>
    /// Search previews are cut to 200 characters after trimming.
    /// </summary>
    private const int MaxPreviewChars = 200;

    /// <summary>
    /// Matched against Path.GetExtension, ignoring case.
    /// </summary>
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".lua", ".js", ".mjs", ".janet", ".json", ".jsonl", ".md", ".txt", ".yaml", ".yml", ".toml",
        ".csv", ".tsv", ".html", ".htm", ".css", ".xml", ".sql", ".ini", ".env.example"
    };

    /// <summary>
    /// Workflow config files the runtime loads; writing one recommends a workflow reload.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> ConfigFileAreas = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["events.json"] = ["events"],
        ["queues.json"] = ["queues", "workers"],
        ["tools.json"] = ["tools"],
        ["operations.json"] = ["operations"],
        ["workflow-map.json"] = ["workflowMap"],
        ["extractors.json"] = ["extractors"],
        ["monitors.json"] = ["monitoring"],
        ["destinations.json"] = ["destinations"],
        ["pipelines.json"] = ["pipelines"],
    };

    private readonly IMcpWorkspaceServices _workspaceServices;
    private readonly IOperationalEventBus _events;

    public RemoteOpsWorkspaceFileHandler(IMcpWorkspaceServices workspaceServices, IOperationalEventBus events)
    {
        _workspaceServices = workspaceServices;
        _events = events;
    }

    public RemoteOpsWorkspaceFileTreeResult GetTree(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "path", "recursive", "take");
        var workspace = RequireWorkspace();
        var requested = RemoteOpsParameterReader.GetStringParam(parameters, "path") ?? string.Empty;
        var recursive = RemoteOpsParameterReader.GetBoolParam(parameters, "recursive");
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultTreeEntries, MaxTreeEntries);
        // An empty or missing path means the workspace root.
        var target = Resolve(workspace, requested);
        if (!Directory.Exists(target.FullPath))
        {
            throw RemoteOpsParameterReader.InvalidParams($"Directory '{target.RelativePath}' does not exist.", new { path = target.RelativePath });
        }

        var entries = new List<RemoteOpsWorkspaceFileEntry>();
        var total = 0;
        var capped = false;
        // The enumeration is lazy, so breaking out at the counting cap stops the walk. Entries
        // beyond take are still counted but not built.
        foreach (var info in EnumerateEntries(new DirectoryInfo(target.FullPath), recursive))
        {
            // Example: with take 500 and 12,000 entries, entries holds 500, total stops at 10,000
            // and capped is true.
            if (++total > MaxCountedTreeEntries)
            {
                total = MaxCountedTreeEntries;
                capped = true;
                break;
            }

            if (entries.Count < take)
            {
                entries.Add(CreateEntry(workspace, info));
            }
        }

        // hasMore is total > returned count, so it is true both when take cut the list and when
        // the count was capped.
        return new RemoteOpsWorkspaceFileTreeResult(workspace.Name, workspace.RootPath, requested, target.RelativePath, total, entries.Count, total > entries.Count, capped, entries);
    }

    public RemoteOpsWorkspaceFileStatResult GetStat(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "path");
        var target = Resolve(RequireWorkspace(), RemoteOpsParameterReader.GetRequiredStringParam(parameters, "path"));
        var extension = Path.GetExtension(target.FullPath);
        // Directories are reported before any extension check; they have an empty hash and are not
        // readable.
        if (Directory.Exists(target.FullPath))
        {
            return new RemoteOpsWorkspaceFileStatResult(target.RelativePath, "directory", true, null, Directory.GetLastWriteTimeUtc(target.FullPath), string.Empty, false, false, string.Empty, "Path is a directory.");
        }

        var rejection = GetRejectionReason(target.FullPath);
        // A missing file still reports whether a file at that path would be allowed, so the caller
        // can tell whether a write with create: true would pass that check.
        if (!File.Exists(target.FullPath))
        {
            return new RemoteOpsWorkspaceFileStatResult(target.RelativePath, "missing", false, null, null, extension, false, rejection is null, string.Empty, rejection ?? string.Empty);
        }

        var file = new FileInfo(target.FullPath);
        var allowed = rejection is null;
        // The hash is computed only for allowed files, and the writable flag needs an allowed file
        // that is not read-only.
        return new RemoteOpsWorkspaceFileStatResult(
            target.RelativePath,
            "file",
            true,
            file.Length,
            file.LastWriteTimeUtc,
            extension,
            allowed,
            allowed && !file.IsReadOnly,
            allowed ? ComputeHash(File.ReadAllBytes(target.FullPath)) : string.Empty,
            rejection ?? string.Empty);
    }

    public RemoteOpsWorkspaceFileReadResult ReadFile(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "path");
        var target = Resolve(RequireWorkspace(), RemoteOpsParameterReader.GetRequiredStringParam(parameters, "path"));
        // Throws for a rejected, missing or over 1 MiB file. The hash covers the exact bytes read,
        // and the text is decoded as UTF-8.
        var bytes = ReadExistingTextFile(target);
        var file = new FileInfo(target.FullPath);
        var hash = ComputeHash(bytes);
        // The ETag is the hash in double quotes.
        return new RemoteOpsWorkspaceFileReadResult(target.RelativePath, Encoding.UTF8.GetString(bytes), "utf-8", bytes.Length, file.LastWriteTimeUtc, hash, "\"" + hash + "\"", file.IsReadOnly, !file.IsReadOnly);
    }

    public RemoteOpsWorkspaceFileSearchResult SearchFiles(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "query", "path", "take", "extensions");
        var workspace = RequireWorkspace();
        var query = RemoteOpsParameterReader.GetRequiredStringParam(parameters, "query");
        var requested = RemoteOpsParameterReader.GetStringParam(parameters, "path") ?? string.Empty;
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultSearchResults, MaxSearchResults);
        var extensions = GetExtensionsParam(parameters);
        var target = Resolve(workspace, requested);
        if (!Directory.Exists(target.FullPath))
        {
            throw RemoteOpsParameterReader.InvalidParams($"Directory '{target.RelativePath}' does not exist.", new { path = target.RelativePath });
        }

        var matches = new List<RemoteOpsWorkspaceFileSearchMatch>();
        int scanned = 0, matchedFiles = 0;
        var hasMore = false;
        var scanCapped = false;
        // Walks the whole subtree, files only, in directory-first name order.
        foreach (var file in EnumerateEntries(new DirectoryInfo(target.FullPath), recursive: true).OfType<FileInfo>())
        {
            // Files that are rejected, over 1 MiB or outside the requested extensions are skipped
            // before the scan counter, so they do not use up the 5000-file budget.
            if (GetRejectionReason(file.FullName) is not null || file.Length > MaxFileBytes ||
                (extensions.Count > 0 && !extensions.Contains(file.Extension)))
            {
                continue;
            }

            // Checked before reading, so at most 5000 files are read, and scanCapped marks that
            // another eligible file was reached after that.
            if (scanned == MaxSearchScannedFiles)
            {
                scanCapped = true;
                break;
            }

            scanned++;
            var lines = File.ReadAllLines(file.FullName);
            var fileMatched = false;
            for (var i = 0; i < lines.Length; i++)
            {
                // Only the first occurrence in each line is reported, and both line and column are
                // 1-based.
                var column = lines[i].IndexOf(query, StringComparison.OrdinalIgnoreCase);
                if (column < 0)
                {
                    continue;
                }

                fileMatched = true;
                // Once take matches are held, the next match sets hasMore and ends this file.
                // Later files are still read, so matchedFiles counts every matching file among
                // those scanned.
                if (matches.Count == take)
                {
                    hasMore = true;
                    break;
                }

                var preview = lines[i].Trim();
                matches.Add(new RemoteOpsWorkspaceFileSearchMatch(workspace.GetRelativePath(file.FullName), i + 1, column + 1, preview.Length > MaxPreviewChars ? preview[..MaxPreviewChars] : preview));
            }

            matchedFiles += fileMatched ? 1 : 0;
        }

        return new RemoteOpsWorkspaceFileSearchResult(query, target.RelativePath, scanned, matchedFiles, matches.Count, hasMore, scanCapped, matches);
    }

    public RemoteOpsWorkspaceFileDiffResult DiffFile(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "path", "content", "expectedHash");
        var target = Resolve(RequireWorkspace(), RemoteOpsParameterReader.GetRequiredStringParam(parameters, "path"));
        // content is required and taken verbatim; expectedHash is optional.
        var content = GetContentParam(parameters);
        var expectedHash = RemoteOpsParameterReader.GetStringParam(parameters, "expectedHash");
        EnsureTextPath(target);
        var exists = File.Exists(target.FullPath);
        // A missing file is diffed as empty text with an empty old hash; an existing file must
        // pass the same checks as a read.
        var oldBytes = exists ? ReadExistingTextFile(target) : [];
        var oldHash = exists ? ComputeHash(oldBytes) : string.Empty;
        var newHash = ComputeHash(Encoding.UTF8.GetBytes(content));
        // conflict is only reported here, since the diff never throws on a hash mismatch. The
        // changed flag compares the old and new hashes.
        var conflict = expectedHash is not null && !string.Equals(expectedHash, oldHash, StringComparison.OrdinalIgnoreCase);
        return new RemoteOpsWorkspaceFileDiffResult(target.RelativePath, oldHash, newHash, oldHash != newHash, conflict, BuildDiff(Encoding.UTF8.GetString(oldBytes), content));
    }

    public RemoteOpsWorkspaceFileWriteResult WriteFile(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "path", "content", "expectedHash", "create");
        var workspace = RequireWorkspace();
        var target = Resolve(workspace, RemoteOpsParameterReader.GetRequiredStringParam(parameters, "path"));
        var content = GetContentParam(parameters);
        var expectedHash = RemoteOpsParameterReader.GetStringParam(parameters, "expectedHash");
        var create = RemoteOpsParameterReader.GetBoolParam(parameters, "create");
        EnsureTextPath(target);
        // The size is checked on the UTF-8 bytes that would be written, before existence or hashes
        // are looked at.
        var newBytes = Encoding.UTF8.GetBytes(content);
        if (newBytes.Length > MaxFileBytes)
        {
            throw new RemoteOpsRpcException(RemoteOpsErrorCodes.PayloadTooLarge, "Workspace file content is too large.", new { path = target.RelativePath, bytes = newBytes.Length, maxBytes = MaxFileBytes });
        }

        var exists = File.Exists(target.FullPath);
        // create defaults to false, so a missing file needs create: true.
        if (!exists && !create)
        {
            throw RemoteOpsParameterReader.InvalidParams($"File '{target.RelativePath}' does not exist; pass create: true to create it.", new { path = target.RelativePath });
        }

        // The old content is read through ReadExistingTextFile, so an existing file over 1 MiB
        // cannot be overwritten: that read throws first.
        var oldHash = exists ? ComputeHash(ReadExistingTextFile(target)) : string.Empty;
        // A stale expectedHash means someone else changed the file since the client read it.
        if (expectedHash is not null && !string.Equals(expectedHash, oldHash, StringComparison.OrdinalIgnoreCase))
        {
            // When the file was missing, oldHash is empty, so a hash remembered from an earlier
            // version of the file also counts as a conflict.
            throw new RemoteOpsRpcException(RemoteOpsErrorCodes.Conflict, $"File '{target.RelativePath}' changed since it was read.", new { path = target.RelativePath, expectedHash, currentHash = oldHash });
        }

        // Creates any missing parent directories.
        Directory.CreateDirectory(Path.GetDirectoryName(target.FullPath)!);
        File.WriteAllBytes(target.FullPath, newBytes);
        var file = new FileInfo(target.FullPath);
        var newHash = ComputeHash(newBytes);
        // Example: writing workflows/orders/queues.json while orders is the active workflow gives
        // reloadRecommended true, scope activeWorkflow, and invalidations workspace.files,
        // workspace.runtime.queues and workspace.runtime.workers.
        var (reloadRecommended, reloadScope, areas, _) = Classify(workspace, target.RelativePath);
        IReadOnlyList<string> invalidations = ["workspace.files", .. areas.Select(area => "workspace.runtime." + area)];
        // Published only after the write has returned; the previous hash is null for a newly
        // created file.
        _events.Publish(new WorkspaceFileWrittenEvent(DateTimeOffset.UtcNow, workspace.Name, workspace.RootPath, target.RelativePath, !exists, newBytes.Length, exists ? oldHash : null, newHash, reloadRecommended, reloadScope, invalidations));
        return new RemoteOpsWorkspaceFileWriteResult(target.RelativePath, oldHash, newHash, newBytes.Length, file.LastWriteTimeUtc, !exists, reloadRecommended, reloadScope, invalidations);
    }

    public RemoteOpsWorkspaceFileContextResult GetContext(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "path");
        var workspace = RequireWorkspace();
        var target = Resolve(workspace, RemoteOpsParameterReader.GetRequiredStringParam(parameters, "path"));
        // The context never throws for a missing or rejected file; both show up as warnings and
        // reduce the actions offered.
        var exists = File.Exists(target.FullPath);
        var file = exists ? new FileInfo(target.FullPath) : null;
        var rejection = GetRejectionReason(target.FullPath);
        var (reloadRecommended, reloadScope, areas, workflowName) = Classify(workspace, target.RelativePath);
        var role = GetRole(target.RelativePath);
        var references = FindReferences(workspace, target.RelativePath, workflowName);
        var related = GetRelatedFiles(workspace, target.RelativePath);
        var actions = new List<RemoteOpsWorkspaceFileActionHint>();
        var warnings = new List<RemoteOpsWorkspaceFileWarning>();
        var pathParams = new Dictionary<string, object?> { ["path"] = target.RelativePath };
        // Read is offered only for an existing allowed file, while diff and write are offered for
        // any allowed path, whether or not it exists.
        if (!exists)
        {
            warnings.Add(new RemoteOpsWorkspaceFileWarning("fileMissing", "The file does not exist.", target.RelativePath));
        }
        else if (rejection is null)
        {
            actions.Add(new RemoteOpsWorkspaceFileActionHint("Read file", "workspace.files.read", pathParams, "low", "Read the file content.", false));
        }

        if (rejection is not null)
        {
            warnings.Add(new RemoteOpsWorkspaceFileWarning("notTextFile", rejection, target.RelativePath));
        }
        else
        {
            actions.Add(new RemoteOpsWorkspaceFileActionHint("Preview change", "workspace.files.diff", pathParams, "low", "Diff proposed content against the file.", false));
            actions.Add(new RemoteOpsWorkspaceFileActionHint("Write file", "workspace.files.write", pathParams, "high", "Write new content with the current hash as expectedHash.", true));
        }

        if (reloadRecommended)
        {
            // The reload hint carries the scope that Classify computed.
            actions.Add(new RemoteOpsWorkspaceFileActionHint("Reload runtime", "workspace.runtime.reload", new Dictionary<string, object?> { ["scope"] = reloadScope, ["path"] = target.RelativePath }, "medium", "Reload the runtime config this file feeds.", true));
        }

        if (file is { Length: > MaxFileBytes })
        {
            warnings.Add(new RemoteOpsWorkspaceFileWarning("fileTooLarge", $"The file is larger than {MaxFileBytes} bytes and cannot be read remotely.", target.RelativePath));
        }

        // The hash is included only for an existing allowed file of at most 1 MiB, and the scope
        // is workflow when the path lies under workflows/NAME/.
        return new RemoteOpsWorkspaceFileContextResult(
            workspace.Name,
            workspace.RootPath,
            target.RelativePath,
            exists,
            exists ? "file" : Directory.Exists(target.FullPath) ? "directory" : "missing",
            GetLanguage(target.RelativePath),
            Path.GetExtension(target.RelativePath),
            file?.Length,
            file?.LastWriteTimeUtc,
            exists && rejection is null && file!.Length <= MaxFileBytes ? ComputeHash(File.ReadAllBytes(target.FullPath)) : string.Empty,
            role,
            workflowName is null ? "workspace" : "workflow",
            workflowName ?? string.Empty,
            areas,
            reloadRecommended,
            reloadScope,
            references,
            related,
            actions,
            warnings);
    }

    /// <summary>
    /// Validates a path given to workspace.runtime.reload the same way file paths are validated.
    /// </summary>
    public WorkspaceFilePath ValidateRuntimeReloadPath(string path) => Resolve(RequireWorkspace(), path);

    private Workspace RequireWorkspace() =>
        _workspaceServices.CurrentWorkspace
        ?? throw new RemoteOpsRpcException(RemoteOpsErrorCodes.WorkspaceUnavailable, "Workspace is not open.", new { workspaceOpen = false });

    /// <summary>
    /// Accepts "/" or "\" separators; rejects rooted paths and anything that resolves outside the
    /// workspace root, such as "../x".
    /// </summary>
    private static WorkspaceFilePath Resolve(Workspace workspace, string path)
    {
        // Backslashes become slashes and outer slashes are dropped, so a\b\ and /a/b/ both become
        // a/b.
        var trimmed = path.Trim().Replace('\\', '/').Trim('/');
        // Rootedness is tested on the input before slashes are trimmed, because the trim above
        // would turn /data into data. Any colon is refused, which also covers drive letters.
        if (Path.IsPathRooted(path.Trim()) || trimmed.Contains(':'))
        {
            throw RemoteOpsParameterReader.InvalidParams("Parameter 'path' must be relative to the workspace root.", new { path });
        }

        // An empty result means the root itself, so it is resolved as ".".
        var fullPath = workspace.GetAbsolutePath(trimmed.Length == 0 ? "." : trimmed);
        // The containment check runs on the resolved absolute path, so a path such as a/../../x is
        // judged by where it ends up.
        if (!workspace.ContainsPath(fullPath))
        {
            throw RemoteOpsParameterReader.InvalidParams("Parameter 'path' points outside the workspace.", new { path });
        }

        var relative = workspace.GetRelativePath(fullPath);
        // The root comes back with an empty relative path.
        return new WorkspaceFilePath(relative == "." ? string.Empty : relative, fullPath);
    }

    private static string? GetRejectionReason(string fullPath)
    {
        // Any name that starts with a dot is hidden, except the exact name .disabled; other names
        // must also carry one of the listed extensions.
        var name = Path.GetFileName(fullPath);
        if (name.StartsWith('.') && !string.Equals(name, ".disabled", StringComparison.Ordinal))
        {
            return "Hidden files are not accessible remotely.";
        }

        return TextExtensions.Contains(Path.GetExtension(fullPath))
            ? null
            : $"Extension '{Path.GetExtension(fullPath)}' is not a supported text file type.";
    }

    private static void EnsureTextPath(WorkspaceFilePath target)
    {
        if (GetRejectionReason(target.FullPath) is { } reason)
        {
            throw RemoteOpsParameterReader.InvalidParams(reason, new { path = target.RelativePath });
        }
    }

    private static byte[] ReadExistingTextFile(WorkspaceFilePath target)
    {
        EnsureTextPath(target);
        if (!File.Exists(target.FullPath))
        {
            throw RemoteOpsParameterReader.InvalidParams($"File '{target.RelativePath}' does not exist.", new { path = target.RelativePath });
        }

        // The size is checked from file metadata before reading, so an oversize file is never
        // loaded.
        var length = new FileInfo(target.FullPath).Length;
        if (length > MaxFileBytes)
        {
            throw new RemoteOpsRpcException(RemoteOpsErrorCodes.ResultTooLarge, $"File '{target.RelativePath}' is larger than {MaxFileBytes} bytes.", new { path = target.RelativePath, bytes = length, maxBytes = MaxFileBytes });
        }

        return File.ReadAllBytes(target.FullPath);
    }

    /// <summary>
    /// Directories first, then files, each ordered by name; hidden entries are skipped.
    /// </summary>
    private static IEnumerable<FileSystemInfo> EnumerateEntries(DirectoryInfo directory, bool recursive)
    {
        // OrderBy on "is FileInfo" puts false first, so directories come before files. Hidden
        // entries are skipped here, which also keeps the walk out of hidden directories.
        var children = directory.EnumerateFileSystemInfos()
            .Where(info => !info.Name.StartsWith('.'))
            .OrderBy(info => info is FileInfo)
            .ThenBy(info => info.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var child in children)
        {
            yield return child;
            // Depth-first: a directory is yielded before its contents.
            if (recursive && child is DirectoryInfo subdirectory)
            {
                foreach (var nested in EnumerateEntries(subdirectory, recursive))
                {
                    yield return nested;
                }
            }
        }
    }

    /// <summary>
    /// Directories are always marked allowed and have no size or extension.
    /// </summary>
    private static RemoteOpsWorkspaceFileEntry CreateEntry(Workspace workspace, FileSystemInfo info) =>
        info is FileInfo file
            ? new RemoteOpsWorkspaceFileEntry(file.Name, workspace.GetRelativePath(file.FullName), "file", file.Length, file.LastWriteTimeUtc, GetRejectionReason(file.FullName) is null, file.Extension)
            : new RemoteOpsWorkspaceFileEntry(info.Name, workspace.GetRelativePath(info.FullName), "directory", null, info.LastWriteTimeUtc, true, string.Empty);

    private static string GetContentParam(JsonElement? parameters)
    {
        // Read raw so empty content and surrounding whitespace survive; GetStringParam trims.
        if (RemoteOpsParameterReader.GetParamsObject(parameters) is { } obj &&
            obj.TryGetProperty("content", out var value) && value.ValueKind == JsonValueKind.String)
        {
            return value.GetString()!;
        }

        throw RemoteOpsParameterReader.InvalidParams("Parameter 'content' is required and must be a string.", new { name = "content" });
    }

    /// <summary>
    /// Accepts one string or an array of strings. Blank items are dropped and a missing dot is
    /// added, so json and .json both become .json; an empty set means no extension filter.
    /// </summary>
    private static HashSet<string> GetExtensionsParam(JsonElement? parameters)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (RemoteOpsParameterReader.GetParamsObject(parameters) is not { } obj || !obj.TryGetProperty("extensions", out var value))
        {
            return result;
        }

        IEnumerable<string?> items = value.ValueKind switch
        {
            JsonValueKind.String => [value.GetString()],
            JsonValueKind.Array when value.EnumerateArray().All(item => item.ValueKind == JsonValueKind.String) => value.EnumerateArray().Select(item => item.GetString()),
            _ => throw RemoteOpsParameterReader.InvalidParams("Parameter 'extensions' must be a string or an array of strings.", new { name = "extensions" })
        };
        foreach (var item in items.Where(item => !string.IsNullOrWhiteSpace(item)))
        {
            result.Add(item!.Trim().StartsWith('.') ? item.Trim() : "." + item.Trim());
        }

        return result;
    }

    /// <summary>
    /// workflows/NAME/... belongs to workflow NAME; a known config file there, or a view under
    /// views/, feeds the runtime, so writing it recommends a reload of that scope.
    /// </summary>
    private (bool ReloadRecommended, string ReloadScope, IReadOnlyList<string> Areas, string? WorkflowName) Classify(Workspace workspace, string relativePath)
    {
        // Example: workflows/orders/views/list.json has four segments, belongs to workflow orders
        // and, not being a config file name, gets the area views. workflows/orders/sub/queues.json
        // has more than three segments and gets no areas.
        var segments = relativePath.Split('/');
        string? workflowName = segments.Length > 2 && segments[0] == "workflows" ? segments[1] : null;
        // A path in a workflow other than the active one gets scope none, so no reload is
        // recommended for it.
        var scope = workflowName is null
            ? "workspace"
            : string.Equals(workflowName, _workspaceServices.ActiveWorkflowName, StringComparison.OrdinalIgnoreCase) ? "activeWorkflow" : "none";
        var name = segments[^1];
        string[] areas = ConfigFileAreas.TryGetValue(name, out var configAreas) && segments.Length <= 3
            ? configAreas
            : segments.Contains("views") && name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? ["views"] : [];
        // reloadScope is none whenever no area applies.
        return (areas.Length > 0 && scope != "none", areas.Length > 0 ? scope : "none", areas, workflowName);
    }

    private static string GetRole(string relativePath)
    {
        // The first matching rule wins: a config file name, then .schema.json, then a views
        // segment, then a script language.
        var name = Path.GetFileName(relativePath);
        if (ConfigFileAreas.ContainsKey(name)) return "config";
        if (name.EndsWith(".schema.json", StringComparison.OrdinalIgnoreCase)) return "schema";
        if (relativePath.Split('/').Contains("views")) return "view";
        return GetLanguage(relativePath) is "lua" or "javascript" or "janet" ? "script" : "other";
    }

    private static string GetLanguage(string relativePath) => Path.GetExtension(relativePath).ToLowerInvariant() switch
    {
        ".lua" => "lua",
        ".js" or ".mjs" => "javascript",
        ".janet" => "janet",
        ".json" or ".jsonl" => "json",
        ".md" => "markdown",
        ".yaml" or ".yml" => "yaml",
        ".html" or ".htm" => "html",
        ".sql" => "sql",
        _ => "text"
    };

    /// <summary>
    /// Config files of the file's workflow (or of the workspace root) that mention the file by its
    /// relative path or its name.
    /// </summary>
    private static IReadOnlyList<RemoteOpsWorkspaceFileReference> FindReferences(Workspace workspace, string relativePath, string? workflowName)
    {
        var name = Path.GetFileName(relativePath);
        // Files outside any workflow look in the workspace root; files under a workflow look in
        // that workflow's folder.
        var folder = workflowName is null ? workspace.RootPath : Path.Combine(workspace.WorkflowsPath, workflowName);
        var references = new List<RemoteOpsWorkspaceFileReference>();
        foreach (var (configName, areas) in ConfigFileAreas)
        {
            var configPath = Path.Combine(folder, configName);
            // Skips the file itself, so a config file is never listed as referencing itself.
            if (name.Length == 0 || !File.Exists(configPath) || string.Equals(Path.GetFullPath(configPath), workspace.GetAbsolutePath(relativePath), StringComparison.Ordinal))
            {
                continue;
            }

            var text = File.ReadAllText(configPath);
            // A plain case-insensitive substring test on the whole text, so a bare name such as
            // a.lua matches any mention of that text, not only a path entry.
            if (text.Contains(relativePath, StringComparison.OrdinalIgnoreCase) || text.Contains(name, StringComparison.OrdinalIgnoreCase))
            {
                // The config file's first area names the reference, and the enabled state is
                // filled in only for workflow files.
                references.Add(new RemoteOpsWorkspaceFileReference(areas[0], configName, workspace.GetRelativePath(configPath), relativePath, string.Empty, workflowName ?? string.Empty, workflowName is null ? "workspace" : "workflow", $"Mentioned in {configName}.", workflowName is null ? null : workspace.IsWorkflowEnabled(workflowName)));
            }
        }

        return references;
    }

    /// <summary>
    /// A view or config file's sibling schema (NAME.schema.json), and the reverse.
    /// </summary>
    private static IReadOnlyList<RemoteOpsWorkspaceFileRelatedFile> GetRelatedFiles(Workspace workspace, string relativePath)
    {
        if (!relativePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }

        var isSchema = relativePath.EndsWith(".schema.json", StringComparison.OrdinalIgnoreCase);
        var related = isSchema
            ? relativePath[..^".schema.json".Length] + ".json"
            : relativePath[..^".json".Length] + ".schema.json";
        var exists = File.Exists(workspace.GetAbsolutePath(related));
        return [new RemoteOpsWorkspaceFileRelatedFile(related, isSchema ? "data" : "schema", exists, isSchema ? "Data file this schema describes." : "Schema describing this file.", exists)];
    }

    /// <summary>
    /// Lower-case hex with a sha256: prefix; comparisons elsewhere ignore case, so an upper-case
    /// expectedHash also matches.
    /// </summary>
    private static string ComputeHash(byte[] bytes) => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(bytes));

    private static string BuildDiff(string oldText, string newText)
    {
        var diff = InlineDiffBuilder.Diff(oldText, newText);
        var text = new StringBuilder();
        foreach (var line in diff.Lines)
        {
            // Inserted, deleted and unchanged lines get the prefixes +, - and a blank; any other
            // change type gets ~.
            var prefix = line.Type switch
            {
                ChangeType.Inserted => "+ ",
                ChangeType.Deleted => "- ",
                ChangeType.Unchanged => "  ",
                _ => "~ "
            };
            // Every line, the last one included, ends with a newline.
            text.Append(prefix).Append(line.Text).Append('\n');
        }

        return text.ToString();
    }
}

/// <summary>
/// A validated workspace path: relative with "/" separators, and its absolute form.
/// </summary>
public sealed record WorkspaceFilePath(string RelativePath, string FullPath);
