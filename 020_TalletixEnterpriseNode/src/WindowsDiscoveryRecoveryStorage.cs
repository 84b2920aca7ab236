using System.Security.Cryptography;
using System.Text;
using Talletix.Enterprise.DiscoveryWorker;
using Talletix.Semantics.Execution;

namespace Talletix.Enterprise.Node;

/// <summary>
/// The browser discovery worker's local custody for one tenant and node, under
/// {root}/{SHA-256 of tenant and node}: the recovery entry (recovery.entry, sealed with DPAPI for
/// the current Windows user because it holds the lease token), and the workspaces, cache and spool
/// folders beside the worker's audit folder. An exclusive lock file keeps a second process from
/// sharing the custody. Every write is checked against the journal's transition rules.
/// </summary>
internal sealed class WindowsDiscoveryRecoveryStorage : IDiscoveryRecoveryStorage
{
    private const string Family = "browser";
    /// <summary>
    /// Sealing uses this fixed entropy, so another DPAPI caller of the same user can't open the
    /// entry without it. Changing the text makes existing entries fail to open with
    /// InvalidDataException.
    /// </summary>
    private static readonly byte[] Entropy = SHA256.HashData(Encoding.UTF8.GetBytes("Talletix.Node.enterprise.discovery-recovery.v1"));
    private readonly string _entryPath;
    private readonly string _tenantId;
    private readonly string _nodeId;
    private readonly FileStream _lock;
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;
    private readonly object _sync = new();
    /// <summary>
    /// Unread until the first Read or Write. After that it follows what this instance last read,
    /// wrote or removed.
    /// </summary>
    private NodeDiscoveryCustodySnapshot _snapshot = NodeDiscoveryCustodySnapshot.Unread;

