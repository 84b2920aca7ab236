/*
 * Preserves a worker's "current" or "preparing" workspace directory in a bounded history area
 * beside the workspace, recording each preserved directory in a SQLite ledger before it moves.
 * Preserve derives an entry id from the lease identity and measures the directory tree into a byte
 * total and content digest. It then reserves that size plus a fixed allowance against the disk
 * budget in a pending row, moves the directory, checks the measurement again and marks the row
 * retained. Open creates or checks the ledger the first time it is needed, and for rejected
 * history it adopts an existing "rejected" directory as a legacy entry; the connection is cached
 * until Dispose. An insert trigger keeps the usage row's entry count and reserved bytes in step
 * with the entries table.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Talletix.Enterprise.DiscoveryProcessing;
using Talletix.Semantics.Execution;
using Microsoft.Data.Sqlite;

namespace Talletix.Enterprise.DiscoveryWorker;
/// <summary>Protected worker-state file primitives behind recovery and result stores.</summary>
public interface IWorkerStateFiles : IDiscoveryResultStorage
{
    void PrepareDirectory(string path);
    void ValidateDirectory(string path);
    void ValidateOwnedFile(string path);
    byte[] ReadPrivate(string path, int maximumBytes);
    byte[] ReadPublic(string path, int maximumBytes);
    void MoveDirectory(string source, string target);
    void DeleteDirectory(string path);
    void SyncDirectory(string path);
}

/// <summary>Closed domain of workspace history dispositions.</summary>
public enum WorkspaceHistoryDisposition
{
    Rejected,
    Completed
}

/// <summary>
/// Bounded workspace history. The worker measures a workspace, records a pending entry in its SQLite ledger
/// and then moves the workspace into history; the measured byte count remains the disk authority.
/// </summary>
public class WorkerWorkspaceHistoryStore : IDisposable
{
    /// <summary>
    /// Default total disk budget of 1 GiB; ValidateCapacity accepts any budget from 1 MiB to 1 TiB.
    /// </summary>
    public const long DefaultMaximumBytes = 1024L * 1024 * 1024;
    /// <summary>
    /// Added to every measured byte total before it is reserved or compared, so each row reserves
    /// at least 4096 bytes, which the schema's CHECK(reserved_bytes&gt;=4096) requires; a
    /// 10,000-byte workspace reserves 14,096.
    /// </summary>
    private const long MetadataAllowance = 4096;
    private readonly long _maximumWorkspaceBytes;
    private readonly int _maximumWorkspaceEntries;

    /// <summary>
    /// Id of the row that adopts a pre-existing rejected directory; the schema accepts only this id
    /// or 64-character digests.
    /// </summary>
    private const string LegacyId = "legacy-v1";
    private readonly IWorkerStateFiles _files;
    private readonly string _workspace;
    private readonly string _root;
    private readonly string _items;
    private readonly long _maximumBytes;
    private readonly WorkspaceHistoryDisposition _kind;
    /// <summary>
    /// Opened by the first Open call and reused until Dispose.
    /// </summary>
    private SqliteConnection? _connection;
    private bool _disposed;


    public WorkerWorkspaceHistoryStore(string workspaceRoot, IWorkerStateFiles files,
        long maximumBytes = DefaultMaximumBytes, long maximumWorkspaceBytes = 64L * 1024 * 1024,
        int maximumWorkspaceEntries = 4096, WorkspaceHistoryDisposition kind = WorkspaceHistoryDisposition.Rejected)
    {
        ArgumentNullException.ThrowIfNull(files);
        _files = files;
        ValidateCapacity(maximumBytes);
        if (!Enum.IsDefined(kind))
        {
            throw Invalid();
        }
        _kind = kind;
        // Per-workspace limits for Measure: 1 byte to 128 MiB of file content and 1 to 32,768
        // entries.
        if (maximumWorkspaceBytes is < 1 or > 128L * 1024 * 1024 || maximumWorkspaceEntries is < 1 or > 32_768) throw Invalid();
        _maximumWorkspaceBytes = maximumWorkspaceBytes;
        _maximumWorkspaceEntries = maximumWorkspaceEntries;
        // History sits beside the workspace and is named by disposition, so a workspace at
        // /srv/w/ws keeps rejected items under /srv/w/rejected-history/items.
        if (!Path.IsPathFullyQualified(workspaceRoot)) throw Invalid();
        _workspace = Path.GetFullPath(workspaceRoot);
        _root = Path.Combine(Path.GetDirectoryName(_workspace)!, kind == WorkspaceHistoryDisposition.Rejected ? "rejected-history" : "completed-history");
        _items = Path.Combine(_root, "items");
        _maximumBytes = maximumBytes;
    }

    public static void ValidateCapacity(long maximumBytes)
    {
        if (maximumBytes is < 1024 * 1024 or > 1024L * 1024 * 1024 * 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumBytes),
                "Workspace history requires a disk budget from 1 MiB to 1 TiB.");
        }
    }

    /// <summary>
    /// Returns false only when there is no ledger row and no source directory; otherwise it
    /// finishes whichever steps remain, so a repeat call after an interruption resumes the
    /// reservation, move or state update and returns true.
    /// </summary>
    public bool Preserve(EnterpriseLeaseAuthorizationRequest authorization, string sourceName)
    {
        if (authorization is null || authorization.Validate().Count != 0 ||
            sourceName is not ("current" or "preparing")) throw Invalid();
        // The id is the lowercase hex SHA-256 of a disposition prefix line plus tenant, node,
        // lease and source name separated by newlines, so one lease and source always map to the
        // same row and item directory.
        var digest = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            (_kind == WorkspaceHistoryDisposition.Rejected ? "talletix.document-rejected.v1\n" : "talletix.worker-completed.v1\n")
            + authorization.TenantId + "\n" + authorization.NodeId + "\n" + authorization.LeaseId + "\n" + sourceName)));
        var origin = Path.Combine(_workspace, sourceName);
        var held = Path.Combine(_items, digest);
        try
        {
            // Symbolic links at either the source or the destination are refused.
            if (new FileInfo(origin).LinkTarget is not null || new FileInfo(held).LinkTarget is not null)
            {
                throw Invalid();
            }
            var connection = Open();
            Entry? entry = Read(connection, digest);
            if (entry is null)
            {
                if (!Directory.Exists(origin))
                {
                    // With nothing to preserve, a file in the source's place or an unrecorded item
                    // already in history is inconsistent.
                    if (File.Exists(origin) || Directory.Exists(held) || File.Exists(held)) throw Invalid();
                    return false;
                }
                if (Directory.Exists(held) || File.Exists(held)) throw Invalid();
                var measured = Measure(origin);
                using var transaction = connection.BeginTransaction();
                // The check is written as a subtraction so the sum cannot overflow: with a
                // 1,048,576-byte budget and a 44,096-byte reservation, the current total may be at
                // most 1,004,480.
                long reserved = checked(measured.Bytes + MetadataAllowance);
                if (Scalar(connection, transaction, "SELECT reserved_bytes FROM usage WHERE singleton=1;") > _maximumBytes - reserved)
                {
                    throw Capacity();
                }
                // The pending row is committed before the move, so an interrupted move can be
                // reconciled on a later call; the trigger adds this reservation to the usage row.
                Insert(connection, transaction, digest, sourceName, reserved, measured.Digest, "pending");
                transaction.Commit();
                entry = new Entry(sourceName, reserved, measured.Digest, "pending");
            }
            // A row left by an earlier attempt must belong to the same source name.
            if (entry.SourceName != sourceName)
            {
                throw Invalid();
            }
            // The source still exists, so the move has not happened yet; its contents must still
            // match what was reserved.
            if (Directory.Exists(origin))
            {
                if (entry.State != "pending" || Directory.Exists(held) || File.Exists(held)) throw Invalid();
                RequireMatch(origin, entry);
                _files.MoveDirectory(origin, held);
            }
            else if (File.Exists(origin))
            {
                throw Invalid();
            }
            // Whether it was just moved or moved on an earlier call, the held directory must match
            // the recorded size and digest.
            RequireMatch(held, entry);
            if (entry.State == "pending")
            {
                // Runs outside a transaction and must change exactly one pending row.
                using var update = Command(connection, null,
                    "UPDATE entries SET state='retained' WHERE entry_id=$id AND state='pending';", ("$id", digest));
                if (update.ExecuteNonQuery() != 1) throw Invalid();
            }
            else if (entry.State != "retained")
            {
                throw Invalid();
            }
            return true;
        }
        catch (SqliteException error)
        {
            throw new InvalidDataException("Workspace history cannot reconcile; preserve the pending lease and history.", error);
        }
    }

    /// <summary>
    /// Opens or creates the ledger if needed, then reports the entry count and reserved bytes from
    /// the usage row together with the configured budget.
    /// </summary>
    public WorkerWorkspaceHistorySnapshot ReadStatus()
    {
        var connection = Open();
        return new WorkerWorkspaceHistorySnapshot(Scalar(connection, null, "SELECT entries FROM usage WHERE singleton=1;"),
            Scalar(connection, null, "SELECT reserved_bytes FROM usage WHERE singleton=1;"), _maximumBytes);
    }

    /// <summary>
    /// Each call prepares the directories again and confirms the database file still exists. If the
    /// database is missing while items remain, it refuses, because their reservations would be
    /// lost.
    /// </summary>
    private SqliteConnection Open()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _files.PrepareDirectory(_workspace);
        _files.PrepareDirectory(_root);
        _files.PrepareDirectory(_items);
        var database = Path.Combine(_root, "history.sqlite");
        if (_connection is not null && !File.Exists(database)) throw Invalid();
        if (!File.Exists(database) && Directory.EnumerateFileSystemEntries(_items).Any()) throw Invalid();
        _files.PrepareDatabase(_root, database);
        if (_connection is not null)
        {
            if (!File.Exists(database)) throw Invalid();
            return _connection;
        }
        // Pooling is off, so disposing this connection closes the file; waits up to 15 seconds for
        // locks.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = database,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            DefaultTimeout = 15
        }.ToString());
        try
        {
            connection.Open();
            // Write-ahead logging with full synchronous commits, and a limit on the journal size.
            Execute(connection, null, "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA wal_autocheckpoint=64; PRAGMA journal_size_limit=1048576;");
            var tables = new HashSet<string>(StringComparer.Ordinal);
            using (var command = Command(connection, null,
                "SELECT name FROM sqlite_schema WHERE type='table' AND name NOT LIKE 'sqlite_%';"))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read()) tables.Add(reader.GetString(0));
            }
            // The schema must be empty or contain exactly format, entries and usage, and an empty
            // schema is refused when items already exist.
            if ((tables.Count != 0 && !tables.SetEquals(["format", "entries", "usage"])) ||
                tables.Count == 0 && Directory.EnumerateFileSystemEntries(_items).Any()) throw Invalid();
            using var transaction = connection.BeginTransaction();
            // Every statement is idempotent. The trigger fires only on insert, and this class
            // issues no deletes.
            Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS format(version INTEGER PRIMARY KEY CHECK(version=1));
INSERT OR IGNORE INTO format VALUES(1);
CREATE TABLE IF NOT EXISTS entries(
    entry_id TEXT PRIMARY KEY CHECK(entry_id='legacy-v1' OR length(entry_id)=64),
    source_name TEXT NOT NULL CHECK(source_name IN ('current','preparing','legacy')),
    reserved_bytes INTEGER NOT NULL CHECK(reserved_bytes>=4096),
    digest TEXT NOT NULL CHECK(length(digest)=64),
    state TEXT NOT NULL CHECK(state IN ('pending','retained'))) WITHOUT ROWID;
CREATE TABLE IF NOT EXISTS usage(singleton INTEGER PRIMARY KEY CHECK(singleton=1),
    entries INTEGER NOT NULL CHECK(entries>=0),reserved_bytes INTEGER NOT NULL CHECK(reserved_bytes>=0));
INSERT OR IGNORE INTO usage VALUES(1,0,0);
CREATE TRIGGER IF NOT EXISTS reserve_entry AFTER INSERT ON entries
BEGIN UPDATE usage SET entries=entries+1,reserved_bytes=reserved_bytes+NEW.reserved_bytes WHERE singleton=1; END;
""");
            // The format table must hold exactly one row, version 1.
            if (Scalar(connection, transaction, "SELECT CASE WHEN count(*)=1 AND min(version)=1 THEN 1 ELSE 0 END FROM format;") != 1) throw Invalid();
            // Rejected history only. An existing workspace "rejected" directory is recorded once
            // as a retained legacy row without being moved. Each new connection checks it against
            // that row again.
            if (_kind == WorkspaceHistoryDisposition.Rejected)
            {
            var rejected = Path.Combine(_workspace, "rejected");
            if (new FileInfo(rejected).LinkTarget is not null) throw Invalid();
            var migrated = Read(connection, LegacyId, transaction);
            if (migrated is not null)
            {
                if (migrated.SourceName != "legacy" || migrated.State != "retained") throw Invalid();
                RequireMatch(rejected, migrated);
            }
            else if (Directory.Exists(rejected))
            {
                var measured = Measure(rejected);
                Insert(connection, transaction, LegacyId, "legacy", checked(measured.Bytes + MetadataAllowance), measured.Digest, "retained");
            }
            else if (File.Exists(rejected)) throw Invalid();
            }
            transaction.Commit();
            _connection = connection;
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    private void RequireMatch(string path, Entry row)
    {
        // Compares the size and digest again against the row; the reserved bytes include
        // MetadataAllowance, so it is added back before comparing.
        Measurement measured = Measure(path);
        if (measured.Bytes + MetadataAllowance != row.ReservedBytes || measured.Digest != row.Digest) throw Invalid();
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack and refuses reparse points, then hashes
    /// entries in ordinal path order so the digest does not depend on enumeration order. Each entry
    /// adds "D:" or "F:", its '/'-separated relative path and a newline. Files also add their
    /// decimal length and the SHA-256 of their content. Only file bytes count toward the total.
    /// </summary>
    private Measurement Measure(string root)
    {
        if (!Directory.Exists(root) || File.GetAttributes(root).HasFlag(FileAttributes.ReparsePoint)) throw Invalid();
        _files.ValidateDirectory(root);
        var pending = new Stack<string>();
        pending.Push(root);
        var entries = new List<(string Path, bool Directory)>();
        while (pending.TryPop(out var current))
        {
            foreach (var path in Directory.EnumerateFileSystemEntries(current))
            {
                // Checked before adding, so at most _maximumWorkspaceEntries entries are accepted.
                if (entries.Count == _maximumWorkspaceEntries || File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) throw Invalid();
                var isDirectory = Directory.Exists(path);
                entries.Add((path, isDirectory));
                if (!isDirectory)
                {
                    continue;
                }
                _files.ValidateDirectory(path);
                pending.Push(path);
            }
        }
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long total = 0;
        foreach (var (path, directory) in entries.OrderBy(item => item.Path, StringComparer.Ordinal))
        {
            string relative = Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/');
            // Hash input is newline-delimited, so a name containing a line break could imitate
            // another entry's line.
            if (relative.IndexOfAny(['\n', '\r']) >= 0 || relative.StartsWith("../", StringComparison.Ordinal)) throw Invalid();
            hash.AppendData(Encoding.UTF8.GetBytes((directory ? "D:" : "F:") + relative + "\n"));
            if (directory) continue;
            _files.ValidateOwnedFile(path);
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            long bytes = stream.Length;
            // Subtraction keeps the check free of overflow: with a 64 MiB limit and 60 MiB
            // counted, a 5 MiB file exceeds the remaining 4 MiB and is refused.
            if (bytes > _maximumWorkspaceBytes - total) throw Invalid();
            total += bytes;
            hash.AppendData(Encoding.UTF8.GetBytes(bytes.ToString(CultureInfo.InvariantCulture) + "\n"));
            hash.AppendData(SHA256.HashData(stream));
            // A file whose length changed while it was being hashed is refused.
            if (stream.Length != bytes) throw Invalid();
        }
        return new Measurement(total, Convert.ToHexStringLower(hash.GetHashAndReset()));
    }

    /// <summary>
    /// Returns null when no row has the given id.
    /// </summary>
    private static Entry? Read(SqliteConnection connection, string identity, SqliteTransaction? transaction = null)
    {
        using var command = Command(connection, transaction,
            "SELECT source_name,reserved_bytes,digest,state FROM entries WHERE entry_id=$id;", ("$id", identity));
        using var reader = command.ExecuteReader();
        return reader.Read() ? new Entry(reader.GetString(0), reader.GetInt64(1), reader.GetString(2), reader.GetString(3)) : null;
    }

    private static void Insert(SqliteConnection connection, SqliteTransaction transaction, string identity,
        string source, long bytes, string digest, string state)
    {
        using var command = Command(connection, transaction, "INSERT INTO entries VALUES($id,$source,$bytes,$digest,$state);",
            ("$id", identity), ("$source", source), ("$bytes", bytes), ("$digest", digest), ("$state", state));
        command.ExecuteNonQuery();
    }

    private static long Scalar(SqliteConnection connection, SqliteTransaction? transaction, string sql)
    {
        using var command = Command(connection, transaction, sql);
        // Reads the first column of the first row as a long, using the invariant culture.
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    private static void Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql)
    {
        using var command = Command(connection, transaction, sql);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The caller owns and disposes the returned command; parameters are bound by name.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string sql,
        params (string Name, object Value)[] values)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        return command;
    }

    private static InvalidDataException Invalid()
        => new("Workspace history is incomplete, changed or unsafe; preserve the pending lease.");

    private static InvalidDataException Capacity()
        => new("Workspace history has no remaining capacity; preserve history and the pending lease.");

    /// <summary>
    /// Safe to call more than once; afterwards Open throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _connection?.Dispose();
        _connection = null;
    }

    /// <summary>
    /// A ledger row without its id; State is "pending" or "retained", and the schema allows no
    /// other values.
    /// </summary>
    private sealed record Entry(string SourceName, long ReservedBytes, string Digest, string State);
    private sealed record Measurement(long Bytes, string Digest);
}

public interface IDiscoveryWorkerRuntime
{
    string ExecutionFamily { get; }
    string ComputeRuntimeIdentity();
    Task<DiscoveryInvocationResult> ExecuteAsync(string directory, Talletix.Semantics.WorkspaceRevisions.WorkspaceRevisionExactClosure closure,
        EnterpriseLeaseGrant grant, IDiscoveryInvocationAuthority authority, DiscoveryResultSpool spool, CancellationToken token);
}

/// <summary>
/// Open calls PrepareDatabase with the history root and database path before it connects.
/// </summary>
public interface IDiscoveryResultStorage
{
    void PrepareDatabase(string directory, string database);
}

/// <summary>Local protected recovery authority keyed by tenant and node.</summary>
public interface IDiscoveryRecoveryStorage : IDisposable
{
    string WorkspaceRoot { get; }
    string CacheRoot { get; }
    string SpoolRoot { get; }
    DiscoveryRecoveryEntry? Read(string tenantId, string nodeId);
    void Write(DiscoveryRecoveryEntry entry);
    void RemoveRejected(DiscoveryRecoveryEntry expected, EnterpriseLeaseMutationResult rejection);
    void RemoveAcknowledgedFailure(DiscoveryRecoveryEntry expected, EnterpriseDiscoveryFailureAcceptance acceptance);
    void RemoveReconciled(DiscoveryRecoveryEntry expected, EnterpriseDiscoveryCompletionReceipt receipt);
    void RemoveResolvedFailure(DiscoveryRecoveryEntry expected, EnterpriseDiscoveryRetainedFailureReceipt receipt);
}
