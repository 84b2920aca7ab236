using System.IO.Compression;

namespace Talletix.Services;

/// <summary>One file left out of a backup archive and why.</summary>
public sealed record WorkspaceBackupSkippedEntry(string EntryName, string Reason);

/// <summary>The archive written and the entries it holds or left out.</summary>
public sealed record WorkspaceBackupResult(string ArchivePath, IReadOnlyList<string> Included, IReadOnlyList<WorkspaceBackupSkippedEntry> Skipped);

/// <summary>
/// Writes a workspace into a zip archive under the backups folder. The full scope takes every
/// file; the managed scope leaves out the runtime data the workspace rebuilds or refills (its
/// databases and the search index) and keeps scripts, views, workflows and config files. Files
/// that cannot be read are skipped with the reason. The workspace should be closed first so its
/// databases are not in use.
/// </summary>
public sealed class WorkspaceBackupService
{
    private static readonly string[] RuntimeDatabases = ["store.db", "queue.db", "workflow-ledger.db", "captured-results.db", "operations.db"];
    private readonly string _backupsPath;

    public WorkspaceBackupService(string backupsPath)
    {
        _backupsPath = backupsPath;
    }

    public WorkspaceBackupResult CreateBackup(string workspaceRoot, WorkspaceBackupScope scope)
    {
        var root = Path.GetFullPath(workspaceRoot);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException($"Workspace folder not found: {root}");
        Directory.CreateDirectory(_backupsPath);
        var name = Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var suffix = scope == WorkspaceBackupScope.ManagedFiles ? "-managed" : "";
        var archivePath = Path.Combine(_backupsPath, $"{name}-{DateTime.Now:yyyyMMdd-HHmmss}{suffix}.zip");

        var included = new List<string>();
        var skipped = new List<WorkspaceBackupSkippedEntry>();
        using (var archive = ZipFile.Open(archivePath, ZipArchiveMode.Create))
        {
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                var entryName = Path.GetRelativePath(root, file).Replace('\\', '/');
                if (scope == WorkspaceBackupScope.ManagedFiles && IsRuntimeData(entryName)) continue;
                try
                {
                    using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var target = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open();
                    source.CopyTo(target);
                    included.Add(entryName);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    skipped.Add(new WorkspaceBackupSkippedEntry(entryName, ex.Message));
                }
            }
        }

        return new WorkspaceBackupResult(archivePath, included, skipped);
    }

    /// <summary>A workspace database (with its journal files) or the search index.</summary>
    private static bool IsRuntimeData(string entryName)
        => entryName.StartsWith("search-index/", StringComparison.Ordinal)
           || RuntimeDatabases.Any(db => entryName == db || entryName.StartsWith(db + "-", StringComparison.Ordinal));
}
