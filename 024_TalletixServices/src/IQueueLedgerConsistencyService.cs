/*
 * Declares consistency reporting, recovery candidate listing, and two release operations: for
 * running items backed by a pending queue and for expired running items. All four take a nullable
 * request.
 */
namespace Talletix.Services;

public interface IQueueLedgerConsistencyService
{
    QueueLedgerConsistencyReport GetReport(QueueLedgerConsistencyRequest? request);
    QueueLedgerRecoveryCandidateSet GetRecoveryCandidates(QueueLedgerConsistencyRequest? request);
    QueueLedgerReleaseResult ReleaseRunningItemsBackedByPendingQueue(QueueLedgerConsistencyRequest? request);
    QueueLedgerReleaseResult ReleaseExpiredRunningItems(QueueLedgerConsistencyRequest? request);
}
