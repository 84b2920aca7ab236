/*
 * Stores and reads three kinds of monitoring data in SQLite tables through the shared `_db`
 * helper: monitoring campaigns with their per-target work items, monitoring findings, and
 * extractor run statistics. Writes are single `INSERT ... ON CONFLICT DO UPDATE` upserts keyed on
 * natural ids, so callers can resend a whole record at any time. Paged queries run a `COUNT(*)`
 * and then a `LIMIT/OFFSET` select with the same filter, and derive the has-more flag from both.
 * Every public method carries `MethodImplOptions.Synchronized`, which locks on the repository
 * instance, so calls on one instance never overlap. Extractor run stat writes invalidate the
 * anomaly cache after they succeed.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace Talletix.Data;

public sealed partial class OperationsRepository : IOperationsRepository, IDisposable
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public MonitoringCampaignPage QueryMonitoringCampaigns(MonitoringCampaignQuery query)
    {
        // Returns one page of campaigns, newest first, optionally filtered to a single state, with
        // a total count for the same filter.
        ArgumentNullException.ThrowIfNull(query);
        // A null or whitespace state means no filter, so the count and the page both cover the
        // whole table.
        var where = string.IsNullOrWhiteSpace(query.State)
            ? string.Empty
            : " WHERE state = @state";
        // Negative skip becomes 0 and take is forced into 1..MaxTake, so take 0 still returns up
        // to one row. The page record reports these adjusted values, not the requested ones.
        var skip = Math.Max(0, query.Skip);
        var take = Math.Clamp(query.Take, 1, MaxTake);
        using var countCommand = _db.CreateCommand(
            "SELECT COUNT(*) FROM monitoring_campaigns" + where);
        // This binding must follow the same condition as the `where` text. A `@state` in the SQL
        // with nothing bound to it, or the reverse, would break the command. The value is trimmed,
        // so " running " matches "running".
        if (!string.IsNullOrWhiteSpace(query.State))
        {
            countCommand.Parameters.AddWithValue("@state", query.State.Trim());
        }
        var totalCount = Convert.ToInt32(countCommand.ExecuteScalar());

        // `campaign_id` breaks ties between equal `started_at` values, which keeps the row order
        // stable from one page to the next.
        using var pageCommand = _db.CreateCommand(
            "SELECT * FROM monitoring_campaigns" + where
            + " ORDER BY started_at DESC, campaign_id DESC LIMIT @take OFFSET @skip");
        // This repeats the count command's state binding because each command has its own
        // parameter collection.
        if (!string.IsNullOrWhiteSpace(query.State))
        {
            pageCommand.Parameters.AddWithValue("@state", query.State.Trim());
        }
        pageCommand.Parameters.AddWithValue("@take", take);
        pageCommand.Parameters.AddWithValue("@skip", skip);
        var items = new List<MonitoringCampaignRecord>();
        using var reader = pageCommand.ExecuteReader();
        while (reader.Read())
        {
            items.Add(ReadMonitoringCampaign(reader));
        }
        // The sum is widened to long so that a skip near int.MaxValue cannot overflow. With 120
        // matching rows, skip 100 and take 50, 20 rows come back and 100 + 20 < 120 is false. With
        // skip 0, 50 + 0 < 120 gives true.
        return new MonitoringCampaignPage(
            totalCount, skip, take, (long)skip + items.Count < totalCount, items);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public IReadOnlyList<MonitoringCampaignRecord> ListResumableMonitoringCampaigns(int take)
    {
        // Picks campaigns in the queued, running or cancelling states, oldest first, so the
        // earliest started campaign comes back first. There is no skip, so callers get only the
        // first `take` rows.
        using var command = _db.CreateCommand("""
            SELECT * FROM monitoring_campaigns
            WHERE state IN ('queued', 'running', 'cancelling')
            ORDER BY started_at ASC, campaign_id ASC
            LIMIT @take
            """);
        command.Parameters.AddWithValue("@take", Math.Clamp(take, 1, MaxTake));
        var items = new List<MonitoringCampaignRecord>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(ReadMonitoringCampaign(reader));
        }
        return items;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void UpsertMonitoringCampaignWorkItem(MonitoringCampaignWorkItemUpsert input)
    {
        // Inserts or replaces the work item for one (campaign, target) pair. `created_at` is left
        // out of the update list, so a row keeps its first insert time while `updated_at` moves to
        // `now`.
        ArgumentNullException.ThrowIfNull(input);
        // The "o" round-trip format gives ISO 8601 text with a +00:00 offset. One `@now` value
        // fills both `created_at` and `updated_at`.
        var now = DateTimeOffset.UtcNow.ToString("o");
        using var command = _db.CreateCommand("""
            INSERT INTO monitoring_campaign_work_items (
                campaign_id, target_id, target_kind, ordinal, execution_family,
                state, attempt, plan_item_json, status_json, observation_id,
                certification_run_id, task_id, tab_id, started_at, finished_at,
                created_at, updated_at)
            VALUES (
                @campaignId, @targetId, @targetKind, @ordinal, @executionFamily,
                @state, @attempt, @planItemJson, @statusJson, @observationId,
                @certificationRunId, @taskId, @tabId, @startedAt, @finishedAt,
                @now, @now)
            ON CONFLICT(campaign_id, target_id) DO UPDATE SET
                target_kind = excluded.target_kind,
                ordinal = excluded.ordinal,
                execution_family = excluded.execution_family,
                state = excluded.state,
                attempt = excluded.attempt,
                plan_item_json = excluded.plan_item_json,
                status_json = excluded.status_json,
                observation_id = excluded.observation_id,
                certification_run_id = excluded.certification_run_id,
                task_id = excluded.task_id,
                tab_id = excluded.tab_id,
                started_at = excluded.started_at,
                finished_at = excluded.finished_at,
                updated_at = excluded.updated_at
            """);
        // The value returned by Require for each mandatory field is what gets stored.
        command.Parameters.AddWithValue("@campaignId", Require(input.CampaignId, nameof(input.CampaignId)));
        command.Parameters.AddWithValue("@targetId", Require(input.TargetId, nameof(input.TargetId)));
        command.Parameters.AddWithValue("@targetKind", Require(input.TargetKind, nameof(input.TargetKind)));
        // Negative ordinals and attempts are stored as 0. An ordinal of -3 is saved as 0 and then
        // sorts with the other zero ordinals by target_id.
        command.Parameters.AddWithValue("@ordinal", Math.Max(0, input.Ordinal));
        command.Parameters.AddWithValue("@executionFamily", Require(input.ExecutionFamily, nameof(input.ExecutionFamily)));
        command.Parameters.AddWithValue("@state", Require(input.State, nameof(input.State)));
        command.Parameters.AddWithValue("@attempt", Math.Max(0, input.Attempt));
        // Both JSON columns go through NormalizeJson with "{}" and 32 * 1024 = 32768 as its other
        // arguments.
        command.Parameters.AddWithValue(
            "@planItemJson", NormalizeJson(input.PlanItemJson, "{}", 32 * 1024, nameof(input.PlanItemJson)));
        command.Parameters.AddWithValue(
            "@statusJson", NormalizeJson(input.StatusJson, "{}", 32 * 1024, nameof(input.StatusJson)));
        // Optional ids are trimmed to null and then passed through DbValue, so a blank id is
        // stored as whatever DbValue yields for null rather than as an empty string.
        command.Parameters.AddWithValue("@observationId", DbValue(TrimToNull(input.ObservationId)));
        command.Parameters.AddWithValue("@certificationRunId", DbValue(TrimToNull(input.CertificationRunId)));
        command.Parameters.AddWithValue("@taskId", DbValue(TrimToNull(input.TaskId)));
        command.Parameters.AddWithValue("@tabId", DbValue(TrimToNull(input.TabId)));
        // Timestamps are stored as round-trip strings, and a missing one is passed through DbValue
        // as null.
        command.Parameters.AddWithValue("@startedAt", DbValue(input.StartedAt?.ToString("o")));
        command.Parameters.AddWithValue("@finishedAt", DbValue(input.FinishedAt?.ToString("o")));
        command.Parameters.AddWithValue("@now", now);
        command.ExecuteNonQuery();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public MonitoringCampaignWorkItemRecord? GetMonitoringCampaignWorkItem(
        string campaignId, string targetId)
    {
        // Looks up one work item by its composite key and returns null when no row matches.
        using var command = _db.CreateCommand("""
            SELECT * FROM monitoring_campaign_work_items
            WHERE campaign_id = @campaignId AND target_id = @targetId
            """);
        command.Parameters.AddWithValue("@campaignId", Require(campaignId, nameof(campaignId)));
        command.Parameters.AddWithValue("@targetId", Require(targetId, nameof(targetId)));
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadMonitoringCampaignWorkItem(reader) : null;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public MonitoringCampaignWorkItemsPage ListMonitoringCampaignWorkItems(
        string campaignId, int skip, int take)
    {
        // The campaign id is replaced by Require's result once, so the count and the page bind the
        // same value.
        campaignId = Require(campaignId, nameof(campaignId));
        skip = Math.Max(0, skip);
        take = Math.Clamp(take, 1, MaxTake);
        using var countCommand = _db.CreateCommand(
            "SELECT COUNT(*) FROM monitoring_campaign_work_items WHERE campaign_id = @campaignId");
        countCommand.Parameters.AddWithValue("@campaignId", campaignId);
        var totalCount = Convert.ToInt32(countCommand.ExecuteScalar());

        // Sorts items by ordinal and then target_id, so items that share an ordinal still page in
        // a fixed order.
        using var pageCommand = _db.CreateCommand("""
            SELECT * FROM monitoring_campaign_work_items
            WHERE campaign_id = @campaignId
            ORDER BY ordinal ASC, target_id ASC
            LIMIT @take OFFSET @skip
            """);
        pageCommand.Parameters.AddWithValue("@campaignId", campaignId);
        pageCommand.Parameters.AddWithValue("@take", take);
        pageCommand.Parameters.AddWithValue("@skip", skip);
        var items = new List<MonitoringCampaignWorkItemRecord>();
        using var reader = pageCommand.ExecuteReader();
        while (reader.Read())
        {
            items.Add(ReadMonitoringCampaignWorkItem(reader));
        }
        // Has-more is computed as in the campaign query, with the sum widened to long before the
        // compare.
        return new MonitoringCampaignWorkItemsPage(
            totalCount, skip, take, (long)skip + items.Count < totalCount, items);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void UpsertMonitoringFinding(MonitoringFindingUpsert input)
    {
        // Inserts or updates a finding keyed by `finding_id`.
        ArgumentNullException.ThrowIfNull(input);
        // On conflict, target_id, target_kind, kind, first_observed_at and created_at keep their
        // stored values. Only the severity, state, evidence, observation and acknowledgement
        // columns and the counts move to the new input.
        var now = DateTimeOffset.UtcNow.ToString("o");
        using var command = _db.CreateCommand("""
            INSERT INTO monitoring_findings (
                finding_id, target_id, target_kind, kind, severity, state,
                summary, changed_signals_json, evidence_json, policy_json,
                observation_id, first_observed_at, last_observed_at,
                occurrence_count, acknowledged_at, acknowledged_by,
                created_at, updated_at)
            VALUES (
                @findingId, @targetId, @targetKind, @kind, @severity, @state,
                @summary, @changedSignalsJson, @evidenceJson, @policyJson,
                @observationId, @firstObservedAt, @lastObservedAt,
                @occurrenceCount, @acknowledgedAt, @acknowledgedBy,
                @now, @now)
            ON CONFLICT(finding_id) DO UPDATE SET
                severity = excluded.severity,
                state = excluded.state,
                summary = excluded.summary,
                changed_signals_json = excluded.changed_signals_json,
                evidence_json = excluded.evidence_json,
                policy_json = excluded.policy_json,
                observation_id = excluded.observation_id,
                last_observed_at = excluded.last_observed_at,
                occurrence_count = excluded.occurrence_count,
                acknowledged_at = excluded.acknowledged_at,
                acknowledged_by = excluded.acknowledged_by,
                updated_at = excluded.updated_at
            """);
        command.Parameters.AddWithValue("@findingId", Require(input.FindingId, nameof(input.FindingId)));
        command.Parameters.AddWithValue("@targetId", Require(input.TargetId, nameof(input.TargetId)));
        command.Parameters.AddWithValue("@targetKind", Require(input.TargetKind, nameof(input.TargetKind)));
        command.Parameters.AddWithValue("@kind", Require(input.Kind, nameof(input.Kind)));
        command.Parameters.AddWithValue("@severity", Require(input.Severity, nameof(input.Severity)));
        command.Parameters.AddWithValue("@state", Require(input.State, nameof(input.State)));
        // Unlike work items, a finding needs an observation id and a summary.
        command.Parameters.AddWithValue("@summary", Require(input.Summary, nameof(input.Summary)));
        // Changed signals fall back to "[]" while the other two JSON columns use "{}". The third
        // argument is 16 * 1024 = 16384 for signals and policy and 32 * 1024 = 32768 for evidence.
        command.Parameters.AddWithValue(
            "@changedSignalsJson",
            NormalizeJson(input.ChangedSignalsJson, "[]", 16 * 1024, nameof(input.ChangedSignalsJson)));
        command.Parameters.AddWithValue(
            "@evidenceJson", NormalizeJson(input.EvidenceJson, "{}", 32 * 1024, nameof(input.EvidenceJson)));
        command.Parameters.AddWithValue(
            "@policyJson", NormalizeJson(input.PolicyJson, "{}", 16 * 1024, nameof(input.PolicyJson)));
        command.Parameters.AddWithValue("@observationId", Require(input.ObservationId, nameof(input.ObservationId)));
        // Both observation times are required values here, not nullable ones.
        command.Parameters.AddWithValue("@firstObservedAt", input.FirstObservedAt.ToString("o"));
        command.Parameters.AddWithValue("@lastObservedAt", input.LastObservedAt.ToString("o"));
        // The SQL does not add to the stored occurrence count. The caller's value replaces it, and
        // anything below 1, such as 0 or -5, is stored as 1.
        command.Parameters.AddWithValue("@occurrenceCount", Math.Max(1, input.OccurrenceCount));
        // Sending a null acknowledgement clears any earlier one on update, because these columns
        // are overwritten from `excluded`.
        command.Parameters.AddWithValue("@acknowledgedAt", DbValue(input.AcknowledgedAt?.ToString("o")));
        command.Parameters.AddWithValue("@acknowledgedBy", DbValue(TrimToNull(input.AcknowledgedBy)));
        command.Parameters.AddWithValue("@now", now);
        command.ExecuteNonQuery();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public MonitoringFindingRecord? GetMonitoringFinding(string findingId)
    {
        // Reads a single finding by id and returns null when it is absent.
        using var command = _db.CreateCommand(
            "SELECT * FROM monitoring_findings WHERE finding_id = @findingId");
        command.Parameters.AddWithValue("@findingId", Require(findingId, nameof(findingId)));
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadMonitoringFinding(reader) : null;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public MonitoringFindingPage QueryMonitoringFindings(MonitoringFindingQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Each non-blank filter adds one equality condition, and all of them are joined with AND.
        // With TargetKind "page" and Severity "high" set, the clause becomes " WHERE target_kind =
        // @targetKind AND severity = @severity".
        var filters = new List<string>();
        if (!string.IsNullOrWhiteSpace(query.TargetId))
        {
            filters.Add("target_id = @targetId");
        }
        if (!string.IsNullOrWhiteSpace(query.TargetKind))
        {
            filters.Add("target_kind = @targetKind");
        }
        if (!string.IsNullOrWhiteSpace(query.Kind))
        {
            filters.Add("kind = @kind");
        }
        if (!string.IsNullOrWhiteSpace(query.Severity))
        {
            filters.Add("severity = @severity");
        }
        if (!string.IsNullOrWhiteSpace(query.State))
        {
            filters.Add("state = @state");
        }
        var where = filters.Count == 0
            ? string.Empty
            : " WHERE " + string.Join(" AND ", filters);
        // Skip and take are adjusted in the same way as in the other paged queries.
        var skip = Math.Max(0, query.Skip);
        var take = Math.Clamp(query.Take, 1, MaxTake);
        using var countCommand = _db.CreateCommand(
            "SELECT COUNT(*) FROM monitoring_findings" + where);
        // AddMonitoringFindingParameters binds the filter values for both commands, so the count
        // and the page use the same filter.
        AddMonitoringFindingParameters(countCommand, query);
        var totalCount = Convert.ToInt32(countCommand.ExecuteScalar());

        // Findings are ordered by `last_observed_at` newest first, with finding_id ascending to
        // break ties.
        using var pageCommand = _db.CreateCommand(
            "SELECT * FROM monitoring_findings" + where
            + " ORDER BY last_observed_at DESC, finding_id ASC LIMIT @take OFFSET @skip");
        AddMonitoringFindingParameters(pageCommand, query);
        pageCommand.Parameters.AddWithValue("@take", take);
        pageCommand.Parameters.AddWithValue("@skip", skip);
        var items = new List<MonitoringFindingRecord>();
        using var reader = pageCommand.ExecuteReader();
        while (reader.Read())
        {
            items.Add(ReadMonitoringFinding(reader));
        }
        // Has-more compares against the filtered total, because `totalCount` here already includes
        // the filter.
        return new MonitoringFindingPage(
            totalCount, skip, take, (long)skip + items.Count < totalCount, items);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void UpsertExtractorRunStat(ExtractorRunStatUpsert input)
    {
        // A single stat is written without a transaction, and the anomaly cache is cleared only
        // after the upsert returns. An exception from the write leaves the cache untouched.
        ArgumentNullException.ThrowIfNull(input);
        UpsertExtractorRunStatCore(input, null);
        InvalidateAnomalyCache();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void UpsertExtractorRunStats(IReadOnlyList<ExtractorRunStatUpsert> inputs)
    {
        // An empty list returns before any transaction starts or the cache is touched.
        ArgumentNullException.ThrowIfNull(inputs);
        if (inputs.Count == 0)
        {
            return;
        }
        // Every stat in the batch is written inside one transaction. A null entry or a failing
        // upsert throws before Commit, and the transaction is then disposed without committing, so
        // none of the batch is kept. Entries before a null one are discarded as well.
        using var transaction = _db.Connection.BeginTransaction();
        foreach (var input in inputs)
        {
            ArgumentNullException.ThrowIfNull(input);
            UpsertExtractorRunStatCore(input, transaction);
        }
        // The cache is cleared only once the commit has succeeded, so a failed batch leaves it as
        // it was.
        transaction.Commit();
        InvalidateAnomalyCache();
    }

    /// <summary>
    /// Performs the upsert for both the single and the batch path. It has no Synchronized attribute
    /// of its own and relies on its callers holding the instance lock.
    /// </summary>
    private void UpsertExtractorRunStatCore(
        ExtractorRunStatUpsert input,
        SqliteTransaction? transaction)
    {
        var statId = Require(input.StatId, nameof(input.StatId));
        // A source kind that NormalizeSourceKind cannot resolve falls back to "unknown", so no
        // mandatory value is needed from the caller for this field.
        var sourceKind = NormalizeSourceKind(input.SourceKind, "unknown");
        var extractorId = Require(input.ExtractorId, nameof(input.ExtractorId));
        // `now` is read once and serves both as the last fallback for `observedAt` and as the
        // stamp for the audit columns.
        var now = DateTimeOffset.UtcNow;
        // `observed_at` always gets a value, taken in the order ObservedAt, FinishedAt, StartedAt,
        // now. With no ObservedAt, a FinishedAt of 10:05 and a StartedAt of 10:00, the row is
        // stored as observed at 10:05.
        var observedAt = input.ObservedAt ?? input.FinishedAt ?? input.StartedAt ?? now;
        // The conflict update rewrites every column except stat_id and created_at. A resent stat
        // therefore replaces all earlier values, including counts that are now null.
        using var command = _db.CreateCommand("""
            INSERT INTO extractor_run_stats (
                stat_id, source_kind, run_id, result_id, pipeline_id, extractor_id,
                mode, status, health_state, item_count, valid_count, mapped_count, enqueued_count,
                duplicates_skipped, input_signature, source_url, traversal_complete, truncated, summary_json,
                started_at, finished_at, observed_at, duration_ms, workflow_name, worker_queue_name, error_class, error_message,
                created_at, updated_at)
            VALUES (
                @statId, @sourceKind, @runId, @resultId, @pipelineId, @extractorId,
                @mode, @status, @healthState, @itemCount, @validCount, @mappedCount, @enqueuedCount,
                @duplicatesSkipped, @inputSignature, @sourceUrl, @traversalComplete, @truncated, @summaryJson,
                @startedAt, @finishedAt, @observedAt, @durationMs, @workflowName, @workerQueueName, @errorClass, @errorMessage,
                @now, @now)
            ON CONFLICT(stat_id) DO UPDATE SET
                source_kind = excluded.source_kind,
                run_id = excluded.run_id,
                result_id = excluded.result_id,
                pipeline_id = excluded.pipeline_id,
                extractor_id = excluded.extractor_id,
                mode = excluded.mode,
                status = excluded.status,
                health_state = excluded.health_state,
                item_count = excluded.item_count,
                valid_count = excluded.valid_count,
                mapped_count = excluded.mapped_count,
                enqueued_count = excluded.enqueued_count,
                duplicates_skipped = excluded.duplicates_skipped,
                input_signature = excluded.input_signature,
                source_url = excluded.source_url,
                traversal_complete = excluded.traversal_complete,
                truncated = excluded.truncated,
                summary_json = excluded.summary_json,
                started_at = excluded.started_at,
                finished_at = excluded.finished_at,
                observed_at = excluded.observed_at,
                duration_ms = excluded.duration_ms,
                workflow_name = excluded.workflow_name,
                worker_queue_name = excluded.worker_queue_name,
                error_class = excluded.error_class,
                error_message = excluded.error_message,
                updated_at = excluded.updated_at
            """);
        // Microsoft.Data.Sqlite requires a command to be enlisted in the connection's open
        // transaction, so the batch path must set this. The single path sets it to null because no
        // transaction is open there.
        command.Transaction = transaction;
        command.Parameters.AddWithValue("@statId", statId);
        command.Parameters.AddWithValue("@sourceKind", sourceKind);
        command.Parameters.AddWithValue("@runId", DbValue(TrimToNull(input.RunId)));
        command.Parameters.AddWithValue("@resultId", DbValue(TrimToNull(input.ResultId)));
        command.Parameters.AddWithValue("@pipelineId", DbValue(TrimToNull(input.PipelineId)));
        command.Parameters.AddWithValue("@extractorId", extractorId);
        // Mode, status and health state go through NormalizeOrNull, while the free-text and id
        // columns are only trimmed to null.
        command.Parameters.AddWithValue("@mode", DbValue(NormalizeOrNull(input.Mode)));
        command.Parameters.AddWithValue("@status", DbValue(NormalizeOrNull(input.Status)));
        command.Parameters.AddWithValue("@healthState", DbValue(NormalizeOrNull(input.HealthState)));
        // Nullable counts and flags pass straight to DbValue, so an unknown count is stored as
        // missing rather than as zero.
        command.Parameters.AddWithValue("@itemCount", DbValue(input.ItemCount));
        command.Parameters.AddWithValue("@validCount", DbValue(input.ValidCount));
        command.Parameters.AddWithValue("@mappedCount", DbValue(input.MappedCount));
        command.Parameters.AddWithValue("@enqueuedCount", DbValue(input.EnqueuedCount));
        command.Parameters.AddWithValue("@duplicatesSkipped", DbValue(input.DuplicatesSkipped));
        command.Parameters.AddWithValue("@inputSignature", DbValue(TrimToNull(input.InputSignature)));
        command.Parameters.AddWithValue("@sourceUrl", DbValue(TrimToNull(input.SourceUrl)));
        command.Parameters.AddWithValue("@traversalComplete", DbValue(input.TraversalComplete));
        command.Parameters.AddWithValue("@truncated", DbValue(input.Truncated));
        command.Parameters.AddWithValue("@summaryJson", DbValue(TrimToNull(input.SummaryJson)));
        command.Parameters.AddWithValue("@startedAt", DbValue(input.StartedAt?.ToString("o")));
        command.Parameters.AddWithValue("@finishedAt", DbValue(input.FinishedAt?.ToString("o")));
        // `observedAt` is never null here, so it is bound without DbValue.
        command.Parameters.AddWithValue("@observedAt", observedAt.ToString("o"));
        command.Parameters.AddWithValue("@durationMs", DbValue(input.DurationMs));
        command.Parameters.AddWithValue("@workflowName", DbValue(TrimToNull(input.WorkflowName)));
        command.Parameters.AddWithValue("@workerQueueName", DbValue(TrimToNull(input.WorkerQueueName)));
        command.Parameters.AddWithValue("@errorClass", DbValue(TrimToNull(input.ErrorClass)));
        command.Parameters.AddWithValue("@errorMessage", DbValue(TrimToNull(input.ErrorMessage)));
        command.Parameters.AddWithValue("@now", now.ToString("o"));
        command.ExecuteNonQuery();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public ExtractorRunStat? GetExtractorRunStat(string statId)
    {
        // Returns one stat with its superseded context added, or null when the id is unknown.
        using var command = _db.CreateCommand("""
            SELECT *
            FROM extractor_run_stats
            WHERE stat_id = @statId
            """);
        command.Parameters.AddWithValue("@statId", Require(statId, nameof(statId)));
        using var reader = command.ExecuteReader();
        return reader.Read() ? AddSupersededContext(ReadStat(reader)) : null;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public IReadOnlyList<ExtractorRunStat> GetExtractorRunStats(IReadOnlyList<string> statIds)
    {
        // Each id goes through Require, with errors reported under `statIds`, and duplicates are
        // then removed with an ordinal, case-sensitive comparison.
        ArgumentNullException.ThrowIfNull(statIds);
        var ids = statIds
            .Select(id => Require(id, nameof(statIds)))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // The limit is checked after duplicates are removed, so repeats of the same id count once.
        if (ids.Length > MaxStatLookupIds)
        {
            throw new ArgumentException(
                $"At most {MaxStatLookupIds} extractor run stat ids may be read at once.",
                nameof(statIds));
        }
        // An input that is empty after this processing returns an empty list without querying the
        // database.
        if (ids.Length == 0)
        {
            return [];
        }

        var stats = new List<ExtractorRunStat>(ids.Length);
        // Ids are queried in chunks of StatLookupChunkSize, which bounds the number of bound
        // parameters per statement. Parameter names start again at @id0 in every chunk because
        // each chunk gets its own command. With a chunk size of 2, ids a, b, c run as IN (@id0,
        // @id1) and then IN (@id0).
        foreach (var chunk in ids.Chunk(StatLookupChunkSize))
        {
            var parameters = chunk
                .Select((_, index) => $"@id{index}")
                .ToArray();
            using var command = _db.CreateCommand("""
                SELECT *
                FROM extractor_run_stats
                WHERE stat_id IN (
                """ + string.Join(", ", parameters) + ")");
            for (var index = 0; index < chunk.Length; index++)
            {
                command.Parameters.AddWithValue(parameters[index], chunk[index]);
            }
            using var reader = command.ExecuteReader();
            // Rows come back in database order, not input order. Unknown ids are simply absent, so
            // the result can be shorter than the input.
            while (reader.Read())
            {
                // These rows are added as ReadStat returns them, without the AddSupersededContext
                // step used by the single-stat read and the paged query.
                stats.Add(ReadStat(reader));
            }
        }
        return stats;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public ExtractorRunStatsPage QueryExtractorRunStats(ExtractorRunStatsQuery query)
    {
        // `totalCount` counts every stat with no conditions, while `matchingCount` applies the
        // query's conditions. Both values are returned.
        var conditions = BuildStatsConditions(query);
        var totalCount = CountStats([], null);
        var matchingCount = CountStats(conditions, query);
        var offset = Math.Max(0, query.Skip);
        // A take of 0 or less means MaxAnomalyHistory, and the result is then forced into
        // 1..MaxTake.
        var limit = Math.Clamp(query.Take <= 0 ? MaxAnomalyHistory : query.Take, 1, MaxTake);
        var sql = """
            SELECT * FROM extractor_run_stats
            """;
        if (conditions.Count > 0)
        {
            sql += " WHERE " + string.Join(" AND ", conditions);
        }
        // Stats are ordered newest first by observed_at, with stat_id as a descending tie-break so
        // paging stays stable.
        sql += " ORDER BY observed_at DESC, stat_id DESC LIMIT @take OFFSET @skip";
        using var command = _db.CreateCommand(sql);
        // BindStatsQuery supplies the values for the conditions that BuildStatsConditions added to
        // the SQL.
        BindStatsQuery(command, query);
        command.Parameters.AddWithValue("@take", limit);
        command.Parameters.AddWithValue("@skip", offset);
        var stats = new List<ExtractorRunStat>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            stats.Add(AddSupersededContext(ReadStat(reader)));
        }
        return new ExtractorRunStatsPage(
            totalCount,
            matchingCount,
            offset,
            limit,
            (long)offset + stats.Count < matchingCount,
            stats);
    }
}
