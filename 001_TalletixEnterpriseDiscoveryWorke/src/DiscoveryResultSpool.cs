/*
 * Stages discovery results in one SQLite file under a fixed root, keeping for each (work hash,
 * attempt) a checkpointed stream of JSON packets, an optional seal, a delivery checkpoint bound to
 * one lease, and at most one terminal receipt, either a reconciled completion or a retained
 * failure. Every public operation runs through InTransaction, which serializes callers on one
 * semaphore, opens or reuses one cached connection, and commits only when the operation finishes
 * and the token is still live. Each stored blob sits beside a SHA-256 column and is re-hashed,
 * re-parsed and re-checked against the contract types on every read, so any mismatch surfaces as
 * InvalidDataException. Space is limited twice: a usage row counts reserved bytes against the
 * maximum, and max_page_count caps the file, with SQLite's full error mapped to IOException. The
 * schema is built up in steps tracked by user_version, 0 through 4, when the connection first
 * opens.
 */
using Talletix.Enterprise.DiscoveryProcessing;
using Talletix.Semantics.Execution;
using Talletix.Semantics.WorkspaceRevisions;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text.Json;

namespace Talletix.Enterprise.DiscoveryWorker;

public class DiscoveryResultSpool : IDiscoveryResultSink, IDisposable
{
    /// <summary>
    /// One GiB (1,073,741,824 bytes), which gives a max_page_count of 262,144 pages of 4,096 bytes.
    /// </summary>
    public const long DefaultMaximumBytes = 1024L * 1024L * 1024L;
    /// <summary>
    /// 528,384 bytes, the same bound as the CHECK on packets.packet, so a packet that serializes
    /// within this limit also passes the column constraint.
    /// </summary>
    public const int MaximumPacketBytes = 512 * 1024 + 4 * 1024;
    /// <summary>
    /// PageBytes must match the page_size that Open sets and verifies; StreamReservationBytes
    /// bounds every serialized checkpoint and seal and matches the 2048-byte CHECKs on the streams
    /// and delivery columns.
    /// </summary>
    const int PageBytes = 4096, StreamReservationBytes = 2048;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; MaxDepth limits nesting
    /// while parsing stored blobs.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 24 };
    readonly IDiscoveryResultStorage _storage;
    readonly string _root, _database;
    readonly long _maximumBytes;
    /// <summary>
    /// Admits one operation at a time, because every transaction shares the single cached
    /// connection.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Created lazily by Open on first use and reused afterwards, until Dispose.
    /// </summary>
    SqliteConnection? _connection;
    bool _disposed;
    /// <summary>
    /// Returns the stored completion receipt for the request, or null when none exists yet, after
    /// checking that the request matches the local sealed stream.
    /// </summary>
    public Task<EnterpriseDiscoveryCompletionReceipt?> ReadCompletionAsync(EnterpriseDiscoveryCompletionRequest request, CancellationToken token = default)
    {
        // Round-trips the request through the transport format so the checks below use a canonical
        // copy of it.
        request = FreezeCompletion(request);
        return InTransaction(async (connection, transaction) =>
        { await RequireCompletionSource(connection, transaction, request, token); return await ReadCompletion(connection, transaction, request, token); }, token);
    }
    /// <summary>
    /// Stores a reconciled completion receipt once per (work, attempt); repeating the call with an
    /// identical receipt returns the stored one, and a different receipt throws.
    /// </summary>
    public Task<EnterpriseDiscoveryCompletionReceipt> RetainCompletionAsync(EnterpriseDiscoveryCompletionRequest request, EnterpriseDiscoveryCompletionReceipt receipt, CancellationToken token = default)
    {
        request = FreezeCompletion(request);
        // The receipt must be reconciled and match the frozen request before any database work
        // starts.
        if (receipt?.Reconciled != true || !receipt.Matches(request)) throw Invalid();
        var bytes = EnterpriseDiscoveryResultTransport.WriteCompletionReceipt(receipt);
        return InTransaction(async (connection, transaction) =>
        {
            var local = await RequireCompletionSource(connection, transaction, request, token);
            // A completion needs an existing delivery row for this lease and must not coexist with
            // a retained failure; the triggers created at schema version 4 enforce the same
            // exclusion at insert time.
            if (await ReadDelivery(connection, transaction, DeliveryAuthority(request.Lease), local, token) is null ||
                await TerminalExists(connection, transaction, "retained_failures", local, token)) throw Invalid();
            var existing = await ReadCompletion(connection, transaction, request, token);
            // Idempotent replay: an equal receipt returns what is stored; any other receipt for
            // the same key is a conflict.
            if (existing is not null) return existing == receipt ? existing : throw Invalid();
            // Reserves the receipt size plus one page; for a 700-byte receipt, 4,796 bytes are
            // added to usage.
            if (!await Reserve(connection, transaction, bytes.Length + PageBytes, token)) throw Capacity();
            await Execute(connection, transaction,
                "INSERT INTO completions(work_sha,attempt,receipt,receipt_sha) VALUES($1,$2,$3,$4);",
                token, local.WorkInputSha256, local.AttemptNumber, bytes,
                WorkspaceRevisionHash.Sha256(bytes));
            return receipt;
        }, token);
    }
    /// <summary>
    /// Serializes and re-reads the request, yielding a copy in canonical form; a request that the
    /// transport cannot read back throws InvalidDataException.
    /// </summary>
    static EnterpriseDiscoveryCompletionRequest FreezeCompletion(
        EnterpriseDiscoveryCompletionRequest request) =>
        EnterpriseDiscoveryResultTransport.TryReadCompletionRequest(
            EnterpriseDiscoveryResultTransport.WriteCompletionRequest(request), out var frozen)
            ? frozen
            : throw Invalid();
    /// <summary>
    /// Loads the local checkpoint for the request's work hash and attempt and insists that it is
    /// sealed with the request's seal hash and record count.
    /// </summary>
    static async Task<EnterpriseDiscoveryResultCheckpoint> RequireCompletionSource(SqliteConnection connection,
        SqliteTransaction transaction, EnterpriseDiscoveryCompletionRequest request, CancellationToken token)
    {
        var work = EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(request.Work);
        var local = await ReadCheckpoint(connection, transaction, work, request.AttemptNumber, token) ?? throw Invalid();
        // The record count is formatted through the transfer contract's Decimal so it can be
        // compared with the request's form of the count.
        if (local.SealSha256 != request.SealSha256 || EnterpriseDiscoveryTransferContract.Decimal(local.RecordCount) != request.RecordCount) throw Invalid();
        // The result is discarded: ReadDelivery is called for its checks, which throw on a lease
        // mismatch or a delivery checkpoint that is not a prefix of the local stream, while a
        // missing delivery row passes here.
        await ReadDelivery(connection, transaction, DeliveryAuthority(request.Lease), local, token);
        return local;
    }
    /// <summary>
    /// Reads the completion row for the request's key; the join requires a delivery row, and the
    /// subquery counts retained failures for the same key.
    /// </summary>
    static async Task<EnterpriseDiscoveryCompletionReceipt?> ReadCompletion(SqliteConnection connection,
        SqliteTransaction transaction, EnterpriseDiscoveryCompletionRequest request, CancellationToken token)
    {
        EnterpriseDiscoveryCompletionReceipt? receipt = null;
        await using var command = Command(connection, transaction, "SELECT c.receipt,c.receipt_sha,(SELECT count(*) FROM retained_failures f WHERE f.work_sha=c.work_sha AND f.attempt=c.attempt) FROM completions c JOIN delivery d USING(work_sha,attempt) WHERE c.work_sha=$1 AND c.attempt=$2;",
            EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(request.Work), request.AttemptNumber);
        await using var reader = await command.ExecuteReaderAsync(token);
        if (await reader.ReadAsync(token))
        {
            var bytes = reader.GetFieldValue<byte[]>(0);
            // Rejects the row if a retained failure also exists, the hash differs, the bytes do
            // not parse, the receipt is not reconciled or not for this request, or re-serializing
            // it does not yield exactly the stored bytes.
            if (reader.GetInt64(2) != 0 ||
                WorkspaceRevisionHash.Sha256(bytes) != reader.GetString(1) ||
                !EnterpriseDiscoveryResultTransport.TryReadCompletionReceipt(bytes, out var stored) ||
                stored?.Reconciled != true ||
                !stored.Matches(request) ||
                !EnterpriseDiscoveryResultTransport.WriteCompletionReceipt(stored).AsSpan().SequenceEqual(bytes))
                throw Invalid();
            receipt = stored;
        }
        return receipt;
    }
    /// <summary>
    /// Migrates schema version 2 to 3 by adding the completions table, keyed like delivery and
    /// referencing it; versions 3 and 4 pass through unchanged and any other version throws.
    /// </summary>
    static async Task InitializeCompletionStorage(SqliteConnection connection, CancellationToken token)
    {
        await using var transaction = connection.BeginTransaction(false);
        var version = await Scalar(connection, transaction, "PRAGMA user_version;", token);
        if (version is 2)
            await Execute(connection, transaction, """
CREATE TABLE completions(work_sha TEXT NOT NULL,attempt INTEGER NOT NULL,
  receipt BLOB NOT NULL CHECK(length(receipt) BETWEEN 1 AND 16384),
  receipt_sha TEXT NOT NULL CHECK(length(receipt_sha)=64),PRIMARY KEY(work_sha,attempt),
  FOREIGN KEY(work_sha,attempt) REFERENCES delivery(work_sha,attempt)) WITHOUT ROWID;
PRAGMA user_version=3;
""", token);
        else if (version is not (3 or 4)) throw Invalid();
        await transaction.CommitAsync(token);
    }