    public WindowsDiscoveryRecoveryStorage(string root, string tenantId, string nodeId)
        : this(root, tenantId, nodeId,
            bytes => ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser),
            bytes => ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser))
    {
    }

    /// <summary>The entry's sealing is given apart from the custody layout, which owns everything else.</summary>
    internal WindowsDiscoveryRecoveryStorage(string root, string tenantId, string nodeId, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        // A relative root would resolve against the current directory, so the same ids could land
        // in different custodies.
        if (!Path.IsPathFullyQualified(root)) throw new InvalidDataException("Discovery custody needs an absolute root.");
        // The newline keeps tenant "ab" with node "c" apart from tenant "a" with node "bc". The
        // folder name is 64 lowercase hex characters and holds neither id.
        string custody = Path.Combine(Path.GetFullPath(root), Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(tenantId + "\n" + nodeId))));
        // StateFiles is set by its initializer before this body runs, so the custody folder is
        // checked for links before anything is placed in it.
        StateFiles.PrepareDirectory(custody);
        (_tenantId, _nodeId, _protect, _unprotect) = (tenantId, nodeId, protect, unprotect);
        _entryPath = Path.Combine(custody, "recovery.entry");
        WorkspaceRoot = Path.Combine(custody, "workspaces");
        CacheRoot = Path.Combine(custody, "cache");
        SpoolRoot = Path.Combine(custody, "spool");
        // FileShare.None keeps the lock file held until Dispose. A second process on the same
        // custody fails here with IOException, before its subfolders are touched.
        try { _lock = new FileStream(Path.Combine(custody, ".custody.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException exception) { throw new IOException("Discovery custody is already held by another worker.", exception); }
        foreach (string folder in new[] { WorkspaceRoot, CacheRoot, SpoolRoot }) StateFiles.PrepareDirectory(folder);
    }

    public IWorkerStateFiles StateFiles { get; } = new LocalWorkerStateFiles();
    public string WorkspaceRoot { get; }
    public string CacheRoot { get; }
    public string SpoolRoot { get; }

    public NodeDiscoveryCustodySnapshot Snapshot
    {
        get { lock (_sync) return _snapshot; }
    }

    public DiscoveryRecoveryEntry? Read(string tenantId, string nodeId)
    {
        if (tenantId != _tenantId || nodeId != _nodeId) throw Invalid();
        lock (_sync)
        {
            var entry = ReadEntry();
            Observe(entry);
            return entry;
        }
    }

    public void Write(DiscoveryRecoveryEntry entry)
    {
        lock (_sync)
        {
            if (entry.Authorization.TenantId != _tenantId || entry.Authorization.NodeId != _nodeId) throw Invalid();
            // The transition is checked against the entry on disk now, not against the cached
            // snapshot.
            DiscoveryRecoveryJournalContract.RequireTransition(ReadEntry(), entry, Family);
            byte[] plain = DiscoveryRecoveryJournalContract.Encode(entry, Family);
            byte[] sealedBytes;
            // The plain entry holds the lease token, so it is cleared whether sealing succeeds or
            // throws.
            try { sealedBytes = _protect(plain); }
            finally { CryptographicOperations.ZeroMemory(plain); }
            // Written aside, flushed, then moved over the entry, so a crash leaves the old or the new entry whole.
            string temporary = _entryPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    file.Write(sealedBytes);
                    file.Flush(flushToDisk: true);
                }
                File.Move(temporary, _entryPath, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary file no longer exists, so this removes it
                // only when writing or moving failed.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            // The snapshot changes only once the new entry is in place.
            Observe(entry);
        }
    }

    public void RemoveRejected(DiscoveryRecoveryEntry expected, EnterpriseLeaseMutationResult rejection) =>
        Remove(expected, () => DiscoveryRecoveryJournalContract.RequireRemoval(expected, rejection));

    public void RemoveAcknowledgedFailure(DiscoveryRecoveryEntry expected, EnterpriseDiscoveryFailureAcceptance acceptance) =>
        Remove(expected, () => DiscoveryRecoveryJournalContract.RequireRemoval(expected, acceptance));

    public void RemoveReconciled(DiscoveryRecoveryEntry expected, EnterpriseDiscoveryCompletionReceipt receipt) =>
        Remove(expected, () => DiscoveryRecoveryJournalContract.RequireRemoval(expected, receipt));

    public void RemoveResolvedFailure(DiscoveryRecoveryEntry expected, EnterpriseDiscoveryRetainedFailureReceipt receipt) =>
        Remove(expected, () => DiscoveryRecoveryJournalContract.RequireRemoval(expected, receipt));

    public void Dispose() => _lock.Dispose();

    /// <summary>Only the exact entry on disk may be removed, and only with the receipt its stage requires.</summary>
    private void Remove(DiscoveryRecoveryEntry expected, Action requireReceipt)
    {
        lock (_sync)
        {
            // A receipt that doesn't fit the stage fails before the disk is read.
            requireReceipt();
            var current = ReadEntry();
            // A missing entry also throws, so removing the same entry twice fails the second time.
            if (current is null || !DiscoveryRecoveryJournalContract.Same(current, expected)) throw Invalid();
            File.Delete(_entryPath);
            Observe(null);
        }
    }

    private DiscoveryRecoveryEntry? ReadEntry()
    {
        if (!File.Exists(_entryPath)) return null;
        StateFiles.ValidateOwnedFile(_entryPath);
        // The bound is four times the journal's plain maximum, leaving room for sealed bytes,
        // which are larger than the plain ones.
        byte[] sealedBytes = StateFiles.ReadPrivate(_entryPath, 4 * DiscoveryRecoveryJournalContract.MaximumBytes);
        byte[] plain;
        try { plain = _unprotect(sealedBytes); }
        catch (CryptographicException exception) { throw new InvalidDataException("Discovery custody cannot be opened by this user.", exception); }
        try
        {
            var entry = DiscoveryRecoveryJournalContract.Decode(plain, Family);
            // The decoded ids are checked too, so an entry file copied from another custody folder
            // is refused.
            if (entry.Authorization.TenantId != _tenantId || entry.Authorization.NodeId != _nodeId) throw Invalid();
            return entry;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    private void Observe(DiscoveryRecoveryEntry? entry) =>
        _snapshot = new(entry?.Stage ?? "empty", entry?.Result?.RecordCount, DateTimeOffset.UtcNow);

    private static InvalidDataException Invalid() => new("Discovery custody does not belong to this worker.");

    /// <summary>
    /// Worker state as plain owned files: no path under the custody may be a link or reparse
    /// point, and reads are bounded before anything is loaded.
    /// </summary>
    private sealed class LocalWorkerStateFiles : IWorkerStateFiles
    {
        public void PrepareDatabase(string directory, string database)
        {
            PrepareDirectory(directory);
            // An absent database starts as an empty file so it can pass the ownership check below.
            if (!File.Exists(database)) File.WriteAllBytes(database, []);
            ValidateOwnedFile(database);
        }

        public void PrepareDirectory(string path)
        {
            Directory.CreateDirectory(path);
            ValidateDirectory(path);
        }

        public void ValidateDirectory(string path)
        {
            var info = new DirectoryInfo(path);
            // LinkTarget catches symbolic links, and the reparse flag catches junctions and other
            // reparse points.
            if (!info.Exists || info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw Unsafe();
        }

        public void ValidateOwnedFile(string path)
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw Unsafe();
        }

        public byte[] ReadPrivate(string path, int maximumBytes) => ReadPublic(path, maximumBytes);

        public byte[] ReadPublic(string path, int maximumBytes)
        {
            ValidateOwnedFile(path);
            // Length is checked before reading, so an oversized file is refused without being
            // loaded.
            return new FileInfo(path).Length <= maximumBytes ? File.ReadAllBytes(path) : throw Unsafe();
        }

        public void MoveDirectory(string source, string target)
        {
            ValidateDirectory(source);
            Directory.Move(source, target);
        }

        public void DeleteDirectory(string path)
        {
            ValidateDirectory(path);
            Directory.Delete(path, recursive: true);
        }

        public void SyncDirectory(string path) => ValidateDirectory(path);

        private static InvalidDataException Unsafe() => new("Discovery state is not a plain owned file or folder.");
    }
}
