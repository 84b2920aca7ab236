/*
 * Stores operational audit events in one SQLite file under a fully qualified root, as normalized
 * JSON keyed by a SHA-256 of tenant and audit id. Every operation holds a single-slot semaphore
 * and shares one connection, opened on first use. Opening fixes 4096-byte pages and a page cap
 * derived from the byte budget, then creates the schema and imports JSON entries from the pending
 * and poison folders in one transaction. Appends are idempotent: the same id with identical bytes
 * is accepted, and different bytes are rejected.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talletix.Semantics.Audit;
using Microsoft.Data.Sqlite;
namespace Talletix.Enterprise.DiscoveryWorker;
public sealed record WorkerAuditStorageStatus(long EventCount, long LegacyEntryCount, long DatabaseBytes, long MaximumBytes);
public class WorkerAuditStore : IDisposable
{
    /// <summary>
    /// PageBytes must equal the page_size the database reports, because byte sizes and the page cap
    /// are computed from it; the default budget is 2^30 bytes.
    /// </summary>
    private const int PageBytes = 4096; public const long DefaultMaximumBytes = 1073741824L;
    private readonly SemaphoreSlim _gate = new(1,1); private readonly IWorkerStateFiles _files; private readonly string _root; private readonly string _database; private readonly long _maximumBytes;
    private SqliteConnection? _connection; private bool _disposed;
    private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){MaxDepth=16};
    /// <summary>
    /// Nothing is opened here; the database path is always root/audit.sqlite, and a relative root
    /// is rejected.
    /// </summary>
    public WorkerAuditStore(string root,IWorkerStateFiles files,long maximumBytes=DefaultMaximumBytes){ArgumentNullException.ThrowIfNull(files);_files=files;ValidateCapacity(maximumBytes);if(!Path.IsPathFullyQualified(root))throw Invalid();_root=Path.GetFullPath(root);_database=Path.Combine(_root,"audit.sqlite");_maximumBytes=maximumBytes;}
    /// <summary>
    /// The upper bound keeps the page count (bytes / 4096) below uint.MaxValue; the 1 MiB minimum
    /// gives 256 pages.
    /// </summary>
    public static void ValidateCapacity(long maximumBytes)
    { if(maximumBytes<1048576L||maximumBytes/PageBytes>uint.MaxValue-1L)throw new ArgumentOutOfRangeException(nameof(maximumBytes),"Document audit storage requires a positive supported disk budget of at least 1 MiB."); }
    public async Task AppendAsync(OperationalAuditEvent value,CancellationToken token=default)
    {
        // Normalizing before validation and serialization makes the stored bytes and identity come
        // from the normalized event, so equal events compare byte-equal on repeat appends.
        var normalized=value.Normalize(); if(normalized.Validate().Count!=0)throw Invalid();
        // 32768 matches the CHECK limit on event_json, so oversized events fail here rather than
        // inside SQLite.
        var bytes=JsonSerializer.SerializeToUtf8Bytes(normalized,Json); if(bytes.Length>32768)throw Invalid();
        var identity=Identity(normalized); await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // One transaction per append; if the insert throws, commit is skipped and disposing
            // the uncommitted transaction rolls it back.
            var connection=await OpenAsync(token).ConfigureAwait(false); var transaction=connection.BeginTransaction();
            try{await InsertEventAsync(connection,transaction,identity,bytes,token).ConfigureAwait(false);await transaction.CommitAsync(token).ConfigureAwait(false);}
            finally{await transaction.DisposeAsync().ConfigureAwait(false);}
        }
        catch(SqliteException exception){throw new InvalidDataException("Document audit storage could not commit; execution remains suspended.",exception);}
        finally{_gate.Release();}
    }
    /// <summary>
    /// Status also goes through OpenAsync, so the first status read can create the schema and run
    /// the legacy import.
    /// </summary>
    public async Task<WorkerAuditStorageStatus> ReadStatusAsync(CancellationToken token=default)
    { await _gate.WaitAsync(token).ConfigureAwait(false); try{var connection=await OpenAsync(token).ConfigureAwait(false); return new WorkerAuditStorageStatus(await ScalarAsync(connection,null,"SELECT count(*) FROM audit_events;",token).ConfigureAwait(false),await ScalarAsync(connection,null,"SELECT count(*) FROM legacy_entries;",token).ConfigureAwait(false),await DatabaseBytesAsync(connection,null,token).ConfigureAwait(false),_maximumBytes);}finally{_gate.Release();} }
    private async Task<SqliteConnection> OpenAsync(CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed,this);
        // A cached connection whose file has vanished is refused instead of writing to an unlinked
        // file.
        if(_connection!=null&&!File.Exists(_database))throw Invalid();
        // PrepareDatabase runs on every call, even with a cached connection, and the file is
        // rechecked afterwards.
        _files.PrepareDatabase(_root,_database);
        if(_connection!=null){if(!File.Exists(_database))throw Invalid();return _connection;}
        // Foreign keys are on so each legacy_entries row must reference an existing audit_events
        // row; pooling is off so disposing really closes the file.
        var connection=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=_database,Mode=SqliteOpenMode.ReadWriteCreate,Pooling=false,ForeignKeys=true,DefaultTimeout=15}.ToString());
        try
        {
            await connection.OpenAsync(token).ConfigureAwait(false);
            // page_size only applies to a new database, hence the check below that rejects an
            // existing file with a different page size.
            await ExecuteAsync(connection,null,"PRAGMA page_size=4096; PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA wal_autocheckpoint=64; PRAGMA journal_size_limit=1048576;",token).ConfigureAwait(false);
            if(await ScalarAsync(connection,null,"PRAGMA page_size;",token).ConfigureAwait(false)!=PageBytes)throw Invalid();
            // With the default budget this is 1073741824 / 4096 = 262144 pages.
            await ExecuteAsync(connection,null,$"PRAGMA max_page_count={(_maximumBytes/PageBytes).ToString(CultureInfo.InvariantCulture)};",token).ConfigureAwait(false);
            await InitializeAsync(connection,token).ConfigureAwait(false);
            // The connection is cached only after initialization succeeds; on any failure it is
            // disposed and the next call retries from scratch.
            _connection=connection;return connection;
        }
        catch{await connection.DisposeAsync().ConfigureAwait(false);throw;}
    }
    private async Task InitializeAsync(SqliteConnection connection,CancellationToken token)
    {
        // Schema creation and the whole legacy import share this transaction, so a rejected file
        // leaves nothing partially imported.
        var transaction=connection.BeginTransaction();
        try
        {
            await ExecuteAsync(connection,transaction,"""
CREATE TABLE IF NOT EXISTS audit_format(version INTEGER PRIMARY KEY CHECK(version=1));
INSERT OR IGNORE INTO audit_format VALUES(1);
CREATE TABLE IF NOT EXISTS audit_events(
    entry_id TEXT PRIMARY KEY CHECK(length(entry_id)=64),
    event_json BLOB NOT NULL CHECK(length(event_json) BETWEEN 1 AND 32768),
    event_sha256 TEXT NOT NULL CHECK(length(event_sha256)=64)) WITHOUT ROWID;
CREATE TABLE IF NOT EXISTS legacy_entries(
    location TEXT PRIMARY KEY,
    entry_id TEXT NOT NULL REFERENCES audit_events(entry_id),
    entry_json BLOB NOT NULL CHECK(length(entry_json) BETWEEN 1 AND 32768),
    entry_sha256 TEXT NOT NULL CHECK(length(entry_sha256)=64)) WITHOUT ROWID;
""",token).ConfigureAwait(false);
            // audit_format must hold exactly one row, version 1.
            if(await ScalarAsync(connection,transaction,"SELECT CASE WHEN count(*)=1 AND min(version)=1 THEN 1 ELSE 0 END FROM audit_format;",token).ConfigureAwait(false)!=1L)throw Invalid();
            int legacyCount=0;
            // Besides the database, its journal, WAL and shm files, only directories named
            // pending, poison or .tmp may exist in the root.
            foreach(var directory in Directory.EnumerateFileSystemEntries(_root))
            {
                var name=Path.GetFileName(directory); if(name is "audit.sqlite" or "audit.sqlite-journal" or "audit.sqlite-wal" or "audit.sqlite-shm")continue;
                if(name is not("pending"or"poison"or".tmp")||!Directory.Exists(directory))throw Invalid();
                _files.PrepareDirectory(directory);
                foreach(var file in Directory.EnumerateFileSystemEntries(directory))
                {
                    token.ThrowIfCancellationRequested();
                    // Any entry in .tmp rejects the store; more than 4096 files across pending and
                    // poison, or a file not ending in .json, also rejects.
                    if(name==".tmp"||++legacyCount>4096||!file.EndsWith(".json",StringComparison.Ordinal))throw Invalid();
                    var bytes=_files.ReadPrivate(file,32768);
                    var entry=JsonSerializer.Deserialize<OperationalAuditOutboxEntry>(bytes,Json)??throw Invalid();
                    // The file name must equal the entry id, and the id must equal the recomputed
                    // tenant/audit hash.
                    if(entry.Validate().Count!=0||entry.EntryId!=Path.GetFileNameWithoutExtension(file)||entry.EntryId!=Identity(entry.AuditEvent))throw Invalid();
                    var eventBytes=JsonSerializer.SerializeToUtf8Bytes(entry.AuditEvent.Normalize(),Json);
                    // The event row is written before the legacy row, as the foreign key requires.
                    await InsertEventAsync(connection,transaction,entry.EntryId,eventBytes,token).ConfigureAwait(false);
                    // Location is e.g. "pending/<id>.json"; the digest covers the raw file bytes,
                    // not the re-serialized event.
                    var location=name+"/"+Path.GetFileName(file);var digest=Hash(bytes);
                    using var existing=Command(connection,transaction,"SELECT entry_sha256 FROM legacy_entries WHERE location=$location;",("$location",location));
                    var existingValue=await existing.ExecuteScalarAsync(token).ConfigureAwait(false);
                    // Files are not deleted after import, so each open re-reads them: an already
                    // imported location with the same digest is skipped, and a changed file
                    // rejects the store.
                    if(existingValue!=null){if(!existingValue.Equals(digest))throw Invalid();continue;}
                    // Size is measured before the insert; max_page_count is the hard cap on the
                    // file itself.
                    if(await DatabaseBytesAsync(connection,transaction,token).ConfigureAwait(false)>_maximumBytes)throw Invalid();
                    using var insert=Command(connection,transaction,"INSERT INTO legacy_entries VALUES($location,$id,$bytes,$hash);",("$location",location),("$id",entry.EntryId),("$bytes",bytes),("$hash",digest));await insert.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                }
            }
            await transaction.CommitAsync(token).ConfigureAwait(false);_files.SyncDirectory(_root);
        }
        finally{await transaction.DisposeAsync().ConfigureAwait(false);}
    }
    private async Task InsertEventAsync(SqliteConnection connection,SqliteTransaction transaction,string identity,byte[] bytes,CancellationToken token)
    {
        // An existing id is accepted only when both the stored hash and the stored bytes match,
        // and then nothing is inserted.
        var digest=Hash(bytes);using(var query=Command(connection,transaction,"SELECT event_sha256,event_json FROM audit_events WHERE entry_id=$id;",("$id",identity))){await using var reader=await query.ExecuteReaderAsync(token).ConfigureAwait(false);if(await reader.ReadAsync(token).ConfigureAwait(false)){if(reader.GetString(0)!=digest||!reader.GetFieldValue<byte[]>(1).AsSpan().SequenceEqual(bytes))throw Invalid();return;}}
        if(await DatabaseBytesAsync(connection,transaction,token).ConfigureAwait(false)>_maximumBytes)throw Invalid();using var insert=Command(connection,transaction,"INSERT INTO audit_events VALUES($id,$bytes,$hash);",("$id",identity),("$bytes",bytes),("$hash",digest));await insert.ExecuteNonQueryAsync(token).ConfigureAwait(false);
    }
    /// <summary>
    /// checked makes an overflowing page-count product throw OverflowException instead of wrapping.
    /// </summary>
    private static async Task<long> DatabaseBytesAsync(SqliteConnection connection,SqliteTransaction? transaction,CancellationToken token)=>checked(await ScalarAsync(connection,transaction,"PRAGMA page_count;",token).ConfigureAwait(false)*PageBytes);
    private static async Task<long> ScalarAsync(SqliteConnection connection,SqliteTransaction? transaction,string sql,CancellationToken token){using var command=Command(connection,transaction,sql);return Convert.ToInt64(await command.ExecuteScalarAsync(token).ConfigureAwait(false),CultureInfo.InvariantCulture);}
    private static async Task ExecuteAsync(SqliteConnection connection,SqliteTransaction? transaction,string sql,CancellationToken token){using var command=Command(connection,transaction,sql);await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);}
    /// <summary>
    /// Parameters bind by name; the caller owns and disposes the returned command.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection,SqliteTransaction? transaction,string sql,params(string Name,object Value)[] parameters){var command=connection.CreateCommand();command.CommandText=sql;command.Transaction=transaction;foreach(var(name,value)in parameters)command.Parameters.AddWithValue(name,value);return command;}
    /// <summary>
    /// Lowercase hex gives 64 characters, matching the length CHECKs on entry_id and the sha256
    /// columns.
    /// </summary>
    private static string Hash(byte[] bytes)=>Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Tenant "a" with audit id "b" hashes the UTF-8 bytes of "a\nb".
    /// </summary>
    private static string Identity(OperationalAuditEvent value)=>Hash(Encoding.UTF8.GetBytes(value.TenantId+"\n"+value.AuditId));
    private static InvalidDataException Invalid()=>new("Document audit storage requires intact private history and available capacity.");
    /// <summary>
    /// Waiting on the gate lets an in-flight operation finish first; a repeat Dispose returns
    /// early, and later operations throw ObjectDisposedException from OpenAsync.
    /// </summary>
    public void Dispose()
    { _gate.Wait(); try{if(_disposed)return;_disposed=true;_connection?.Dispose();_connection=null;}finally{_gate.Release();} }
}
public sealed record WorkerWorkspaceHistorySnapshot(long Entries,long ReservedBytes,long MaximumBytes);
