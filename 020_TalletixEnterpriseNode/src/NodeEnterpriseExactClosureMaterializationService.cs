/*
 * Turns a lease's cached workspace-revision closure into a verified directory under the node's
 * app-data folder. PrepareLeaseAsync opens the lease through the cache service and checks the
 * closure against the lease's revision root hash and its own recorded hash. Then, holding a
 * one-slot semaphore, it reuses an existing activation folder if it verifies. Otherwise it writes
 * the files into a fresh temporary folder, verifies them and moves the folder into place. Failures
 * become result records carrying a code plus a warning log entry, and successes record duration
 * and count metrics tagged warm or cold.
 */
namespace Talletix.Enterprise.Node;

using Talletix.Semantics.WorkspaceRevisions;
using Talletix.Enterprise.NodeClient;
using Talletix.Node;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Success sets IdempotentReplay to true when the activation folder already existed, or appeared
/// during the move, and verified; FileCount and ExpandedLength are copied from the closure.
/// </summary>
internal sealed record NodeEnterpriseMaterializedWorkspaceRevision(WorkspaceRevisionRootEnvelope RootEnvelope, WorkspaceRevisionExactClosure Closure, string RootPath, int FileCount, long ExpandedLength, bool IdempotentReplay);
/// <summary>
/// Reject produces Accepted false with a code and a null Workspace; Success produces Accepted true
/// with a null code.
/// </summary>
internal sealed record NodeEnterpriseExactClosureMaterializationResult(bool Accepted, string? FailureCode, NodeEnterpriseMaterializedWorkspaceRevision? Workspace);

public sealed class NodeEnterpriseExactClosureMaterializationService(NodeRuntimePaths paths, NodeEnterpriseWorkspaceRevisionCacheService cache, NodeActivityLogService activity)
{
    private const int MaximumRetainedActivations = 64;
    /// <summary>
    /// EnsureOwnedMarker compares the marker file's text ordinally with OwnedMarkerContents, so
    /// changing either constant makes every existing root fail as an invalid marker.
    /// </summary>
    private const string OwnedMarkerName = ".talletix-enterprise-exact-closure-materializations";
    private const string OwnedMarkerContents = "talletix-enterprise-exact-closure-materializations-v1";
    /// <summary>
    /// Web defaults give the activation marker JSON camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    private readonly NodeRuntimePaths _paths = paths;
    private readonly NodeEnterpriseWorkspaceRevisionCacheService _cache = cache;
    private readonly NodeActivityLogService _activity = activity;
    /// <summary>
    /// Admits one caller at a time per service instance, so the existence check, the move and the
    /// marker writes of concurrent calls here cannot interleave; other processes are not covered.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);

