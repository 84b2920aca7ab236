using System.Security.Cryptography;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Enterprise.Release;

/// <summary>
/// Reads reviewed files from one workspace root. A reviewed path must name a regular file inside
/// the root, reached through no link, and its bytes must still be the reviewed length and digest.
/// </summary>
public sealed class WorkspaceRevisionWorkspaceInspector
{
    private readonly string _root;

    public WorkspaceRevisionWorkspaceInspector(string workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
            throw new WorkspaceRevisionReleaseException("release-workspace-root-invalid", "The reviewed workspace root does not exist.");
        _root = Path.GetFullPath(workspaceRoot);
    }

    /// <summary>Hashes the file the entry names and returns its fact; any difference from the review fails.</summary>
    public async ValueTask<WorkspaceRevisionReleaseFileFact> InspectAsync(WorkspaceRevisionReleaseReviewEntry entry, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        await using FileStream stream = Open(entry.Path);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        if (stream.Length != entry.Length || Convert.ToHexStringLower(hash) != entry.ContentSha256)
            throw new WorkspaceRevisionReleaseException("release-source-file-changed", "A workspace file differs from its review.");
        // Files pack with others of the same kind and role in the same directory.
        int slash = entry.Path.LastIndexOf('/');
        string group = string.Join('\n', entry.Kind, entry.Role, slash < 0 ? "" : entry.Path[..slash]);
        return new WorkspaceRevisionReleaseFileFact(entry.Path, entry.Kind, entry.ContentSha256, entry.Length,
            entry.Dependencies ?? [], group, entry.StandaloneBlobAllowed);
    }

    /// <summary>Opens the fact's file for reading under the same containment checks.</summary>
    public FileStream OpenVerifiedFile(WorkspaceRevisionReleaseFileFact fact) => Open(fact.Path);

    private FileStream Open(string path)
    {
        try { WorkspaceRevisionPortablePath.RequireCanonical(path); }
        catch (WorkspaceRevisionContractException exception) { throw new WorkspaceRevisionReleaseException("release-source-path-invalid", exception.Message, exception); }
        string current = _root;
        foreach (string segment in path.Split('/'))
        {
            current = Path.Combine(current, segment);
            // Each step must exist and not be a link, so nothing reaches outside the root.
            if (!File.Exists(current) && !Directory.Exists(current) || (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new WorkspaceRevisionReleaseException("release-source-file-missing", "A reviewed file is missing or reached through a link.");
        }
        if (!File.Exists(current)) throw new WorkspaceRevisionReleaseException("release-source-file-missing", "A reviewed path is not a file.");
        return new FileStream(current, FileMode.Open, FileAccess.Read, FileShare.Read);
    }
}
