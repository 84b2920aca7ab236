/*
 * Works out which operations history to keep and which to delete, and deletes it only when apply
 * is true; otherwise it is a dry run that returns the same counts. The history covers documents,
 * extractor stats, certification batches, monitoring findings, campaigns and observations. Each
 * kind gets a keep set built from the policy limits, and everything outside that set is marked for
 * deletion. Some stages feed later ones: run ids kept in the document stage decide which run
 * documents and terminal batches survive, and findings decide which campaigns and observations
 * survive. The batch upsert and lookup use the same certification batch table, and every method
 * locks on the repository instance.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Talletix.Data;

public sealed partial class OperationsRepository : IOperationsRepository, IDisposable
{
    /// <summary>Deletes old comparable history while retaining comparison baselines and recent failures.</summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public OperationsRetentionResult CompactHistory(OperationsRetentionPolicy policy, bool apply)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // Every count must be at least 1 and the failure window must be positive. A limit of 0
        // would make each Take(0) keep nothing, and the whole category would be wiped.
        if (policy.RoutineResultsPerIdentity < 1
            || policy.ComparableCoverageResultsPerIdentity < 1
            || policy.FailuresPerIdentity < 1
            || policy.FailureWindow <= TimeSpan.Zero
            || policy.RunDocumentsPerCollection < 1
            || policy.TerminalCertificationBatches < 1
            || policy.MonitoringObservationsPerTarget < 1
            || policy.TerminalMonitoringCampaigns < 1
            || policy.DismissedMonitoringFindingsPerTarget < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(policy), "Operations retention bounds must be positive.");
        }
        // The current time is read once, so the failure cutoff, the idempotency cutoff and the
        // returned timestamp all agree.
        var now = DateTimeOffset.UtcNow;
        var failureCutoff = now - policy.FailureWindow;
        // Pinned (collection, key) pairs start off the keep set, and their count goes into the
        // result.
        var pins = ReadRetentionPins();
        var documents = ReadRetentionDocuments();
        var keepDocuments = new HashSet<(string Collection, string Key)>(pins);
        // Documents in the latest collections, malformed documents, and non-run documents with no
        // identity are always kept, because they cannot be grouped by identity below.
        foreach (var document in documents.Where(item => IsLatestCollection(item.Collection) || item.Malformed || item.Identity is null && !IsRunCollection(item.Collection)))
        {
            keepDocuments.Add((document.Collection, document.Key));
        }
        // Result documents are grouped per (collection, identity), and three rules add to one keep
        // set. With routine 3 and comparable 2, if the two newest comparable-coverage results are
        // older than the three newest results overall, five documents are kept for that identity.
        foreach (var identityGroup in documents
            .Where(item => IsResultCollection(item.Collection) && !item.Malformed && item.Identity is not null)
            .GroupBy(item => (item.Collection, item.Identity!)))
        {
            foreach (var document in identityGroup.OrderByDescending(item => item.UpdatedAt).Take(policy.RoutineResultsPerIdentity))
            {
                keepDocuments.Add((document.Collection, document.Key));
            }
            foreach (var document in identityGroup.Where(item => item.ComparableCoverage)
                .OrderByDescending(item => item.UpdatedAt)
                .Take(policy.ComparableCoverageResultsPerIdentity))
            {
                keepDocuments.Add((document.Collection, document.Key));
            }
            // Failures count only if updated at or after the cutoff, and then only the newest
            // FailuresPerIdentity of them.
            foreach (var document in identityGroup.Where(item => item.Failure && item.UpdatedAt >= failureCutoff)
                .OrderByDescending(item => item.UpdatedAt)
                .Take(policy.FailuresPerIdentity))
            {
                keepDocuments.Add((document.Collection, document.Key));
            }
        }
        // Pipeline idempotency reservations that are still inside their retention window are kept.
        var idempotencyCutoff = now - PipelineExecutionIdempotencyPolicy.Retention;
        foreach (var reservation in documents.Where(item => IsUnexpiredPipelineIdempotencyReservation(item, idempotencyCutoff)))
        {
            keepDocuments.Add((reservation.Collection, reservation.Key));
        }
        // Run ids are gathered from everything kept so far, compared without regard to case. Keep
        // rules added after this point do not add run ids, so this step must come after the
        // document rules above.
        var retainedRunIds = documents
            .Where(item => keepDocuments.Contains((item.Collection, item.Key)))
            .Select(item => item.RunId)
            .Where(runId => !string.IsNullOrWhiteSpace(runId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Per run collection, the newest RunDocumentsPerCollection documents are kept, plus every
        // document whose run id belongs to a kept non-run document.
        foreach (var collectionGroup in documents
            .Where(item => IsRunCollection(item.Collection))
            .GroupBy(item => item.Collection, StringComparer.OrdinalIgnoreCase))
        {
            foreach (var document in collectionGroup.OrderByDescending(item => item.UpdatedAt).Take(policy.RunDocumentsPerCollection))
            {
                keepDocuments.Add((document.Collection, document.Key));
            }
            foreach (var document in collectionGroup.Where(item => item.RunId is not null && retainedRunIds.Contains(item.RunId)))
            {
                keepDocuments.Add((document.Collection, document.Key));
            }
        }
        // Latest-collection documents are left out again here, so they can never be deleted.
        var documentsToDelete = documents
            .Where(item => !IsLatestCollection(item.Collection) && !keepDocuments.Contains((item.Collection, item.Key)))
            .Select(item => (item.Collection, item.Key))
            .ToArray();

        var stats = ReadAllStats();
        var keepStats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Stats use the same three rules as result documents, grouped by extractor id and ordered
        // by ObservedAt.
        foreach (var group in stats.GroupBy(item => item.ExtractorId, StringComparer.OrdinalIgnoreCase))
        {
            foreach (var item in group.OrderByDescending(row => row.ObservedAt).Take(policy.RoutineResultsPerIdentity))
            {
                keepStats.Add(item.StatId);
            }
            foreach (var item in group.Where(IsComparableCoverage)
                .OrderByDescending(row => row.ObservedAt)
                .Take(policy.ComparableCoverageResultsPerIdentity))
            {
                keepStats.Add(item.StatId);
            }
            foreach (var item in group.Where(row => IsFailure(row.Status, row.HealthState) && row.ObservedAt >= failureCutoff)
                .OrderByDescending(row => row.ObservedAt)
                .Take(policy.FailuresPerIdentity))
            {
                keepStats.Add(item.StatId);
            }
        }
        var statsToDelete = stats.Where(item => !keepStats.Contains(item.StatId)).Select(item => item.StatId).ToArray();
        var batches = ReadAllCertificationBatches();
        // Batches that are not in a terminal state are always kept. Terminal batches are kept if
        // their run id was retained above, and the newest TerminalCertificationBatches terminal
        // batches are added as well.
        var keepBatchIds = batches
            .Where(item => !IsTerminalBatchState(item.State) || retainedRunIds.Contains(item.RunId))
            .Select(item => item.RunId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var batch in batches.Where(item => IsTerminalBatchState(item.State))
            .OrderByDescending(item => item.UpdatedAt)
            .Take(policy.TerminalCertificationBatches))
        {
            keepBatchIds.Add(batch.RunId);
        }
        var batchIdsToDelete = batches.Where(item => !keepBatchIds.Contains(item.RunId)).Select(item => item.RunId).ToArray();
        // Child work items are counted before any delete, so the result reports them even in a dry
        // run.
        var deletedChildRows = CountCertificationWorkItems(batchIdsToDelete);

        var observations = ReadAllMonitoringObservations();
        var findings = ReadAllMonitoringFindings();
        // Every finding that is not "dismissed" is kept. Dismissed findings are trimmed per target
        // to the newest by LastObservedAt.
        var keepFindingIds = findings.Where(item => !string.Equals(item.State, "dismissed", StringComparison.OrdinalIgnoreCase))
            .Select(item => item.FindingId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var targetGroup in findings.Where(item => string.Equals(item.State, "dismissed", StringComparison.OrdinalIgnoreCase))
            .GroupBy(item => item.TargetId, StringComparer.OrdinalIgnoreCase))
        {
            foreach (var finding in targetGroup.OrderByDescending(item => item.LastObservedAt).Take(policy.DismissedMonitoringFindingsPerTarget))
            {
                keepFindingIds.Add(finding.FindingId);
            }
        }
        var findingIdsToDelete = findings.Where(item => !keepFindingIds.Contains(item.FindingId))
            .Select(item => item.FindingId)
            .ToArray();
        // Observations referenced by kept findings must survive. Observations referenced by
        // findings that are not dismissed also keep their campaigns alive further down.
        var retainedFindingObservationIds = findings.Where(item => keepFindingIds.Contains(item.FindingId))
            .Select(item => item.ObservationId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unresolvedFindingObservationIds = findings.Where(item => !string.Equals(item.State, "dismissed", StringComparison.OrdinalIgnoreCase))
            .Select(item => item.ObservationId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var campaigns = ReadAllMonitoringCampaigns();
        // Non-terminal campaigns are always kept. Terminal ones are kept up to the policy count,
        // and campaigns with an idempotency key updated inside the idempotency window are also
        // kept.
        var keepMonitoringCampaignIds = campaigns.Where(item => !MonitoringCampaignStates.IsTerminal(item.State))
            .Select(item => item.CampaignId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var campaign in campaigns.Where(item => MonitoringCampaignStates.IsTerminal(item.State))
            .OrderByDescending(item => item.UpdatedAt)
            .Take(policy.TerminalMonitoringCampaigns))
        {
            keepMonitoringCampaignIds.Add(campaign.CampaignId);
        }
        foreach (var campaign in campaigns.Where(item => item.IdempotencyKey is not null && item.UpdatedAt >= idempotencyCutoff))
        {
            keepMonitoringCampaignIds.Add(campaign.CampaignId);
        }
        // A campaign is kept if an observation behind a finding that is not dismissed points at
        // it. Blank campaign ids are skipped.
        foreach (var campaignId in observations.Where(item => unresolvedFindingObservationIds.Contains(item.ObservationId))
            .Select(item => item.CampaignId)
            .Where(item => !string.IsNullOrWhiteSpace(item)))
        {
            keepMonitoringCampaignIds.Add(campaignId!);
        }
        var monitoringCampaignIdsToDelete = campaigns.Where(item => !keepMonitoringCampaignIds.Contains(item.CampaignId))
            .Select(item => item.CampaignId)
            .ToArray();
        // Work items of the campaigns to be deleted are counted here for the result, the same way
        // as batch child rows.
        var deletedMonitoringCampaignChildRows = CountMonitoringCampaignWorkItems(monitoringCampaignIdsToDelete);
        // The observation keep set starts from the latest observation ids. Campaigns are decided
        // before this point because every kept campaign pins all of its observations.
        var keepObservationIds = ReadLatestMonitoringObservationIds();
        foreach (var observationId in retainedFindingObservationIds) keepObservationIds.Add(observationId);
        foreach (var observation in observations.Where(item => item.CampaignId is not null && keepMonitoringCampaignIds.Contains(item.CampaignId!)))
        {
            keepObservationIds.Add(observation.ObservationId);
        }
        // Per target, the newest MonitoringObservationsPerTarget observations and the newest
        // recent failures are kept. FailuresPerIdentity and the shared cutoff are reused here.
        foreach (var targetGroup in observations.GroupBy(item => item.TargetId, StringComparer.OrdinalIgnoreCase))
        {
            foreach (var observation in targetGroup.OrderByDescending(item => item.ObservedAt).Take(policy.MonitoringObservationsPerTarget))
            {
                keepObservationIds.Add(observation.ObservationId);
            }
            foreach (var observation in targetGroup.Where(item => IsMonitoringFailure(item) && item.ObservedAt >= failureCutoff)
                .OrderByDescending(item => item.ObservedAt)
                .Take(policy.FailuresPerIdentity))
            {
                keepObservationIds.Add(observation.ObservationId);
            }
        }
        var observationIdsToDelete = observations.Where(item => !keepObservationIds.Contains(item.ObservationId)).Select(item => item.ObservationId).ToArray();

        // Only this branch changes stored data. Every keep decision above is read-only.
        if (apply)
        {
            ApplyRetentionDeletes(
                documentsToDelete,
                statsToDelete,
                batchIdsToDelete,
                observationIdsToDelete,
                monitoringCampaignIdsToDelete,
                findingIdsToDelete);
        }
        // The counts describe the planned deletions whether or not apply was set, so a dry run and
        // a real run report the same numbers.
        return new OperationsRetentionResult(
            apply,
            now,
            documentsToDelete.Length,
            statsToDelete.Length,
            batchIdsToDelete.Length,
            deletedChildRows,
            pins.Count,
            observationIdsToDelete.Length,
            monitoringCampaignIdsToDelete.Length,
            deletedMonitoringCampaignChildRows,
            findingIdsToDelete.Length);
    }

    /// <summary>Creates or replaces a persisted certification batch (upsert keyed by run id).</summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void UpsertCertificationBatch(ExtractorCertificationBatchUpsert input)
    {
        // Timestamps are written with the round-trip "o" format, the same form used for StartedAt
        // and FinishedAt.
        var now = DateTimeOffset.UtcNow.ToString("o");
        // A conflict on run_id updates the row in place. created_at is not in the update list, so
        // the first insert time is kept, while updated_at moves to the new now.
        using var command = _db.CreateCommand("""
            INSERT INTO extractor_certification_batches (
                run_id, state, plan_json, input_json, inputs_json, provenance_json,
                cancellation_requested, started_at, finished_at, created_at, updated_at)
            VALUES (
                @runId, @state, @planJson, @inputJson, @inputsJson, @provenanceJson,
                @cancellationRequested, @startedAt, @finishedAt, @now, @now)
            ON CONFLICT(run_id) DO UPDATE SET
                state = excluded.state,
                plan_json = excluded.plan_json,
                input_json = excluded.input_json,
                inputs_json = excluded.inputs_json,
                provenance_json = excluded.provenance_json,
                cancellation_requested = excluded.cancellation_requested,
                started_at = excluded.started_at,
                finished_at = excluded.finished_at,
                updated_at = excluded.updated_at
            """);
        // RunId, State, PlanJson and ProvenanceJson go through Require. Both input JSON fields are
        // trimmed with TrimToNull and, like FinishedAt, passed through DbValue.
        command.Parameters.AddWithValue("@runId", Require(input.RunId, nameof(input.RunId)));
        command.Parameters.AddWithValue("@state", Require(input.State, nameof(input.State)));
        command.Parameters.AddWithValue("@planJson", Require(input.PlanJson, nameof(input.PlanJson)));
        command.Parameters.AddWithValue("@inputJson", DbValue(TrimToNull(input.InputJson)));
        command.Parameters.AddWithValue("@inputsJson", DbValue(TrimToNull(input.InputsJson)));
        command.Parameters.AddWithValue("@provenanceJson", Require(input.ProvenanceJson, nameof(input.ProvenanceJson)));
        // The cancellation flag is stored as the integer 1 or 0.
        command.Parameters.AddWithValue("@cancellationRequested", input.CancellationRequested ? 1 : 0);
        command.Parameters.AddWithValue("@startedAt", input.StartedAt.ToString("o"));
        command.Parameters.AddWithValue("@finishedAt", DbValue(input.FinishedAt?.ToString("o")));
        command.Parameters.AddWithValue("@now", now);
        command.ExecuteNonQuery();
    }

    /// <summary>Reads a certification batch by run id, or <c>null</c>.</summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public ExtractorCertificationBatchRecord? GetCertificationBatch(string runId)
    {
        // run_id is the conflict target of the upsert, so the lookup reads only the first row.
        // With no row it returns null.
        using var command = _db.CreateCommand("SELECT * FROM extractor_certification_batches WHERE run_id = @runId");
        command.Parameters.AddWithValue("@runId", Require(runId, nameof(runId)));
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadCertificationBatch(reader) : null;
    }
}