    internal async Task<NodeEnterpriseExactClosureMaterializationResult> PrepareLeaseAsync(Talletix.Semantics.Execution.EnterpriseLeaseGrant lease, CancellationToken cancellationToken)
    {
        long started = Stopwatch.GetTimestamp();
        NodeEnterpriseWorkspaceRevisionCacheOpenResult opened = await _cache.PrepareLeaseAsync(lease, cancellationToken).ConfigureAwait(false);
        // The code falls back to "cache.unavailable" when the cache gave none, for example when it
        // accepted the lease but the grant carries no closure root hash.
        if (!opened.Accepted || opened.Lease is null || lease.WorkspaceRevisionClosure?.RevisionRootSha256 is not { } revisionRootSha256)
        {
            return Reject(opened.FailureCode ?? "cache.unavailable");
        }

        EnterpriseWorkspaceRevisionCacheLease cacheLease = opened.Lease;
        WorkspaceRevisionExactClosure closure = cacheLease.Closure;
        // Recomputes the hash of the closure's canonical form and compares it with the
        // resolution's recorded ClosureSha256, so a closure that differs from what was resolved is
        // never written; the string comparison is case sensitive.
        if (closure.RevisionRootSha256 != revisionRootSha256 || WorkspaceRevisionHash.Sha256(WorkspaceRevisionCanonical.WriteExactClosure(closure)) != cacheLease.Resolution.Closure.ClosureSha256)
        {
            return Reject("materialization.identity_mismatch");
        }

        // The gate is taken before the try, so a canceled wait skips the finally and never
        // releases a slot it did not acquire.
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        string? temporary = null;
        try
        {
            string root = ResolveRoot();
            // The destination is root/<SHA-256 of the tenant id as 64 lowercase hex
            // characters>/<revision root hash>, so raw tenant ids never become path segments.
            string destination = ResolveActivationRoot(root, cacheLease.Resolution.Key.TenantId, closure.RevisionRootSha256);
            // The marker sits beside the activation, which must hold exactly the closure's files.
            string markerPath = Path.Combine(Path.GetDirectoryName(destination)!, closure.RevisionRootSha256 + "." + Talletix.Enterprise.Node.NodeEnterpriseWorkspaceRevisionIdempotency.FileExtension + ".json");
            // The tenant folder is created first so the ancestor walk below can inspect every
            // existing level up to the root.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            RejectReparseAncestors(root, destination);
            EnsureOwnedMarker(root);

            if (Directory.Exists(destination))
            {
                RejectReparsePoint(destination);
                if (await VerifyDirectoryAsync(destination, closure, cancellationToken).ConfigureAwait(false))
                {
                    await EnsureActivationMarkerAsync(markerPath, cacheLease.Resolution, closure, cancellationToken).ConfigureAwait(false);
                    return Success(cacheLease, destination, true, started);
                }

                // A folder that exists but fails verification is left untouched, and this revision
                // stays blocked until it is removed.
                return Reject("materialization.blocked_stale_owned_activation");
            }

            // The temporary folder lives under root/.tmp, which DeleteTemporaryDirectory requires
            // before it deletes anything.
            temporary = Path.Combine(root, ".tmp", "materialize-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);
            await MaterializeAsync(temporary, closure, cacheLease.CachedArtifacts, cancellationToken).ConfigureAwait(false);
            if (!await VerifyDirectoryAsync(temporary, closure, cancellationToken).ConfigureAwait(false))
            {
                return Reject("materialization.post_write_verification_failed");
            }

            try
            {
                Directory.Move(temporary, destination);
                // Clearing the path keeps the finally block from deleting what is now the
                // activated folder.
                temporary = null;
            }
            catch (IOException) when (Directory.Exists(destination))
            {
                // The move failed because the destination appeared meanwhile, so the result is
                // judged like a replay of an existing activation.
                if (await VerifyDirectoryAsync(destination, closure, cancellationToken).ConfigureAwait(false))
                {
                    await EnsureActivationMarkerAsync(markerPath, cacheLease.Resolution, closure, cancellationToken).ConfigureAwait(false);
                    return Success(cacheLease, destination, true, started);
                }

                return Reject("materialization.blocked_stale_owned_activation");
            }

            await EnsureActivationMarkerAsync(markerPath, cacheLease.Resolution, closure, cancellationToken).ConfigureAwait(false);
            // Only a fresh move reports IdempotentReplay as false, which tags the metrics as cold.
            return Success(cacheLease, destination, false, started);
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            // Invalid data and argument errors map to closure_invalid, and remaining IO or access
            // errors map to io_unavailable. Other exceptions, including cancellation, propagate,
            // and the finally block still runs.
            string code = exception is InvalidDataException or ArgumentException ? "materialization.closure_invalid" : "materialization.io_unavailable";
            return Reject(code);
        }
        finally
        {
            // A null root is passed once the move succeeded or nothing was created, which makes
            // the delete a no-op.
            DeleteTemporaryDirectory(temporary is null ? null : ResolveRoot(), temporary);
            _operationGate.Release();
        }
    }

    private static Task MaterializeAsync(string destinationRoot, WorkspaceRevisionExactClosure closure, IReadOnlyList<EnterpriseWorkspaceRevisionCachedArtifact> cachedArtifacts, CancellationToken cancellationToken)
    {
        return EnterpriseExactClosureMaterializer.MaterializeAsync(destinationRoot, closure, cachedArtifacts, cancellationToken);
    }

    private static Task<bool> VerifyDirectoryAsync(string root, WorkspaceRevisionExactClosure closure, CancellationToken cancellationToken)
    {
        return EnterpriseExactClosureMaterializer.VerifyDirectoryAsync(root, closure, cancellationToken);
    }

    /// <summary>
    /// An existing marker is kept without reading its contents. A new one is written to a uniquely
    /// named temporary file and moved in without overwrite, so two writers cannot replace each
    /// other's marker.
    /// </summary>
    private static async Task EnsureActivationMarkerAsync(string markerPath, EnterpriseLeaseWorkspaceRevisionResolution resolution, WorkspaceRevisionExactClosure closure, CancellationToken cancellationToken)
    {
        if (File.Exists(markerPath))
        {
            return;
        }

        ActivationMarker marker = new ActivationMarker("talletix.enterprise.workspace-revision.mvp", closure.RevisionRootSha256, resolution.Closure.ClosureSha256, closure.FileCount, closure.ExpandedBytes, DateTimeOffset.UtcNow);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(marker, JsonOptions);
        string temporary = markerPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, cancellationToken).ConfigureAwait(false);
            File.Move(temporary, markerPath, overwrite: false);
        }
        catch (IOException) when (File.Exists(markerPath))
        {
        }
        finally
        {
            // Removes the temporary file whether the move succeeded, failed or was canceled.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Parses the root envelope from the resolution and returns it with the cached closure and the
    /// activation path.
    /// </summary>
    private NodeEnterpriseExactClosureMaterializationResult Success(EnterpriseWorkspaceRevisionCacheLease cacheLease, string root, bool idempotentReplay, long started)
    {
        Talletix.Enterprise.Node.EnterpriseNodeWorkspaceRevisionMetrics.MaterializationDuration.Record(
            Stopwatch.GetElapsedTime(started).TotalMilliseconds,
            new KeyValuePair<string, object?>("outcome", idempotentReplay ? "warm" : "cold"));
        Talletix.Enterprise.Node.EnterpriseNodeWorkspaceRevisionMetrics.MaterializationCompleted.Add(
            1,
            new KeyValuePair<string, object?>("outcome", idempotentReplay ? "warm" : "cold"));
        _activity.Info("Enterprise exact workspace-revision closure verified and atomically activated.", "Enterprise");
        return new NodeEnterpriseExactClosureMaterializationResult(
            true,
            null,
            new NodeEnterpriseMaterializedWorkspaceRevision(WorkspaceRevisionCanonical.ReadRootEnvelope(cacheLease.Resolution.RootEnvelope), cacheLease.Closure, root, cacheLease.Closure.FileCount, cacheLease.Closure.ExpandedBytes, idempotentReplay));
    }

    private NodeEnterpriseExactClosureMaterializationResult Reject(string code)
    {
        _activity.Warn("Enterprise exact-closure materialization failed (" + code + ").", "Enterprise");
        return new NodeEnterpriseExactClosureMaterializationResult(false, code, null);
    }

    /// <summary>
    /// EnsureContained throws InvalidDataException if the combined path does not resolve under the
    /// full app-data path.
    /// </summary>
    private string ResolveRoot()
    {
        string appData = Path.GetFullPath(_paths.AppDataPath);
        string root = Path.GetFullPath(Path.Combine(appData, "enterprise", "workspace-revision-materializations", "mvp"));
        EnsureContained(appData, root);
        return root;
    }

    private static string ResolveActivationRoot(string root, string tenantId, string rootSha256)
    {
        string tenant = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(tenantId))).ToLowerInvariant();
        // The revision root hash is used as given; EnsureContained catches a value whose segments
        // would climb out of the root.
        string destination = Path.GetFullPath(Path.Combine(root, tenant, rootSha256));
        EnsureContained(root, destination);
        return destination;
    }

    private static string ResolveContainedFile(string root, string relativePath)
    {
        WorkspaceRevisionPortablePath.RequireCanonical(relativePath);
        string destination = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        EnsureContained(root, destination);
        return destination;
    }

    /// <summary>
    /// Walks from path up through its parents, throwing on any existing reparse point including the
    /// root itself. It returns once the root is reached and throws if the walk runs past the
    /// filesystem top without meeting it.
    /// </summary>
    private static void RejectReparseAncestors(string root, string path)
    {
        DirectoryInfo? directory = new DirectoryInfo(path);
        string normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        while (directory is not null)
        {
            // A folder that does not exist yet (the activation before its move) cannot be a link.
            if (directory.Exists && directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                throw new InvalidDataException("A materialization directory is a reparse point.");
            }

            if (string.Equals(Path.GetFullPath(directory.FullName), normalizedRoot, PathComparison))
            {
                return;
            }

            directory = directory.Parent;
        }

        throw new InvalidDataException("A materialization path escaped its owned root.");
    }

    private static void RejectReparsePoint(string path)
    {
        // Checks only the given path, which the caller has just seen exist; its contents are left
        // to verification.
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
        {
            throw new InvalidDataException("The materialization root cannot be a reparse point.");
        }
    }

    private static void EnsureContained(string root, string candidate)
    {
        // The appended separator blocks prefix tricks: with root /a/mvp the prefix is /a/mvp/, so
        // /a/mvp2/x fails, and so does /a/mvp itself.
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(candidate).StartsWith(fullRoot, PathComparison))
        {
            throw new InvalidDataException("The exact-closure materialization path escaped its owned root.");
        }
    }

    /// <summary>
    /// An existing marker must hold exactly the expected text. A missing one is created with
    /// CreateNew, so a concurrent creator makes this throw IOException, which the caller maps to
    /// io_unavailable.
    /// </summary>
    private static void EnsureOwnedMarker(string root)
    {
        string marker = Path.Combine(root, OwnedMarkerName);
        if (File.Exists(marker))
        {
            if (!string.Equals(File.ReadAllText(marker), OwnedMarkerContents, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The exact-closure materialization marker is invalid.");
            }
            return;
        }

        using FileStream stream = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        byte[] bytes = Encoding.UTF8.GetBytes(OwnedMarkerContents);
        stream.Write(bytes);
        // Flushes to disk so the ownership marker persists before any activation is written under
        // the root.
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Deletes only paths under root/.tmp/ where neither the folder nor any subfolder is a reparse
    /// point. IO and access errors are swallowed, leaving the folder in place.
    /// </summary>
    private static void DeleteTemporaryDirectory(string? ownedRoot, string? path)
    {
        if (ownedRoot is null || path is null || !Directory.Exists(path))
        {
            return;
        }

        try
        {
            string temporaryRoot = Path.Combine(Path.GetFullPath(ownedRoot), ".tmp").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            if (!full.StartsWith(temporaryRoot, PathComparison) || Directory.EnumerateDirectories(full, "*", SearchOption.AllDirectories).Prepend(full).Any(static item => File.GetAttributes(item).HasFlag(FileAttributes.ReparsePoint)))
            {
                return;
            }
            Directory.Delete(full, recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Paths compare case-insensitively on Windows and ordinally elsewhere.
    /// </summary>
    private static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// Serialized as the JSON activation marker, with CreatedAt taken in UTC when the marker is
    /// first written.
    /// </summary>
    private sealed record ActivationMarker(string Schema, string RootSha256, string ClosureSha256, int FileCount, long ExpandedBytes, DateTimeOffset CreatedAt);
}
