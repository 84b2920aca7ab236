using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talletix.Node;
using Talletix.Semantics.Execution;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Enterprise.Node;

/// <summary>
/// Gives each claimed lease attempt its own writable copy of the verified, read-only revision
/// activation, under enterprise/lease-workspaces/v1 in Node app data. A copy is named by the
/// SHA-256 of tenant, lease and attempt, with a marker file beside it naming what it holds. A copy
/// whose completion could not be delivered is retained until recovery delivers it.
/// </summary>
public sealed class NodeEnterpriseLeaseWorkspaceService(NodeRuntimePaths paths, EnterpriseNodeLaunchOptions options, NodeActivityLogService activity)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    internal async Task<NodeEnterpriseLeaseWorkspaceResult> PrepareAsync(EnterpriseLeaseGrant lease, NodeEnterpriseLeaseExecutionPreflight preflight,
        CancellationToken cancellationToken)
    {
        var revision = preflight.MaterializedRevision;
        string identity = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n',
            options.EnterpriseTenantId, lease.LeaseId, lease.AttemptNumber.ToString(CultureInfo.InvariantCulture)))));
        string closureSha256 = WorkspaceRevisionHash.Sha256(WorkspaceRevisionCanonical.WriteExactClosure(revision.Closure));
        var workspace = new NodeEnterpriseLeaseWorkspace(WorkspacePath(identity), MarkerPath(identity), identity, revision.Closure.RevisionRootSha256, closureSha256);
        try
        {
            // A copy left by an earlier, unfinished run of the same attempt is replaced.
            Delete(workspace.RootPath, workspace.MarkerPath);
            Directory.CreateDirectory(workspace.RootPath);
            foreach (string file in Directory.EnumerateFiles(revision.RootPath, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string target = Path.Combine(workspace.RootPath, Path.GetRelativePath(revision.RootPath, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
            }
            await File.WriteAllBytesAsync(workspace.MarkerPath, JsonSerializer.SerializeToUtf8Bytes(new
            {
                leaseId = lease.LeaseId,
                attemptNumber = lease.AttemptNumber,
                workspaceId = lease.WorkspaceId,
                revisionRootSha256 = workspace.RevisionRootSha256,
                closureSha256,
                createdAt = DateTimeOffset.UtcNow
            }, JsonOptions), cancellationToken).ConfigureAwait(false);
            return new NodeEnterpriseLeaseWorkspaceResult(true, null!, workspace);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            TryDelete(workspace.RootPath, workspace.MarkerPath);
            activity.Warn("Enterprise lease workspace could not be prepared.", "Enterprise");
            return new NodeEnterpriseLeaseWorkspaceResult(false, "lease-workspace-io", null!);
        }
    }

    internal Task CleanupAsync(NodeEnterpriseLeaseWorkspace workspace, CancellationToken cancellationToken) =>
        CleanupRetainedAsync(workspace.LeaseIdentityHash, cancellationToken);

    /// <summary>Removes the copy named by a lease identity hash; anything but a lower-case SHA-256 names nothing.</summary>
    internal Task CleanupRetainedAsync(string leaseIdentityHash, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try { WorkspaceRevisionHash.RequireSha256(leaseIdentityHash); }
        catch (WorkspaceRevisionContractException) { return Task.CompletedTask; }
        if (!TryDelete(WorkspacePath(leaseIdentityHash), MarkerPath(leaseIdentityHash)))
            activity.Warn("Enterprise lease workspace cleanup failed; it stays for a later cleanup.", "Enterprise");
        return Task.CompletedTask;
    }

    private string Root => Path.Combine(Path.GetFullPath(paths.AppDataPath), "enterprise", "lease-workspaces", "v1");
    private string WorkspacePath(string identity) => Path.Combine(Root, identity);
    private string MarkerPath(string identity) => Path.Combine(Root, identity + ".lease.json");

    private static void Delete(string directory, string marker)
    {
        if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        if (File.Exists(marker)) File.Delete(marker);
    }

    private static bool TryDelete(string directory, string marker)
    {
        try { Delete(directory, marker); return true; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }
}