    /// <summary>
    /// Only validates arguments and computes paths; the database is opened on the first operation.
    /// </summary>
    public DiscoveryResultSpool(string root, IDiscoveryResultStorage storage, long maximumBytes = DefaultMaximumBytes)
    {
        ArgumentNullException.ThrowIfNull(storage);
        _storage = storage;
        // The root must be fully qualified, so the database path never depends on the current
        // directory.
        if (!Path.IsPathFullyQualified(root)) throw Invalid();
        if (maximumBytes < 1024L * 1024L || maximumBytes / PageBytes > uint.MaxValue - 1L)
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        _root = Path.GetFullPath(root);
        _database = Path.Combine(_root, "discovery-results.sqlite");
        _maximumBytes = maximumBytes;
    }

    /// <summary>
    /// Creates the stream for (work, attempt) with the contract's initial checkpoint, or returns
    /// the existing checkpoint unchanged if the stream already exists.
    /// </summary>
    public Task<EnterpriseDiscoveryResultCheckpoint> BeginAsync(EnterpriseDiscoverySchemaValidator schema, int attempt, CancellationToken token = default)
    {
        var initial = EnterpriseDiscoveryResultContract.Begin(schema.WorkInputSha256, attempt);
        return InTransaction(async (connection, transaction) =>
        {
            var existing = await ReadCheckpoint(connection, transaction, initial.WorkInputSha256, attempt, token);
            if (existing is not null) return existing;
            // Reserves 2,048 bytes for the checkpoint that later updates overwrite in place.
            if (!await Reserve(connection, transaction, StreamReservationBytes, token)) throw Capacity();
            var bytes = Serialize(initial, StreamReservationBytes);
            await Execute(connection, transaction, "INSERT INTO streams(work_sha,attempt,checkpoint,checkpoint_sha) VALUES($1,$2,$3,$4);",
                token, initial.WorkInputSha256, attempt, bytes, WorkspaceRevisionHash.Sha256(bytes));
            return initial;
        }, token);
    }

