/*
 * Stores and reads two groups of state in SQLite through the shared _db: extractor certification
 * batches with their per-extractor work items, and monitoring observations, campaigns and a
 * per-target pointer to the latest observation. Every public method is marked Synchronized, so
 * calls on one instance run one at a time under that instance's lock. Writes are upserts keyed by
 * their ids; updates rewrite the listed columns but never created_at. Paged reads run a COUNT
 * query, then a LIMIT/OFFSET query, and report whether rows remain past the page.
 * UpsertMonitoringObservation is the only multi-statement write: inside one transaction it reads
 * the target's pointer, computes the failure streak, saves the observation and moves the pointer
 * forward in observed time only, and GetLatestMonitoringObservation, GetMonitoringLatest and
 * QueryMonitoringLatest join that pointer back to the saved observation row.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Talletix.Data;

/// <summary>Persists extraction certification and saved monitoring state.</summary>
public sealed partial class OperationsRepository : IOperationsRepository, IDisposable
{
    /// <inheritdoc />
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public IReadOnlyList<ExtractorCertificationBatchRecord> ListResumableCertificationBatches(int take)
    {
        // Selects batches still in queued, running or cancelling state, oldest started_at first,
        // with run_id breaking ties so batches that started together come back in a stable order.
        using var command = _db.CreateCommand(
            """
            SELECT * FROM extractor_certification_batches
            WHERE state IN ('queued', 'running', 'cancelling')
            ORDER BY started_at ASC, run_id ASC
            LIMIT @take
            """);
        // The requested count is forced into 1..MaxTake, so a take of 0 or a negative value still
        // returns at most one batch rather than none.
        command.Parameters.AddWithValue("@take", Math.Clamp(take, 1, MaxTake));
        var rows = new List<ExtractorCertificationBatchRecord>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            rows.Add(ReadCertificationBatch(reader));
        return rows;
    }

    /// <inheritdoc />
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void UpsertCertificationWorkItem(ExtractorCertificationWorkItemUpsert input)
    {
        // One timestamp serves both created_at and updated_at on insert; on conflict only
        // updated_at takes it, because created_at is absent from the SET list and so keeps the
        // first write's time.
        var now = DateTimeOffset.UtcNow.ToString("o");
        using var command = _db.CreateCommand(
            """
            INSERT INTO extractor_certification_work_items (
                run_id, extractor_id, ordinal, execution_family, state, attempt,
                plan_item_json, status_json, material_json, task_id, tab_id,
                started_at, finished_at, created_at, updated_at)
            VALUES (
                @runId, @extractorId, @ordinal, @executionFamily, @state, @attempt,
                @planItemJson, @statusJson, @materialJson, @taskId, @tabId,
                @startedAt, @finishedAt, @now, @now)
            ON CONFLICT(run_id, extractor_id) DO UPDATE SET
                ordinal = excluded.ordinal,
                execution_family = excluded.execution_family,
                state = excluded.state,
                attempt = excluded.attempt,
                plan_item_json = excluded.plan_item_json,
                status_json = excluded.status_json,
                material_json = excluded.material_json,
                task_id = excluded.task_id,
                tab_id = excluded.tab_id,
                started_at = excluded.started_at,
                finished_at = excluded.finished_at,
                updated_at = excluded.updated_at
            """);
        // The pair (run_id, extractor_id) is the conflict key, so each extractor has at most one
        // work item per run and a second upsert overwrites the first.
        command.Parameters.AddWithValue("@runId", Require(input.RunId, nameof(input.RunId)));
        command.Parameters.AddWithValue("@extractorId", Require(input.ExtractorId, nameof(input.ExtractorId)));
        // Negative ordinals and attempts are stored as 0; for example an Ordinal of -3 is saved as
        // 0 and then sorts with the first items in ListCertificationWorkItems.
        command.Parameters.AddWithValue("@ordinal", Math.Max(0, input.Ordinal));
        command.Parameters.AddWithValue("@executionFamily", Require(input.ExecutionFamily, nameof(input.ExecutionFamily)));
        command.Parameters.AddWithValue("@state", Require(input.State, nameof(input.State)));
        command.Parameters.AddWithValue("@attempt", Math.Max(0, input.Attempt));
        command.Parameters.AddWithValue("@planItemJson", Require(input.PlanItemJson, nameof(input.PlanItemJson)));
        command.Parameters.AddWithValue("@statusJson", Require(input.StatusJson, nameof(input.StatusJson)));
        // Optional text goes through TrimToNull and DbValue before binding, while required fields
        // go through Require.
        command.Parameters.AddWithValue("@materialJson", DbValue(TrimToNull(input.MaterialJson)));
        command.Parameters.AddWithValue("@taskId", DbValue(TrimToNull(input.TaskId)));
        command.Parameters.AddWithValue("@tabId", DbValue(TrimToNull(input.TabId)));
        // Timestamps are stored as round-trip "o" strings, or as the DbValue form of null when
        // absent; each upsert rewrites them, so passing null clears an earlier value.
        command.Parameters.AddWithValue("@startedAt", DbValue(input.StartedAt?.ToString("o")));
        command.Parameters.AddWithValue("@finishedAt", DbValue(input.FinishedAt?.ToString("o")));
        command.Parameters.AddWithValue("@now", now);
        command.ExecuteNonQuery();
    }

    /// <inheritdoc />
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public ExtractorCertificationWorkItemRecord? GetCertificationWorkItem(string runId, string extractorId)
    {
        using var command = _db.CreateCommand(
            """
            SELECT * FROM extractor_certification_work_items
            WHERE run_id = @runId AND extractor_id = @extractorId
            """);
        command.Parameters.AddWithValue("@runId", Require(runId, nameof(runId)));
        command.Parameters.AddWithValue("@extractorId", Require(extractorId, nameof(extractorId)));
        using var reader = command.ExecuteReader();
        // Only the first row is read; the (run_id, extractor_id) conflict key means at most one
        // can match.
        return reader.Read() ? ReadCertificationWorkItem(reader) : null;
    }

    /// <inheritdoc />
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public ExtractorCertificationWorkItemsPage ListCertificationWorkItems(string runId, int skip, int take)
    {
        // Arguments are normalised once and reused, so the count, the page query and the returned
        // page all use the same skip and take.
        runId = Require(runId, nameof(runId));
        skip = Math.Max(0, skip);
        take = Math.Clamp(take, 1, MaxTake);
        using var countCommand = _db.CreateCommand(
            "SELECT COUNT(*) FROM extractor_certification_work_items WHERE run_id = @runId");
        countCommand.Parameters.AddWithValue("@runId", runId);
        // The total counts every work item of the run, not just the page, and is read in a
        // separate statement before the page query.
        var total = Convert.ToInt32(countCommand.ExecuteScalar());
        using var command = _db.CreateCommand(
            """
            SELECT * FROM extractor_certification_work_items
            WHERE run_id = @runId
            ORDER BY ordinal ASC, extractor_id ASC
            LIMIT @take OFFSET @skip
            """);
        command.Parameters.AddWithValue("@runId", runId);
        command.Parameters.AddWithValue("@skip", skip);
        command.Parameters.AddWithValue("@take", take);
        var rows = new List<ExtractorCertificationWorkItemRecord>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) rows.Add(ReadCertificationWorkItem(reader));
        // HasMore is true while rows lie beyond this page; for example with total 45, skip 40 and
        // take 10 the page holds 5 rows and 40 + 5 < 45 is false.
        return new ExtractorCertificationWorkItemsPage(total, skip, take, skip + rows.Count < total, rows);
    }

    /// <inheritdoc />
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void UpsertMonitoringObservation(MonitoringObservationUpsert input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var now = DateTimeOffset.UtcNow;
        // The observation time falls back from ObservedAt to FinishedAt to StartedAt to the
        // current time; with ObservedAt null, FinishedAt 10:05 and StartedAt 10:00 the observation
        // is filed at 10:05.
        var observedAt = input.ObservedAt ?? input.FinishedAt ?? input.StartedAt ?? now;
        var targetId = Require(input.TargetId, nameof(input.TargetId));
        var observationId = Require(input.ObservationId, nameof(input.ObservationId));
        // The pointer read and both writes below share this transaction, so the failure count is
        // computed from the pointer row as it stood when this upsert began.
        using var transaction = _db.Connection.BeginTransaction();
        // Serialise overlapping writers for a target and preserve the newest
        // observation even if an older scan commits later.
        string? previousObservationId = null;
        DateTimeOffset? previousObservedAt = null;
        var previousFailures = 0;
        using (var latestCommand = _db.CreateCommand(
            "SELECT observation_id, observed_at, consecutive_failures FROM monitoring_latest WHERE target_id = @targetId"))
        {
            // Each command in this method is attached to the transaction so its read and writes
            // commit or roll back together.
            latestCommand.Transaction = transaction;
            latestCommand.Parameters.AddWithValue("@targetId", targetId);
            using var reader = latestCommand.ExecuteReader();
            if (reader.Read())
            {
                previousObservationId = reader.GetString(0);
                // A stored observed_at that does not parse becomes null, which the next step
                // treats as "no previous time", so the new observation wins the C# comparison.
                previousObservedAt = DateTimeOffset.TryParse(reader.GetString(1), out var parsed) ? parsed : null;
                previousFailures = reader.GetInt32(2);
            }
        }

        // An equal time counts as newer, so re-saving the current latest observation, or a second
        // observation with the same time, still refreshes the pointer and the failure count.
        var latestChanged = previousObservedAt is null || observedAt >= previousObservedAt.Value;
        var consecutiveFailures = previousFailures;
        if (latestChanged)
        {
            // A failure extends the streak unless it is the same observation saved again, in which
            // case the count stays put but is at least 1; a success resets it to 0. Example with
            // previous id "a" and count 2: failing "b" gives 3, failing "a" again gives 2, a
            // success gives 0, and an older observation keeps 2.
            consecutiveFailures = IsMonitoringFailure(input)
                ? string.Equals(previousObservationId, observationId, StringComparison.Ordinal)
                    ? Math.Max(1, previousFailures)
                    : previousFailures + 1
                : 0;
        }

        // On conflict the observation keeps its original target_id, target_kind and created_at,
        // since those columns are not in the SET list; every other column is replaced by the new
        // values.
        using (var command = _db.CreateCommand(
            """
            INSERT INTO monitoring_observations (
                observation_id, campaign_id, target_id, target_kind, mode, state, status,
                health_state, fingerprint, previous_fingerprint, source_url, final_url,
                platform, item_count, traversal_complete, signals_json,
                changed_signals_json, evidence_json, policy_json, error_class,
                error_message, started_at, finished_at, observed_at, duration_ms,
                created_at, updated_at)
            VALUES (
                @observationId, @campaignId, @targetId, @targetKind, @mode, @state, @status,
                @healthState, @fingerprint, @previousFingerprint, @sourceUrl, @finalUrl,
                @platform, @itemCount, @traversalComplete, @signalsJson,
                @changedSignalsJson, @evidenceJson, @policyJson, @errorClass,
                @errorMessage, @startedAt, @finishedAt, @observedAt, @durationMs,
                @now, @now)
            ON CONFLICT(observation_id) DO UPDATE SET
                campaign_id = excluded.campaign_id,
                mode = excluded.mode,
                state = excluded.state,
                status = excluded.status,
                health_state = excluded.health_state,
                fingerprint = excluded.fingerprint,
                previous_fingerprint = excluded.previous_fingerprint,
                source_url = excluded.source_url,
                final_url = excluded.final_url,
                platform = excluded.platform,
                item_count = excluded.item_count,
                traversal_complete = excluded.traversal_complete,
                signals_json = excluded.signals_json,
                changed_signals_json = excluded.changed_signals_json,
                evidence_json = excluded.evidence_json,
                policy_json = excluded.policy_json,
                error_class = excluded.error_class,
                error_message = excluded.error_message,
                started_at = excluded.started_at,
                finished_at = excluded.finished_at,
                observed_at = excluded.observed_at,
                duration_ms = excluded.duration_ms,
                updated_at = excluded.updated_at
            """))
        {
            // The observation row is written whether or not it is the newest for its target, so
            // older scans are still kept in history even when they do not move the pointer.
            command.Transaction = transaction;
            command.Parameters.AddWithValue("@observationId", observationId);
            command.Parameters.AddWithValue("@campaignId", DbValue(TrimToNull(input.CampaignId)));
            command.Parameters.AddWithValue("@targetId", targetId);
            command.Parameters.AddWithValue("@targetKind", Require(input.TargetKind, nameof(input.TargetKind)));
            command.Parameters.AddWithValue("@mode", Require(input.Mode, nameof(input.Mode)));
            command.Parameters.AddWithValue("@state", Require(input.State, nameof(input.State)));
            command.Parameters.AddWithValue("@status", DbValue(TrimToNull(input.Status)));
            command.Parameters.AddWithValue("@healthState", DbValue(TrimToNull(input.HealthState)));
            command.Parameters.AddWithValue("@fingerprint", DbValue(TrimToNull(input.Fingerprint)));
            command.Parameters.AddWithValue("@previousFingerprint", DbValue(TrimToNull(input.PreviousFingerprint)));
            command.Parameters.AddWithValue("@sourceUrl", DbValue(TrimToNull(input.SourceUrl)));
            command.Parameters.AddWithValue("@finalUrl", DbValue(TrimToNull(input.FinalUrl)));
            command.Parameters.AddWithValue("@platform", DbValue(TrimToNull(input.Platform)));
            command.Parameters.AddWithValue("@itemCount", DbValue(input.ItemCount));
            // The nullable flag is stored as 1, 0 or the DbValue form of null, keeping "unknown"
            // apart from "false".
            command.Parameters.AddWithValue("@traversalComplete", DbValue(input.TraversalComplete is null ? null : input.TraversalComplete.Value ? 1 : 0));
            // Each JSON field goes through NormalizeJson with its own fallback literal and byte
            // argument: 32 KiB for signals and evidence, 16 KiB for changed signals and policy,
            // with "[]" as the fallback only for the changed-signals list.
            command.Parameters.AddWithValue("@signalsJson", NormalizeJson(input.SignalsJson, "{}", 32 * 1024, nameof(input.SignalsJson)));
            command.Parameters.AddWithValue("@changedSignalsJson", NormalizeJson(input.ChangedSignalsJson, "[]", 16 * 1024, nameof(input.ChangedSignalsJson)));
            command.Parameters.AddWithValue("@evidenceJson", NormalizeJson(input.EvidenceJson, "{}", 32 * 1024, nameof(input.EvidenceJson)));
            command.Parameters.AddWithValue("@policyJson", NormalizeJson(input.PolicyJson, "{}", 16 * 1024, nameof(input.PolicyJson)));
            command.Parameters.AddWithValue("@errorClass", DbValue(TrimToNull(input.ErrorClass)));
            command.Parameters.AddWithValue("@errorMessage", DbValue(TrimToNull(input.ErrorMessage)));
            command.Parameters.AddWithValue("@startedAt", DbValue(input.StartedAt?.ToString("o")));
            command.Parameters.AddWithValue("@finishedAt", DbValue(input.FinishedAt?.ToString("o")));
            // The resolved observedAt is stored, not input.ObservedAt, so the column is filled
            // even when the caller sent no observation time.
            command.Parameters.AddWithValue("@observedAt", observedAt.ToString("o"));
            command.Parameters.AddWithValue("@durationMs", DbValue(input.DurationMs));
            command.Parameters.AddWithValue("@now", now.ToString("o"));
            command.ExecuteNonQuery();
        }

        // The SQL repeats the newer-or-equal test against the stored pointer, comparing the stored
        // text values: when the incoming time is older, observation_id, observed_at and
        // consecutive_failures keep their stored values and only updated_at changes, and MAX keeps
        // the later time.
        using (var command = _db.CreateCommand(
            """
            INSERT INTO monitoring_latest (target_id, observation_id, observed_at, consecutive_failures, updated_at)
            VALUES (@targetId, @observationId, @observedAt, @consecutiveFailures, @now)
            ON CONFLICT(target_id) DO UPDATE SET
                observation_id = CASE WHEN excluded.observed_at >= monitoring_latest.observed_at THEN excluded.observation_id ELSE monitoring_latest.observation_id END,
                observed_at = MAX(monitoring_latest.observed_at, excluded.observed_at),
                consecutive_failures = CASE WHEN excluded.observed_at >= monitoring_latest.observed_at THEN excluded.consecutive_failures ELSE monitoring_latest.consecutive_failures END,
                updated_at = excluded.updated_at
            """))
        {
            command.Transaction = transaction;
            command.Parameters.AddWithValue("@targetId", targetId);
            command.Parameters.AddWithValue("@observationId", observationId);
            command.Parameters.AddWithValue("@observedAt", observedAt.ToString("o"));
            command.Parameters.AddWithValue("@consecutiveFailures", consecutiveFailures);
            command.Parameters.AddWithValue("@now", now.ToString("o"));
            command.ExecuteNonQuery();
        }
        // Nothing is committed until both writes succeed; if either statement throws, the using
        // disposes the transaction uncommitted and neither the observation nor the pointer change
        // is kept.
        transaction.Commit();
    }

    /// <inheritdoc />
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public MonitoringObservationRecord? GetMonitoringObservation(string observationId)
    {
        using var command = _db.CreateCommand(
            "SELECT * FROM monitoring_observations WHERE observation_id = @observationId");
        // Returns null when no observation has this id.
        command.Parameters.AddWithValue("@observationId", Require(observationId, nameof(observationId)));
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadMonitoringObservation(reader) : null;
    }

    /// <inheritdoc />
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public MonitoringObservationRecord? GetLatestMonitoringObservation(string targetId)
    {
        // The inner join returns a row only when the target has a pointer and the observation it
        // names exists; otherwise the method returns null.
        using var command = _db.CreateCommand(
            """
            SELECT observation.*
            FROM monitoring_latest latest
            JOIN monitoring_observations observation ON observation.observation_id = latest.observation_id
            WHERE latest.target_id = @targetId
            """);
        command.Parameters.AddWithValue("@targetId", Require(targetId, nameof(targetId)));
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadMonitoringObservation(reader) : null;
    }

    /// <inheritdoc />
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public MonitoringLatestRecord? GetMonitoringLatest(string targetId)
    {
        // The pointer's columns are aliased with a latest_ prefix because observation.* also has
        // target_id, observation_id, observed_at and updated_at, and the two sets must stay
        // distinguishable in the same row.
        using var command = _db.CreateCommand(
            """
            SELECT latest.target_id AS latest_target_id,
                   latest.observation_id AS latest_observation_id,
                   latest.observed_at AS latest_observed_at,
                   latest.consecutive_failures AS latest_consecutive_failures,
                   latest.updated_at AS latest_updated_at,
                   observation.*
            FROM monitoring_latest latest
            JOIN monitoring_observations observation ON observation.observation_id = latest.observation_id
            WHERE latest.target_id = @targetId
            """);
        // At most one row matches, since target_id is the pointer table's conflict key.
        command.Parameters.AddWithValue("@targetId", Require(targetId, nameof(targetId)));
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadMonitoringLatest(reader) : null;
    }

    /// <inheritdoc />
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public MonitoringLatestPage QueryMonitoringLatest(int skip, int take)
    {
        skip = Math.Max(0, skip);
        take = Math.Clamp(take, 1, MaxTake);

        // The total counts all pointer rows, but the page comes from an inner join, so a pointer
        // whose observation row is missing is counted yet never listed.
        using var countCommand = _db.CreateCommand("SELECT COUNT(*) FROM monitoring_latest");
        var total = Convert.ToInt32(countCommand.ExecuteScalar());

        // Rows are ordered by target_id so successive skip values walk the targets in a fixed
        // order.
        using var command = _db.CreateCommand(
            """
            SELECT latest.target_id AS latest_target_id,
                   latest.observation_id AS latest_observation_id,
                   latest.observed_at AS latest_observed_at,
                   latest.consecutive_failures AS latest_consecutive_failures,
                   latest.updated_at AS latest_updated_at,
                   observation.*
            FROM monitoring_latest latest
            JOIN monitoring_observations observation ON observation.observation_id = latest.observation_id
            ORDER BY latest.target_id ASC
            LIMIT @take OFFSET @skip
            """);
        command.Parameters.AddWithValue("@take", take);
        command.Parameters.AddWithValue("@skip", skip);

        var rows = new List<MonitoringLatestRecord>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            rows.Add(ReadMonitoringLatest(reader));

        // HasMore follows the same skip + rows.Count < total rule as the other pages.
        return new MonitoringLatestPage(total, skip, take, skip + rows.Count < total, rows);
    }

    /// <inheritdoc />
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public MonitoringObservationPage QueryMonitoringObservations(MonitoringObservationQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        var filters = new List<string>();
        // A filter is added only for a field that is not null, empty or whitespace, so "   " as
        // CampaignId means no campaign filter.
        if (!string.IsNullOrWhiteSpace(query.CampaignId)) filters.Add("campaign_id = @campaignId");
        if (!string.IsNullOrWhiteSpace(query.TargetId)) filters.Add("target_id = @targetId");
        if (!string.IsNullOrWhiteSpace(query.TargetKind)) filters.Add("target_kind = @targetKind");
        if (!string.IsNullOrWhiteSpace(query.State)) filters.Add("state = @state");
        if (!string.IsNullOrWhiteSpace(query.Status)) filters.Add("status = @status");
        // The time bounds are inclusive on both ends.
        if (query.From.HasValue) filters.Add("observed_at >= @from");
        if (query.To.HasValue) filters.Add("observed_at <= @to");
        // The WHERE text is built only from fixed clause strings, and values travel as named
        // parameters; for example CampaignId "c1" with From set yields " WHERE campaign_id =
        // @campaignId AND observed_at >= @from", and no filters yield an empty string.
        var where = filters.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", filters);

        var skip = Math.Max(0, query.Skip);
        var take = Math.Clamp(query.Take, 1, MaxTake);
        using var countCommand = _db.CreateCommand("SELECT COUNT(*) FROM monitoring_observations" + where);
        // The same helper binds the filter values for the count and the page query, so both are
        // bound from the same query object.
        AddMonitoringObservationParameters(countCommand, query);
        var total = Convert.ToInt32(countCommand.ExecuteScalar());

        // Newest observations come first, and observation_id breaks ties between equal times so
        // paging does not skip or repeat rows that share a timestamp.
        using var command = _db.CreateCommand(
            "SELECT * FROM monitoring_observations" + where +
            " ORDER BY observed_at DESC, observation_id DESC LIMIT @take OFFSET @skip");
        AddMonitoringObservationParameters(command, query);
        command.Parameters.AddWithValue("@take", take);
        command.Parameters.AddWithValue("@skip", skip);
        var rows = new List<MonitoringObservationRecord>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) rows.Add(ReadMonitoringObservation(reader));
        // Returns the page with the filtered total, the normalised skip and take, and whether rows
        // remain past it.
        return new MonitoringObservationPage(total, skip, take, skip + rows.Count < total, rows);
    }

    /// <inheritdoc />
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void UpsertMonitoringCampaign(MonitoringCampaignUpsert input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var now = DateTimeOffset.UtcNow.ToString("o");
        // On conflict every column listed in the SET clause is overwritten, including
        // cancellation_requested and finished_at, so the caller must pass the full current
        // campaign, not just the changed fields.
        using var command = _db.CreateCommand(
            """
            INSERT INTO monitoring_campaigns (
                campaign_id, state, plan_json, confirmation_hash, idempotency_key,
                cancellation_requested, started_at, finished_at, created_at, updated_at)
            VALUES (
                @campaignId, @state, @planJson, @confirmationHash, @idempotencyKey,
                @cancellationRequested, @startedAt, @finishedAt, @now, @now)
            ON CONFLICT(campaign_id) DO UPDATE SET
                state = excluded.state,
                plan_json = excluded.plan_json,
                confirmation_hash = excluded.confirmation_hash,
                idempotency_key = excluded.idempotency_key,
                cancellation_requested = excluded.cancellation_requested,
                started_at = excluded.started_at,
                finished_at = excluded.finished_at,
                updated_at = excluded.updated_at
            """);
        command.Parameters.AddWithValue("@campaignId", Require(input.CampaignId, nameof(input.CampaignId)));
        command.Parameters.AddWithValue("@state", Require(input.State, nameof(input.State)));
        // The plan JSON goes through NormalizeJson with "{}" as the fallback and
        // MaxCampaignPlanJsonBytes as its byte argument.
        command.Parameters.AddWithValue("@planJson", NormalizeJson(
            input.PlanJson, "{}", MaxCampaignPlanJsonBytes, nameof(input.PlanJson)));
        command.Parameters.AddWithValue("@confirmationHash", Require(input.ConfirmationHash, nameof(input.ConfirmationHash)));
        command.Parameters.AddWithValue("@idempotencyKey", DbValue(TrimToNull(input.IdempotencyKey)));
        // The boolean is stored as 1 or 0; StartedAt is required on the input, unlike the nullable
        // FinishedAt.
        command.Parameters.AddWithValue("@cancellationRequested", input.CancellationRequested ? 1 : 0);
        command.Parameters.AddWithValue("@startedAt", input.StartedAt.ToString("o"));
        command.Parameters.AddWithValue("@finishedAt", DbValue(input.FinishedAt?.ToString("o")));
        command.Parameters.AddWithValue("@now", now);
        command.ExecuteNonQuery();
    }

    /// <inheritdoc />
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public bool TryCreateMonitoringCampaign(MonitoringCampaignUpsert input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var now = DateTimeOffset.UtcNow.ToString("o");
        // INSERT OR IGNORE makes this a create-only write: a row that conflicts with an existing
        // one is skipped, and the existing campaign is left exactly as it was.
        using var command = _db.CreateCommand(
            """
            INSERT OR IGNORE INTO monitoring_campaigns (
                campaign_id, state, plan_json, confirmation_hash, idempotency_key,
                cancellation_requested, started_at, finished_at, created_at, updated_at)
            VALUES (
                @campaignId, @state, @planJson, @confirmationHash, @idempotencyKey,
                @cancellationRequested, @startedAt, @finishedAt, @now, @now)
            """);
        command.Parameters.AddWithValue("@campaignId", Require(input.CampaignId, nameof(input.CampaignId)));
        command.Parameters.AddWithValue("@state", Require(input.State, nameof(input.State)));
        command.Parameters.AddWithValue("@planJson", NormalizeJson(
            input.PlanJson, "{}", MaxCampaignPlanJsonBytes, nameof(input.PlanJson)));
        command.Parameters.AddWithValue("@confirmationHash", Require(input.ConfirmationHash, nameof(input.ConfirmationHash)));
        command.Parameters.AddWithValue("@idempotencyKey", DbValue(TrimToNull(input.IdempotencyKey)));
        command.Parameters.AddWithValue("@cancellationRequested", input.CancellationRequested ? 1 : 0);
        command.Parameters.AddWithValue("@startedAt", input.StartedAt.ToString("o"));
        command.Parameters.AddWithValue("@finishedAt", DbValue(input.FinishedAt?.ToString("o")));
        command.Parameters.AddWithValue("@now", now);
        // ExecuteNonQuery reports the inserted row count, so true means this call created the
        // campaign and false means the insert was ignored.
        return command.ExecuteNonQuery() == 1;
    }

    /// <inheritdoc />
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public MonitoringCampaignRecord? GetMonitoringCampaign(string campaignId)
    {
        using var command = _db.CreateCommand(
            "SELECT * FROM monitoring_campaigns WHERE campaign_id = @campaignId");
        command.Parameters.AddWithValue("@campaignId", Require(campaignId, nameof(campaignId)));
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadMonitoringCampaign(reader) : null;
    }

    /// <inheritdoc />
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public MonitoringCampaignRecord? GetMonitoringCampaignByIdempotencyKey(string idempotencyKey)
    {
        // Only the first row the reader returns is used, and null comes back when no campaign
        // carries this key.
        using var command = _db.CreateCommand(
            "SELECT * FROM monitoring_campaigns WHERE idempotency_key = @idempotencyKey");
        command.Parameters.AddWithValue("@idempotencyKey", Require(idempotencyKey, nameof(idempotencyKey)));
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadMonitoringCampaign(reader) : null;
    }
}
