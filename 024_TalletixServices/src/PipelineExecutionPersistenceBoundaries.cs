/*
 * String constants naming the persistence steps of a pipeline handoff: the handoff is prepared,
 * then ledger items, queue items and ledger events are written.
 */
namespace Talletix.Services;

public static class PipelineExecutionPersistenceBoundaries
{
    public const string HandoffPrepared = "handoff.prepared";
    public const string LedgerItemWritten = "handoff.ledger-item-written";
    public const string QueueItemWritten = "handoff.queue-item-written";
    public const string LedgerEventWritten = "handoff.ledger-event-written";
}