    /// <summary>
    /// Validates and stores one batch, then advances the stream checkpoint in the same transaction;
    /// replays and contract rejections are returned without writing.
    /// </summary>
    public Task<EnterpriseDiscoveryResultTransition> AppendAsync(EnterpriseDiscoverySchemaValidator schema,
        EnterpriseDiscoveryResultBatch batch, CancellationToken token = default)
    {
        // Rebuilds the batch from its fields and requires the recomputed hash to equal the one
        // supplied.
        batch = Normalize(batch);
        if (batch.WorkInputSha256 != schema.WorkInputSha256) throw Invalid();
        // Every record is checked against the schema as canonical JSON bytes; the first failure
        // returns a rejected transition and no transaction is opened.
        foreach (var record in batch.Records)
            if (!schema.ValidateRecord(EnterpriseDocumentJson.CanonicalBytes(record)))
                return Task.FromResult(Rejected("discovery-result-schema-invalid"));
        // Serialized before taking the gate; a packet over 528,384 bytes throws
        // InvalidDataException here.
        var packet = Serialize(batch, MaximumPacketBytes);
        return InTransaction(async (connection, transaction) =>
        {
            var current = await ReadCheckpoint(connection, transaction, batch.WorkInputSha256, batch.AttemptNumber, token) ?? throw Invalid();
            // The receipt already stored for this sequence, if any, lets the contract tell a
            // replay from a conflict.
            var stored = await ReadReceipt(connection, transaction, batch.WorkInputSha256, batch.AttemptNumber, batch.Sequence, token);
            var outcome = EnterpriseDiscoveryResultContract.Append(current, batch, stored);
            // Rejections and idempotent replays leave the database untouched.
            if (!outcome.Accepted || outcome.IdempotentReplay) return outcome;
            var receiptBytes = Serialize(outcome.Receipt, 1024);
            // Reserves packet, receipt and 256 bytes of overhead; a 100,000-byte packet with a
            // 300-byte receipt needs 100,556 bytes of headroom. Lack of space is returned as a
            // rejection code rather than thrown.
            if (!await Reserve(connection, transaction, packet.Length + receiptBytes.Length + 256, token))
                return Rejected("discovery-result-spool-capacity");
            await Execute(connection, transaction, "INSERT INTO packets(work_sha,attempt,sequence,packet,receipt) VALUES($1,$2,$3,$4,$5);",
                token, batch.WorkInputSha256, batch.AttemptNumber, batch.Sequence, packet, receiptBytes);
            // Passing null writes NULL into the seal column alongside the new checkpoint.
            await WriteCheckpoint(connection, transaction, outcome.Checkpoint, null, token);
            return outcome;
        }, token);
    }

    /// <summary>
    /// Seals the stream once the schema accepts the final record count, storing the seal bytes
    /// beside the sealed checkpoint.
    /// </summary>
    public Task<EnterpriseDiscoveryResultTransition> SealAsync(EnterpriseDiscoverySchemaValidator schema,
        EnterpriseDiscoveryResultSeal seal, CancellationToken token = default)
    {
        if (seal.WorkInputSha256 != schema.WorkInputSha256) throw Invalid();
        if (!schema.ValidateCompleteCount(seal.RecordCount))
            return Task.FromResult(Rejected("discovery-result-schema-count"));
        // Serialized up front against the same 2,048-byte bound as the seal column.
        var bytes = Serialize(seal, StreamReservationBytes);
        return InTransaction(async (connection, transaction) =>
        {
            var head = await ReadCheckpoint(connection, transaction, seal.WorkInputSha256, seal.AttemptNumber, token) ?? throw Invalid();
            var outcome = EnterpriseDiscoveryResultContract.Seal(head, seal);
            // Only a new, accepted seal is written; a replay returns the transition as is.
            if (outcome.Accepted && !outcome.IdempotentReplay)
                await WriteCheckpoint(connection, transaction, outcome.Checkpoint, bytes, token);
            return outcome;
        }, token);
    }

    public Task<EnterpriseDiscoveryResultCheckpoint?> ReadCheckpointAsync(string workSha256, int attempt, CancellationToken token = default)
    {
        // The result is discarded; the call applies whatever argument checks Begin performs before
        // the gate is taken.
        EnterpriseDiscoveryResultContract.Begin(workSha256, attempt);
        return InTransaction((connection, transaction) => ReadCheckpoint(connection, transaction, workSha256, attempt, token), token);
    }

    /// <summary>
    /// Returns the stored batch at a sequence, or null when the stream is missing or the sequence
    /// has not been written yet.
    /// </summary>
    public Task<EnterpriseDiscoveryResultBatch?> ReadBatchAsync(string workSha256, int attempt, long sequence, CancellationToken token = default)
    {
        EnterpriseDiscoveryResultContract.Begin(workSha256, attempt);
        if (sequence < 0) throw Invalid();
        return InTransaction<EnterpriseDiscoveryResultBatch?>(async (connection, transaction) =>
        {
            var head = await ReadCheckpoint(connection, transaction, workSha256, attempt, token);
            if (head is null || sequence >= head.NextSequence) return null;
            await using var command = Command(connection, transaction, "SELECT packet,receipt FROM packets WHERE work_sha=$1 AND attempt=$2 AND sequence=$3;", workSha256, attempt, sequence);
            await using var reader = await command.ExecuteReaderAsync(token);
            // A sequence below NextSequence must have a row; a gap means the spool is
            // inconsistent.
            if (!await reader.ReadAsync(token)) throw Invalid();
            var batch = Normalize(Deserialize<EnterpriseDiscoveryResultBatch>(reader.GetFieldValue<byte[]>(0), MaximumPacketBytes));
            var receipt = Deserialize<EnterpriseDiscoveryResultReceipt>(reader.GetFieldValue<byte[]>(1), 1024);
            // The batch must replay idempotently against the head, and the last batch must also
            // end the chain: with NextSequence 3 and RecordCount 250, batch 2 starting at ordinal
            // 200 must hold 50 records and carry the head hash.
            if (batch.WorkInputSha256 != workSha256 || batch.AttemptNumber != attempt || batch.Sequence != sequence ||
                !EnterpriseDiscoveryResultContract.Append(head, batch, receipt).IdempotentReplay ||
                sequence == head.NextSequence - 1 &&
                (batch.Sha256 != head.HeadSha256 || checked(batch.FirstRecordOrdinal + batch.Records.Count) != head.RecordCount))
                throw Invalid();
            return batch;
        }, token);
    }

