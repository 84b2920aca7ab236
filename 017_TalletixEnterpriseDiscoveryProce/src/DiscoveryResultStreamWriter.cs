/*
 * Buffers validated discovery records and appends them to a sink in bounded batches, then seals
 * the stream. Each sink reply is checked against a checkpoint that the result contract computes
 * locally. Any mismatch, or any invalid record, marks the writer finished, so later calls throw.
 * Call CreateAsync first, then AppendAsync any number of times, with optional FlushAsync calls,
 * then FinishAsync once.
 */
using System.Text.Json;
using Talletix.Semantics.Execution;

namespace Talletix.Enterprise.DiscoveryProcessing;

/// <summary>
/// Sole bounded writer for a variable-cardinality discovery result stream.
/// Callers cannot observe, replace, or issue sequence numbers or chain hashes; only
/// the schema-validated sink append is durable progress.
/// </summary>
public sealed class DiscoveryResultStreamWriter
{
    /// <summary>
    /// A batch is flushed before it would exceed either limit: 128 records or 512 KiB of canonical
    /// bytes.
    /// </summary>
    private const int MaxBufferedRecords = 128;
    private const int MaxBufferedBytes = 512 * 1024;
    private readonly IDiscoveryResultSink _spool;
    private readonly EnterpriseDiscoverySchemaValidator _schema;
    private readonly string _extractorId;
    private readonly List<JsonElement> _pending = [];
    private EnterpriseDiscoveryResultCheckpoint _checkpoint;
    /// <summary>
    /// Counts two framing bytes plus one separator byte between records. For example, records of
    /// 100 and 50 bytes give 2 + 100 + 50 + 1 = 153.
    /// </summary>
    private int _pendingBytes = 2;
    private bool _finished;

    /// <summary>
    /// Combines the records already appended to the sink with the ones still buffered, and throws
    /// on overflow.
    /// </summary>
    public long RecordCount => checked(_checkpoint.RecordCount + _pending.Count);
    private DiscoveryResultStreamWriter(IDiscoveryResultSink spool,
        EnterpriseDiscoverySchemaValidator schema, string extractorId,
        EnterpriseDiscoveryResultCheckpoint checkpoint)
    { _spool = spool; _schema = schema; _extractorId = extractorId; _checkpoint = checkpoint; }

    public static async Task<DiscoveryResultStreamWriter> CreateAsync(IDiscoveryResultSink spool,
        EnterpriseDiscoverySchemaValidator schema, EnterpriseDiscoveryWorkBinding work, int attempt,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (!schema.ValidateInput(work)) throw Invalid();
        var checkpoint = await spool.BeginAsync(schema, attempt, token);
        // The sink's opening checkpoint must equal the contract's own Begin value for this input
        // hash and attempt.
        if (checkpoint != EnterpriseDiscoveryResultContract.Begin(schema.WorkInputSha256, attempt)) throw Invalid();
        return new DiscoveryResultStreamWriter(spool, schema, work.ExtractorId, checkpoint);
    }

    public async Task AppendAsync(ReadOnlyMemory<byte> recordBytes, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // A bad record also stops the writer, so the stream cannot continue past a rejected
        // record.
        if (_finished || !EnterpriseDiscoveryResultContract.TryReadRecord(recordBytes, out var record)
            || !_schema.ValidateRecord(recordBytes)) { _finished = true; throw Invalid(); }
        var bytes = EnterpriseDocumentJson.CanonicalBytes(record);
        if (_pending.Count == MaxBufferedRecords || _pendingBytes + bytes.Length + (_pending.Count == 0 ? 0 : 1) > MaxBufferedBytes)
            await FlushAsync(token);
        _pendingBytes = checked(_pendingBytes + bytes.Length + (_pending.Count == 0 ? 0 : 1));
        _pending.Add(record);
    }

    public async Task<EnterpriseDiscoveryResultTransition> FinishAsync(ReadOnlyMemory<byte> originalHeader,
        bool sourceObserved, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (_finished) throw Invalid();
        var outcome = EnterpriseDiscoveryInvocationProjector.Project(_extractorId, RecordCount, sourceObserved, originalHeader);
        // An incomplete outcome or an invalid count returns a rejection without flushing, so
        // buffered records never reach the sink.
        if (!outcome.Complete || !_schema.ValidateCompleteCount(RecordCount))
        {
            _finished = true;
            return new EnterpriseDiscoveryResultTransition(false, false,
                outcome.FailureCode ?? "discovery-result-schema-count", null, null);
        }
        // The seal must describe a checkpoint that includes every buffered record.
        await FlushAsync(token);
        var seal = new EnterpriseDiscoveryResultSeal(_checkpoint.WorkInputSha256, _checkpoint.AttemptNumber,
            _checkpoint.NextSequence, _checkpoint.RecordCount, _checkpoint.HeadSha256, outcome.Traversal);
        var expected = EnterpriseDiscoveryResultContract.Seal(_checkpoint, seal);
        var transition = await _spool.SealAsync(_schema, seal, token);
        if (transition.Accepted)
        {
            _finished = true;
            // An accepted seal must match the locally expected checkpoint and carry no failure
            // code and no receipt.
            if (!expected.Accepted || transition.FailureCode is not null || transition.Checkpoint != expected.Checkpoint || transition.Receipt is not null)
                throw Invalid();
            _checkpoint = transition.Checkpoint!;
        }
        else if (string.IsNullOrWhiteSpace(transition.FailureCode) || transition.IdempotentReplay || transition.Checkpoint is not null || transition.Receipt is not null)
        { _finished = true; throw Invalid(); }
        return transition;
    }

    public async Task FlushAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (_finished) throw Invalid();
        if (_pending.Count == 0) return;
        var batch = EnterpriseDiscoveryResultContract.CreateBatch(_checkpoint, _pending);
        // Computes the expected checkpoint and receipt before the sink call, so the sink's reply
        // can be compared with them field by field.
        var expected = EnterpriseDiscoveryResultContract.Append(_checkpoint, batch, null);
        var transition = await _spool.AppendAsync(_schema, batch, token);
        if (!transition.Accepted || !expected.Accepted || transition.FailureCode is not null
            || transition.Checkpoint != expected.Checkpoint || transition.Receipt != expected.Receipt)
        { _finished = true; throw Invalid(); }
        _checkpoint = transition.Checkpoint!;
        _pending.Clear();
        _pendingBytes = 2;
    }

    private static InvalidDataException Invalid() =>
        new("The full discovery result stream could not advance safely.");
}