    /// <summary>
    /// True while the usage counter leaves room for one more stream and a page (default budget: at
    /// most 1,073,735,680 bytes used) and the file has two spare pages (at most 262,142 pages).
    /// </summary>
    public Task<bool> HasAdmissionCapacityAsync(CancellationToken token = default) =>
        InTransaction(async (connection, transaction) =>
            await Scalar(connection, transaction, "SELECT bytes FROM usage WHERE id=1;", token) <= _maximumBytes - StreamReservationBytes - PageBytes &&
            await Scalar(connection, transaction, "PRAGMA page_count;", token) * PageBytes <= _maximumBytes - 2 * PageBytes, token);

    /// <summary>
    /// Runs the operation in one immediate-free, deferred transaction on the shared connection;
    /// disposing the transaction without commit rolls back every write the operation made.
    /// </summary>
    async Task<T> InTransaction<T>(Func<SqliteConnection, SqliteTransaction, Task<T>> operation, CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            var connection = await Open(token);
            await using var transaction = connection.BeginTransaction(false);
            var result = await operation(connection, transaction);
            // A cancellation that lands after the operation finishes still throws before commit,
            // so nothing is written.
            token.ThrowIfCancellationRequested();
            await transaction.CommitAsync(token);
            return result;
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 13) { throw Capacity(); }
        catch (SqliteException) { throw Invalid(); }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Returns the cached connection, or opens, configures and migrates a new one and caches it
    /// only when every step succeeds.
    /// </summary>
    async Task<SqliteConnection> Open(CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Once a connection is cached, the database file must still exist both before and after
        // the storage is asked to prepare the location.
        if (_connection is not null && !File.Exists(_database)) throw Invalid();
        _storage.PrepareDatabase(_root, _database);
        if (_connection is not null)
        {
            if (!File.Exists(_database)) throw Invalid();
            return _connection;
        }
        // ReadWrite mode does not create the file; pooling is off so the file handle belongs only
        // to this instance, and foreign keys are enabled for the schema's references.
        var builder = new SqliteConnectionStringBuilder { DataSource = _database, Mode = SqliteOpenMode.ReadWrite, Pooling = false, ForeignKeys = true, DefaultTimeout = 15 };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            await connection.OpenAsync(token);
            // page_size takes effect only before the file has content, so an existing file with
            // another page size fails the check that follows; WAL with FULL sync makes each commit
            // durable.
            await Execute(connection, null, "PRAGMA page_size=4096; PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA wal_autocheckpoint=64; PRAGMA journal_size_limit=1048576;", token);
            if (await Scalar(connection, null, "PRAGMA page_size;", token) != PageBytes) throw Invalid();
            var pages = _maximumBytes / PageBytes;
            // Caps the file at maximumBytes / 4096 pages so growth past the budget fails with
            // SQLITE_FULL.
            await Execute(connection, null, "PRAGMA max_page_count=" + pages.ToString(CultureInfo.InvariantCulture) + ";", token);
            // A file already larger than the new cap is refused instead of being opened over
            // budget.
            if (await Scalar(connection, null, "PRAGMA page_count;", token) > pages) throw Capacity();
            // user_version is read again inside the transaction, so the empty-database setup only
            // runs if still at version 0.
            if (await Scalar(connection, null, "PRAGMA user_version;", token) is 0)
            {
                await using var transaction = connection.BeginTransaction(false);
                if (await Scalar(connection, transaction, "PRAGMA user_version;", token) is 0)
                {
                    // A version-0 file that already has tables is not a fresh database and is
                    // refused.
                    if (await Scalar(connection, transaction, "SELECT count(*) FROM sqlite_schema WHERE type='table';", token) != 0) throw Invalid();
                    // Version 1 schema: a single-row usage counter starting at zero, streams
                    // holding one checkpoint and optional seal per (work, attempt), and packets
                    // keyed by sequence within a stream.
                    await Execute(connection, transaction, """
CREATE TABLE usage(id INTEGER PRIMARY KEY CHECK(id=1),bytes INTEGER NOT NULL CHECK(bytes>=0));
INSERT INTO usage VALUES(1,0);
CREATE TABLE streams(work_sha TEXT NOT NULL CHECK(length(work_sha)=64),attempt INTEGER NOT NULL CHECK(attempt>0),
  checkpoint BLOB NOT NULL CHECK(length(checkpoint) BETWEEN 1 AND 2048),checkpoint_sha TEXT NOT NULL CHECK(length(checkpoint_sha)=64),
  seal BLOB NULL CHECK(seal IS NULL OR length(seal) BETWEEN 1 AND 2048),PRIMARY KEY(work_sha,attempt)) WITHOUT ROWID;
CREATE TABLE packets(work_sha TEXT NOT NULL,attempt INTEGER NOT NULL,sequence INTEGER NOT NULL CHECK(sequence>=0),
  packet BLOB NOT NULL CHECK(length(packet) BETWEEN 1 AND 528384),receipt BLOB NOT NULL CHECK(length(receipt) BETWEEN 1 AND 1024),
  PRIMARY KEY(work_sha,attempt,sequence),FOREIGN KEY(work_sha,attempt) REFERENCES streams(work_sha,attempt)) WITHOUT ROWID;
PRAGMA user_version=1;
""", token);
                }
                else if (await Scalar(connection, transaction, "PRAGMA user_version;", token) is not (1 or 2 or 3 or 4)) throw Invalid();
                await transaction.CommitAsync(token);
            }
            else if (await Scalar(connection, null, "PRAGMA user_version;", token) is not (1 or 2 or 3 or 4)) throw Invalid();
            // The three migrations run in order, each in its own transaction, so a file at any
            // version from 1 to 4 reaches version 4.
            await InitializeDeliveryStorage(connection, token);
            await InitializeCompletionStorage(connection, token);
            await InitializeRetainedFailureStorage(connection, token);
            // The usage row must exist with a non-negative count before the connection is cached.
            if (await Scalar(connection, null, "SELECT count(*) FROM usage WHERE id=1 AND bytes>=0;", token) != 1) throw Invalid();
            _connection = connection;
            return connection;
        }
        catch
        {
            // On any failure the new connection is disposed and the error rethrown, leaving
            // _connection unset so the next call retries.
            await connection.DisposeAsync(); throw;
        }
    }
    /// <summary>
    /// Adds bytes to usage only if the total stays within the maximum; returns false without
    /// changing anything otherwise. With a 1,048,576 budget and 1,047,000 used, reserving 2,048
    /// fails because 1,047,000 exceeds 1,046,528.
    /// </summary>
    async Task<bool> Reserve(SqliteConnection connection, SqliteTransaction transaction, int bytes, CancellationToken token)
    {
        await using var command = Command(connection, transaction, "UPDATE usage SET bytes=bytes+$1 WHERE id=1 AND bytes<=$2;", bytes, _maximumBytes - bytes);
        return await command.ExecuteNonQueryAsync(token) is 1;
    }
    static async Task<EnterpriseDiscoveryResultCheckpoint?> ReadCheckpoint(SqliteConnection connection,
        SqliteTransaction transaction, string work, int attempt, CancellationToken token)
    {
        // Reads a stream's checkpoint, its hash and its seal column; null means the stream was
        // never begun.
        await using var command = Command(connection, transaction, "SELECT checkpoint,checkpoint_sha,seal FROM streams WHERE work_sha=$1 AND attempt=$2;", work, attempt);
        await using var reader = await command.ExecuteReaderAsync(token);
        if (!await reader.ReadAsync(token)) return null;
        var checkpointBytes = reader.GetFieldValue<byte[]>(0);
        var checkpoint = Deserialize<EnterpriseDiscoveryResultCheckpoint>(checkpointBytes, StreamReservationBytes);
        // The stored checkpoint must hash to its recorded value, be valid under the contract and
        // belong to the requested work and attempt.
        if (WorkspaceRevisionHash.Sha256(checkpointBytes) != reader.GetString(1) ||
            !EnterpriseDiscoveryResultContract.IsValid(checkpoint) || checkpoint.WorkInputSha256 != work || checkpoint.AttemptNumber != attempt) throw Invalid();
        // The seal column must be present exactly when the checkpoint carries a seal hash, and a
        // stored seal must replay idempotently against it.
        if (checkpoint.SealSha256 is null)
        {
            if (!reader.IsDBNull(2)) throw Invalid();
        }
        else
        {
            if (reader.IsDBNull(2)) throw Invalid();
            var seal = Deserialize<EnterpriseDiscoveryResultSeal>(reader.GetFieldValue<byte[]>(2), StreamReservationBytes);
            if (!EnterpriseDiscoveryResultContract.Seal(checkpoint, seal).IdempotentReplay) throw Invalid();
        }
        return checkpoint;
    }
    /// <summary>
    /// Reads the packet and receipt at one sequence and returns the receipt only if it is exactly
    /// what the stored batch implies.
    /// </summary>
    static async Task<EnterpriseDiscoveryResultReceipt?> ReadReceipt(SqliteConnection connection,
        SqliteTransaction transaction, string work, int attempt, long sequence, CancellationToken token)
    {
        await using var command = Command(connection, transaction, "SELECT packet,receipt FROM packets WHERE work_sha=$1 AND attempt=$2 AND sequence=$3;", work, attempt, sequence);
        await using var reader = await command.ExecuteReaderAsync(token);
        if (!await reader.ReadAsync(token)) return null;
        var batch = Normalize(Deserialize<EnterpriseDiscoveryResultBatch>(reader.GetFieldValue<byte[]>(0), MaximumPacketBytes));
        var receipt = Deserialize<EnterpriseDiscoveryResultReceipt>(reader.GetFieldValue<byte[]>(1), 1024);
        if (batch.WorkInputSha256 != work || batch.AttemptNumber != attempt || batch.Sequence != sequence ||
            receipt != new EnterpriseDiscoveryResultReceipt(work, attempt, sequence, batch.FirstRecordOrdinal, batch.Records.Count, batch.Sha256))
            throw Invalid();
        return receipt;
    }
    /// <summary>
    /// Overwrites a stream's checkpoint, its hash and the seal column together.
    /// </summary>
    static async Task WriteCheckpoint(SqliteConnection connection, SqliteTransaction transaction,
        EnterpriseDiscoveryResultCheckpoint checkpoint, byte[]? seal, CancellationToken token)
    {
        var bytes = Serialize(checkpoint, StreamReservationBytes);
        await Execute(connection, transaction, "UPDATE streams SET checkpoint=$1,checkpoint_sha=$2,seal=$3 WHERE work_sha=$4 AND attempt=$5;",
            token, bytes, WorkspaceRevisionHash.Sha256(bytes), seal ?? (object)DBNull.Value, checkpoint.WorkInputSha256, checkpoint.AttemptNumber);
    }
    /// <summary>
    /// Rebuilds a batch through the contract from its own starting position and records, returning
    /// the rebuilt copy only if its hash equals the supplied hash.
    /// </summary>
    static EnterpriseDiscoveryResultBatch Normalize(EnterpriseDiscoveryResultBatch value)
    {
        try
        {
            var normalized = EnterpriseDiscoveryResultContract.CreateBatch(new EnterpriseDiscoveryResultCheckpoint(
                value.WorkInputSha256, value.AttemptNumber, value.Sequence, value.FirstRecordOrdinal, value.PreviousSha256, null),
                value.Records);
            return normalized.Sha256 == value.Sha256 ? normalized : throw Invalid();
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or JsonException or WorkspaceRevisionContractException or NullReferenceException)
        { throw Invalid(); }
    }
    /// <summary>
    /// Serializes to UTF-8 JSON and throws if the result exceeds the caller's bound.
    /// </summary>
    static byte[] Serialize<T>(T value, int maximum) { var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json); return bytes.Length <= maximum ? bytes : throw Invalid(); }
    /// <summary>
    /// Rejects empty or oversized input before parsing; a JSON null or malformed JSON becomes
    /// InvalidDataException.
    /// </summary>
    static T Deserialize<T>(byte[] bytes, int maximum) { if (bytes.Length < 1 || bytes.Length > maximum) throw Invalid(); try { return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw Invalid(); } catch (JsonException) { throw Invalid(); } }
    /// <summary>
    /// Binds values positionally as $1, $2 and so on, in the order given.
    /// </summary>
    static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string sql, params object[] values)
    {
        var command = connection.CreateCommand(); command.Transaction = transaction; command.CommandText = sql;
        for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("$" + (i + 1), values[i]);
        return command;
    }
    static async Task Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql, CancellationToken token, params object[] values)
    { await using var command = Command(connection, transaction, sql, values); await command.ExecuteNonQueryAsync(token); }
    /// <summary>
    /// A null scalar converts to 0, which is what Open relies on when reading a fresh user_version.
    /// </summary>
    static async Task<long> Scalar(SqliteConnection connection, SqliteTransaction? transaction, string sql, CancellationToken token)
    { await using var command = Command(connection, transaction, sql); return Convert.ToInt64(await command.ExecuteScalarAsync(token), CultureInfo.InvariantCulture); }
    /// <summary>
    /// A transition with neither acceptance nor replay, carrying only the code.
    /// </summary>
    static EnterpriseDiscoveryResultTransition Rejected(string code) => new(false, false, code, null, null);
    static InvalidDataException Invalid() => new("Discovery result staging is invalid; execution remains suspended.");
    static IOException Capacity() => new("Discovery result staging has reached its disk budget; retained results were preserved.");
    /// <summary>
    /// Marks the instance disposed so Open throws, then releases the connection and the gate.
    /// </summary>
    public void Dispose() { _disposed = true; _connection?.Dispose(); _gate.Dispose(); }

    /// <summary>
    /// Returns the stored seal for a sealed stream, or null when the stream is missing or unsealed.
    /// </summary>
    public Task<EnterpriseDiscoveryResultSeal?> ReadSealAsync(string workSha256, int attempt, CancellationToken token = default)
    {
        EnterpriseDiscoveryResultContract.Begin(workSha256, attempt);
        return InTransaction(async (connection, transaction) =>
        {
            var head = await ReadCheckpoint(connection, transaction, workSha256, attempt, token);
            if (head?.SealSha256 is null) return null;
            await using var command = Command(connection, transaction, "SELECT seal FROM streams WHERE work_sha=$1 AND attempt=$2;", workSha256, attempt);
            // A sealed checkpoint with no seal bytes throws rather than returning null.
            var seal = Deserialize<EnterpriseDiscoveryResultSeal>(await command.ExecuteScalarAsync(token) as byte[] ?? throw Invalid(), StreamReservationBytes);
            if (!EnterpriseDiscoveryResultContract.Seal(head, seal).IdempotentReplay) throw Invalid();
            return seal;
        }, token);
    }

    /// <summary>
    /// Binds delivery of a stream to one lease; a repeat call with the same lease returns the
    /// current delivery checkpoint, while a different lease makes ReadDelivery throw.
    /// </summary>
    public Task<EnterpriseDiscoveryResultCheckpoint> BeginDeliveryAsync(EnterpriseLeaseAuthorizationRequest lease,
        string workSha256, int attempt, CancellationToken token = default)
    {
        var initial = EnterpriseDiscoveryResultContract.Begin(workSha256, attempt);
        var authority = DeliveryAuthority(lease);
        return InTransaction(async (connection, transaction) =>
        {
            // Delivery requires the local stream to exist already.
            var local = await ReadCheckpoint(connection, transaction, workSha256, attempt, token) ?? throw Invalid();
            var existing = await ReadDelivery(connection, transaction, authority, local, token);
            if (existing is not null) return existing;
            // Reserves one page for the delivery row, whose checkpoint starts at the contract's
            // initial state rather than the local head.
            if (!await Reserve(connection, transaction, PageBytes, token)) throw Capacity();
            var bytes = Serialize(initial, StreamReservationBytes);
            await Execute(connection, transaction, "INSERT INTO delivery(work_sha,attempt,authority_sha,checkpoint,checkpoint_sha) VALUES($1,$2,$3,$4,$5);",
                token, workSha256, attempt, authority, bytes, WorkspaceRevisionHash.Sha256(bytes));
            return initial;
        }, token);
    }

    /// <summary>
    /// Throws unless an observed checkpoint is a prefix of the local stream, is not behind the
    /// delivery checkpoint, and equals the local checkpoint once delivery is sealed.
    /// </summary>
    public Task ValidateDeliveryCheckpointAsync(EnterpriseLeaseAuthorizationRequest lease,
        EnterpriseDiscoveryResultCheckpoint observed, CancellationToken token = default)
    {
        if (!EnterpriseDiscoveryResultContract.IsValid(observed)) throw Invalid();
        var authority = DeliveryAuthority(lease);
        return InTransaction(async (connection, transaction) =>
        {
            var local = await ReadCheckpoint(connection, transaction, observed.WorkInputSha256, observed.AttemptNumber, token) ?? throw Invalid();
            var checkpoint = await ReadDelivery(connection, transaction, authority, local, token) ?? throw Invalid();
            await VerifyLocalPrefix(connection, transaction, observed, local, token);
            if (observed.NextSequence < checkpoint.NextSequence || observed.RecordCount < checkpoint.RecordCount ||
                checkpoint.SealSha256 is not null && observed != local) throw Invalid();
            return true;
        }, token);
    }

    /// <summary>
    /// Advances the delivery checkpoint after an accepted submission, either by one batch or by the
    /// seal, and returns the new checkpoint.
    /// </summary>
    public Task<EnterpriseDiscoveryResultCheckpoint> AcknowledgeDeliveryAsync(EnterpriseDiscoveryResultSubmission request,
        EnterpriseDiscoveryResultAcceptance response, CancellationToken token = default)
    {
        // The submission is round-tripped through the transport for a canonical copy, and the
        // response must match it and be accepted.
        if (!EnterpriseDiscoveryResultTransport.TryReadSubmission(EnterpriseDiscoveryResultTransport.WriteSubmission(request), out request) ||
            !response.Matches(request) ||
            !response.Accepted) throw Invalid();
        var work = EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(request.Work);
        var authority = DeliveryAuthority(request.Lease);
        return InTransaction(async (connection, transaction) =>
        {
            var local = await ReadCheckpoint(connection, transaction, work, request.AttemptNumber, token) ?? throw Invalid();
            var current = await ReadDelivery(connection, transaction, authority, local, token) ?? throw Invalid();
            // The checkpoint the response reports must itself be a prefix of the local stream.
            await VerifyLocalPrefix(connection, transaction, response.Checkpoint, local, token);
            EnterpriseDiscoveryResultTransition next;
            if (request.Batch is { } batch)
            {
                // The stored receipt for the batch's sequence must equal the receipt in the
                // response.
                var stored = await ReadReceipt(connection, transaction, work, request.AttemptNumber, batch.Sequence, token) ?? throw Invalid();
                if (stored != response.Receipt) throw Invalid();
                // A sequence already behind the delivery checkpoint is passed with its stored
                // receipt so it can replay; a new sequence gets null and must extend the delivery
                // chain.
                next = EnterpriseDiscoveryResultContract.Append(current, batch,
                    batch.Sequence < current.NextSequence ? stored : null);
            }
            else
            {
                // A seal acknowledgement requires the local stream to be sealed and the response
                // to report exactly the local checkpoint.
                if (local.SealSha256 is null || response.Checkpoint != local) throw Invalid();
                next = EnterpriseDiscoveryResultContract.Seal(current, request.Seal);
            }
            if (!next.Accepted) throw Invalid();
            // The advanced delivery checkpoint may never run ahead of the local stream.
            await VerifyLocalPrefix(connection, transaction, next.Checkpoint, local, token);
            var bytes = Serialize(next.Checkpoint, StreamReservationBytes);
            await Execute(connection, transaction, "UPDATE delivery SET checkpoint=$1,checkpoint_sha=$2 WHERE work_sha=$3 AND attempt=$4 AND authority_sha=$5;",
                token, bytes, WorkspaceRevisionHash.Sha256(bytes), work, request.AttemptNumber, authority);
            return next.Checkpoint;
        }, token);
    }

    /// <summary>
    /// Derives a digest from a fixed domain string and the lease's tenant, node, lease id and
    /// token; a null lease or any validation error throws.
    /// </summary>
    static string DeliveryAuthority(EnterpriseLeaseAuthorizationRequest lease)
    {
        if (lease?.Validate().Count != 0) throw Invalid();
        return WorkspaceRevisionWorkInputDigest.Compute(
            "talletix.discovery-delivery.v1", lease.TenantId, lease.NodeId, lease.LeaseId, lease.LeaseToken);
    }
    /// <summary>
    /// Loads the delivery checkpoint for the local stream's key, or null if none; a row bound to a
    /// different authority or with a bad hash throws.
    /// </summary>
    static async Task<EnterpriseDiscoveryResultCheckpoint?> ReadDelivery(SqliteConnection connection,
        SqliteTransaction transaction, string authority, EnterpriseDiscoveryResultCheckpoint local, CancellationToken token)
    {
        EnterpriseDiscoveryResultCheckpoint checkpoint;
        await using (var command = Command(connection, transaction, "SELECT authority_sha,checkpoint,checkpoint_sha FROM delivery WHERE work_sha=$1 AND attempt=$2;", local.WorkInputSha256, local.AttemptNumber))
        await using (var reader = await command.ExecuteReaderAsync(token))
        {
            if (!await reader.ReadAsync(token)) return null;
            var bytes = reader.GetFieldValue<byte[]>(1);
            if (reader.GetString(0) != authority || WorkspaceRevisionHash.Sha256(bytes) != reader.GetString(2))
                throw Invalid();
            checkpoint = Deserialize<EnterpriseDiscoveryResultCheckpoint>(bytes, StreamReservationBytes);
        }
        // The stored delivery checkpoint must still be a prefix of the local stream.
        await VerifyLocalPrefix(connection, transaction, checkpoint, local, token);
        return checkpoint;
    }
    /// <summary>
    /// Checks that prefix lies within local: same work and attempt, no further in sequence or
    /// record count, and sealed only if identical to local.
    /// </summary>
    static async Task VerifyLocalPrefix(SqliteConnection connection, SqliteTransaction transaction,
        EnterpriseDiscoveryResultCheckpoint prefix, EnterpriseDiscoveryResultCheckpoint local, CancellationToken token)
    {
        if (!EnterpriseDiscoveryResultContract.IsValid(prefix) || prefix.WorkInputSha256 != local.WorkInputSha256 ||
            prefix.AttemptNumber != local.AttemptNumber || prefix.NextSequence > local.NextSequence ||
            prefix.RecordCount > local.RecordCount || prefix.SealSha256 is not null && prefix != local) throw Invalid();
        // An empty prefix has no last batch to compare.
        if (prefix.NextSequence is 0) return;
        // The prefix's head must be the hash of the stored batch just before NextSequence, ending
        // at its RecordCount; the checked sum throws OverflowException on overflow.
        var receipt = await ReadReceipt(connection, transaction, local.WorkInputSha256, local.AttemptNumber, prefix.NextSequence - 1, token) ?? throw Invalid();
        if (receipt.Sha256 != prefix.HeadSha256 ||
            checked(receipt.FirstRecordOrdinal + receipt.RecordCount) != prefix.RecordCount) throw Invalid();
    }
    /// <summary>
    /// Migrates schema version 1 to 2 by adding the delivery table, one row per stream with the
    /// authority digest; later versions pass and any other throws.
    /// </summary>
    static async Task InitializeDeliveryStorage(SqliteConnection connection, CancellationToken token)
    {
        await using var transaction = connection.BeginTransaction(false);
        var version = await Scalar(connection, transaction, "PRAGMA user_version;", token);
        if (version is 1)
            await Execute(connection, transaction, """
CREATE TABLE delivery(work_sha TEXT NOT NULL,attempt INTEGER NOT NULL,
  authority_sha TEXT NOT NULL CHECK(length(authority_sha)=64),
  checkpoint BLOB NOT NULL CHECK(length(checkpoint) BETWEEN 1 AND 2048),
  checkpoint_sha TEXT NOT NULL CHECK(length(checkpoint_sha)=64),PRIMARY KEY(work_sha,attempt),
  FOREIGN KEY(work_sha,attempt) REFERENCES streams(work_sha,attempt)) WITHOUT ROWID;
PRAGMA user_version=2;
""", token);
        else if (version is not (2 or 3 or 4)) throw Invalid();
        await transaction.CommitAsync(token);
    }

    /// <summary>
    /// Returns the stored retained-failure receipt for the request, or null, after the same
    /// sealed-source checks as completions.
    /// </summary>
    public Task<EnterpriseDiscoveryRetainedFailureReceipt?> ReadRetainedFailureAsync(
        EnterpriseDiscoveryCompletionRequest request, CancellationToken token = default)
    {
        request = FreezeCompletion(request);
        return InTransaction(async (connection, transaction) =>
        {
            var local = await RequireCompletionSource(connection, transaction, request, token);
            return await ReadRetainedFailure(connection, transaction, request, local, token);
        }, token);
    }
    /// <summary>
    /// Stores a retained-failure receipt once per (work, attempt), with the same idempotent replay
    /// rules as RetainCompletionAsync.
    /// </summary>
    public Task<EnterpriseDiscoveryRetainedFailureReceipt> RetainRetainedFailureAsync(
        EnterpriseDiscoveryCompletionRequest request,
        EnterpriseDiscoveryRetainedFailureReceipt receipt, CancellationToken token = default)
    {
        request = FreezeCompletion(request);
        if (receipt?.Matches(request) != true) throw Invalid();
        var bytes = EnterpriseDiscoveryResultTransport.WriteRetainedFailureReceipt(receipt);
        return InTransaction(async (connection, transaction) =>
        {
            var local = await RequireCompletionSource(connection, transaction, request, token);
            // Refused when no delivery row exists for this lease or a completion is already
            // stored.
            var terminal = await ReadDelivery(connection, transaction, DeliveryAuthority(request.Lease), local, token) is null ||
                await TerminalExists(connection, transaction, "completions", local, token);
            if (terminal) throw Invalid();
            var existing = await ReadRetainedFailure(connection, transaction, request, local, token);
            if (existing is not null) return existing == receipt ? existing : throw Invalid();
            // Reserves the receipt length plus one page before inserting.
            if (!await Reserve(connection, transaction, bytes.Length + PageBytes, token)) throw Capacity();
            await Execute(connection, transaction,
                "INSERT INTO retained_failures(work_sha,attempt,receipt,receipt_sha) VALUES($1,$2,$3,$4);",
                token, local.WorkInputSha256, local.AttemptNumber, bytes, WorkspaceRevisionHash.Sha256(bytes));
            return receipt;
        }, token);
    }
    /// <summary>
    /// Reads the retained-failure row and accepts it only if its hash, parse, match with the
    /// request and re-serialization to the same bytes all hold.
    /// </summary>
    static async Task<EnterpriseDiscoveryRetainedFailureReceipt?> ReadRetainedFailure(SqliteConnection connection,
        SqliteTransaction transaction, EnterpriseDiscoveryCompletionRequest request,
        EnterpriseDiscoveryResultCheckpoint local, CancellationToken token)
    {
        EnterpriseDiscoveryRetainedFailureReceipt? receipt = null;
        await using var command = Command(connection, transaction,
            "SELECT receipt,receipt_sha FROM retained_failures WHERE work_sha=$1 AND attempt=$2;",
            local.WorkInputSha256, local.AttemptNumber);
        await using var reader = await command.ExecuteReaderAsync(token);
        if (await reader.ReadAsync(token))
        {
            var bytes = reader.GetFieldValue<byte[]>(0);
            if (WorkspaceRevisionHash.Sha256(bytes) != reader.GetString(1) ||
                !EnterpriseDiscoveryResultTransport.TryReadRetainedFailureReceipt(bytes, out var stored) ||
                stored?.Matches(request) != true ||
                !EnterpriseDiscoveryResultTransport.WriteRetainedFailureReceipt(stored).AsSpan().SequenceEqual(bytes))
                throw Invalid();
            receipt = stored;
        }
        return receipt;
    }
    /// <summary>
    /// Reports whether a terminal row exists for the stream in the named table.
    /// </summary>
    static async Task<bool> TerminalExists(SqliteConnection connection,
        SqliteTransaction transaction, string table, EnterpriseDiscoveryResultCheckpoint local,
        CancellationToken token)
    {
        // Only these two names are accepted, because the table name is spliced into the SQL text.
        if (table is not ("retained_failures" or "completions")) throw Invalid();
        await using var command = Command(connection, transaction, "SELECT count(*) FROM " + table + " WHERE work_sha=$1 AND attempt=$2;", local.WorkInputSha256, local.AttemptNumber);
        return (long)await command.ExecuteScalarAsync(token)! != 0;
    }
    /// <summary>
    /// Migrates schema version 3 to 4 by adding retained_failures and two triggers that abort an
    /// insert into either terminal table when the other already holds the same key.
    /// </summary>
    static async Task InitializeRetainedFailureStorage(SqliteConnection connection, CancellationToken token)
    {
        await using var transaction = connection.BeginTransaction(false);
        var version = await Scalar(connection, transaction, "PRAGMA user_version;", token);
        if (version is 3)
            await Execute(connection, transaction, """
CREATE TABLE retained_failures(work_sha TEXT NOT NULL,attempt INTEGER NOT NULL,
  receipt BLOB NOT NULL CHECK(length(receipt) BETWEEN 1 AND 16384),
  receipt_sha TEXT NOT NULL CHECK(length(receipt_sha)=64),PRIMARY KEY(work_sha,attempt),
  FOREIGN KEY(work_sha,attempt) REFERENCES delivery(work_sha,attempt)) WITHOUT ROWID;
CREATE TRIGGER retained_failure_excludes_completion BEFORE INSERT ON retained_failures
  WHEN EXISTS(SELECT 1 FROM completions WHERE work_sha=NEW.work_sha AND attempt=NEW.attempt)
  BEGIN SELECT RAISE(ABORT,'terminal receipt conflict'); END;
CREATE TRIGGER completion_excludes_retained_failure BEFORE INSERT ON completions
  WHEN EXISTS(SELECT 1 FROM retained_failures WHERE work_sha=NEW.work_sha AND attempt=NEW.attempt)
  BEGIN SELECT RAISE(ABORT,'terminal receipt conflict'); END;
PRAGMA user_version=4;
""", token);
        else if (version is not 4) throw Invalid();
        await transaction.CommitAsync(token);
    }
}
