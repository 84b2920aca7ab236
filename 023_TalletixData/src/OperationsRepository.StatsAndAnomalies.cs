/*
 * Turns SQLite rows into monitoring finding and extractor run stat records, binds optional query
 * filters as parameters, and scores the newest extractor run against its recent history. Filter
 * builders and binders are paired: each WHERE fragment names a placeholder that the matching
 * binder adds under the same whitespace test. ListAnomalyHistories reads the newest rows per
 * extractor and input signature in one windowed query, groups them in reader order, and tags each
 * row with a later healthy coverage run when one exists. CreateAnomaly expects a group's records
 * newest first and compares the first record's item count with the median of the comparable runs
 * after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Talletix.Data;

public sealed partial class OperationsRepository : IOperationsRepository, IDisposable
{
    /// <summary>
    /// Maps one finding row. Identity, text and JSON columns and occurrence_count are read directly
    /// rather than through the nullable helpers, so only the acknowledgement pair may come back
    /// null. A missing first, last, created or updated timestamp becomes DateTimeOffset.MinValue.
    /// </summary>
    private static MonitoringFindingRecord ReadMonitoringFinding(SqliteDataReader reader)
    {
        return new MonitoringFindingRecord(
            FindingId: reader.GetString(reader.GetOrdinal("finding_id")),
            TargetId: reader.GetString(reader.GetOrdinal("target_id")),
            TargetKind: reader.GetString(reader.GetOrdinal("target_kind")),
            Kind: reader.GetString(reader.GetOrdinal("kind")),
            Severity: reader.GetString(reader.GetOrdinal("severity")),
            State: reader.GetString(reader.GetOrdinal("state")),
            Summary: reader.GetString(reader.GetOrdinal("summary")),
            ChangedSignalsJson: reader.GetString(reader.GetOrdinal("changed_signals_json")),
            EvidenceJson: reader.GetString(reader.GetOrdinal("evidence_json")),
            PolicyJson: reader.GetString(reader.GetOrdinal("policy_json")),
            ObservationId: reader.GetString(reader.GetOrdinal("observation_id")),
            FirstObservedAt: ReadDate(reader, "first_observed_at") ?? DateTimeOffset.MinValue,
            LastObservedAt: ReadDate(reader, "last_observed_at") ?? DateTimeOffset.MinValue,
            OccurrenceCount: reader.GetInt32(reader.GetOrdinal("occurrence_count")),
            AcknowledgedAt: ReadDate(reader, "acknowledged_at"),
            AcknowledgedBy: ReadString(reader, "acknowledged_by"),
            CreatedAt: ReadDate(reader, "created_at") ?? DateTimeOffset.MinValue,
            UpdatedAt: ReadDate(reader, "updated_at") ?? DateTimeOffset.MinValue);
    }

    /// <summary>
    /// Binds only the observation filters that are set, and under the same names as the
    /// placeholders in the SQL built for the query. Text values are trimmed, and dates go in as
    /// round-trip "o" strings, so any range test in SQL compares text.
    /// </summary>
    private static void AddMonitoringObservationParameters(
        SqliteCommand cmd,
        MonitoringObservationQuery query)
    {
        if (!string.IsNullOrWhiteSpace(query.CampaignId))
        {
            cmd.Parameters.AddWithValue("@campaignId", query.CampaignId.Trim());
        }

        if (!string.IsNullOrWhiteSpace(query.TargetId))
        {
            cmd.Parameters.AddWithValue("@targetId", query.TargetId.Trim());
        }

        if (!string.IsNullOrWhiteSpace(query.TargetKind))
        {
            cmd.Parameters.AddWithValue("@targetKind", query.TargetKind.Trim());
        }

        if (!string.IsNullOrWhiteSpace(query.State))
        {
            cmd.Parameters.AddWithValue("@state", query.State.Trim());
        }

        if (!string.IsNullOrWhiteSpace(query.Status))
        {
            cmd.Parameters.AddWithValue("@status", query.Status.Trim());
        }

        if (query.From.HasValue)
        {
            cmd.Parameters.AddWithValue("@from", query.From.Value.ToString("o"));
        }

        if (query.To.HasValue)
        {
            cmd.Parameters.AddWithValue("@to", query.To.Value.ToString("o"));
        }
    }

    /// <summary>
    /// Same pattern as the observation binder, for finding filters; there is no date range here.
    /// </summary>
    private static void AddMonitoringFindingParameters(
        SqliteCommand cmd,
        MonitoringFindingQuery query)
    {
        if (!string.IsNullOrWhiteSpace(query.TargetId))
        {
            cmd.Parameters.AddWithValue("@targetId", query.TargetId.Trim());
        }

        if (!string.IsNullOrWhiteSpace(query.TargetKind))
        {
            cmd.Parameters.AddWithValue("@targetKind", query.TargetKind.Trim());
        }

        if (!string.IsNullOrWhiteSpace(query.Kind))
        {
            cmd.Parameters.AddWithValue("@kind", query.Kind.Trim());
        }

        if (!string.IsNullOrWhiteSpace(query.Severity))
        {
            cmd.Parameters.AddWithValue("@severity", query.Severity.Trim());
        }

        if (!string.IsNullOrWhiteSpace(query.State))
        {
            cmd.Parameters.AddWithValue("@state", query.State.Trim());
        }
    }

    /// <summary>
    /// Only stat_id, source_kind and extractor_id are read directly; every other column goes
    /// through a nullable helper. ObservedAt, CreatedAt and UpdatedAt fall back to MinValue. The
    /// superseded fields stay unset here and are filled by AddSupersededContext.
    /// </summary>
    private ExtractorRunStat ReadStat(SqliteDataReader reader)
    {
        return new ExtractorRunStat(
            StatId: reader.GetString(reader.GetOrdinal("stat_id")),
            SourceKind: reader.GetString(reader.GetOrdinal("source_kind")),
            RunId: ReadString(reader, "run_id"),
            ResultId: ReadString(reader, "result_id"),
            PipelineId: ReadString(reader, "pipeline_id"),
            ExtractorId: reader.GetString(reader.GetOrdinal("extractor_id")),
            Mode: ReadString(reader, "mode"),
            Status: ReadString(reader, "status"),
            HealthState: ReadString(reader, "health_state"),
            ItemCount: ReadInt(reader, "item_count"),
            ValidCount: ReadInt(reader, "valid_count"),
            MappedCount: ReadInt(reader, "mapped_count"),
            EnqueuedCount: ReadInt(reader, "enqueued_count"),
            DuplicatesSkipped: ReadInt(reader, "duplicates_skipped"),
            InputSignature: ReadString(reader, "input_signature"),
            SourceUrl: ReadString(reader, "source_url"),
            TraversalComplete: ReadBool(reader, "traversal_complete"),
            Truncated: ReadBool(reader, "truncated"),
            SummaryJson: ReadString(reader, "summary_json"),
            StartedAt: ReadDate(reader, "started_at"),
            FinishedAt: ReadDate(reader, "finished_at"),
            ObservedAt: ReadDate(reader, "observed_at") ?? DateTimeOffset.MinValue,
            DurationMs: ReadLong(reader, "duration_ms"),
            WorkflowName: ReadString(reader, "workflow_name"),
            WorkerQueueName: ReadString(reader, "worker_queue_name"),
            ErrorClass: ReadString(reader, "error_class"),
            ErrorMessage: ReadString(reader, "error_message"),
            CreatedAt: ReadDate(reader, "created_at") ?? DateTimeOffset.MinValue,
            UpdatedAt: ReadDate(reader, "updated_at") ?? DateTimeOffset.MinValue);
    }

    /// <summary>
    /// Looks for one newer run with the same extractor and input signature that is a healthy,
    /// complete, untruncated coverage run with a usable status. If one is found, it returns a copy
    /// of the stat that points at that run; otherwise it returns the stat unchanged. Each call runs
    /// its own query.
    /// </summary>
    private ExtractorRunStat AddSupersededContext(ExtractorRunStat stat)
    {
        // Matching depends on the input signature, so runs without one, or runs CanBeSuperseded
        // rejects, skip the query.
        if (!CanBeSuperseded(stat) || string.IsNullOrWhiteSpace(stat.InputSignature))
        {
            return stat;
        }

        // observed_at is compared as text, and the newest match wins, with stat_id breaking ties.
        // COALESCE counts a NULL truncated value as not truncated, while a NULL traversal_complete
        // fails the equality and excludes the row.
        using var cmd = _db.CreateCommand(
            @"SELECT stat_id, observed_at
FROM extractor_run_stats
WHERE extractor_id = @extractorId
  AND input_signature = @inputSignature
  AND observed_at > @observedAt
  AND mode = @mode
  AND health_state = @healthState
  AND source_kind = @sourceKind
  AND status IN ('succeeded', 'empty', 'qualified', 'qualified_empty')
  AND COALESCE(truncated, 0) = 0
  AND traversal_complete = 1
ORDER BY observed_at DESC, stat_id DESC
LIMIT 1");
        cmd.Parameters.AddWithValue("@extractorId", stat.ExtractorId);
        cmd.Parameters.AddWithValue("@inputSignature", stat.InputSignature);
        // Must use the same "o" text form as the stored value for the > comparison to order
        // correctly. A stat whose ObservedAt fell back to MinValue sorts before every later row.
        cmd.Parameters.AddWithValue("@observedAt", stat.ObservedAt.ToString("o"));
        cmd.Parameters.AddWithValue("@mode", "coverage");
        cmd.Parameters.AddWithValue("@healthState", "healthy");
        // Source kind passes through the same normalizer used for stats query filters, with
        // "unknown" as the fallback.
        cmd.Parameters.AddWithValue("@sourceKind", NormalizeSourceKind(stat.SourceKind, "unknown"));

        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            return stat;
        }

        // Column 0 is stat_id from the SELECT list; the timestamp is read by name through
        // ReadDate.
        return stat with
        {
            SupersededByHealthyCoverageRun = true,
            LatestComparableHealthyRunId = reader.GetString(0),
            SupersededAt = ReadDate(reader, "observed_at"),
            SupersededComparisonBasis = "extractorId+inputSignature"
        };
    }

    /// <summary>
    /// A truncated run qualifies in any mode. Otherwise only coverage runs can qualify, and a
    /// healthy, complete coverage run with a usable status never does, because it is the kind of
    /// run that supersedes others. Example: coverage, health "healthy", status "timeout" returns
    /// true through the status list. Coverage, health "degraded", status "succeeded" returns false,
    /// since it is in neither list.
    /// </summary>
    private static bool CanBeSuperseded(ExtractorRunStat stat)
    {
        if (stat.Truncated == true)
        {
            return true;
        }

        if (!string.Equals(stat.Mode, "coverage", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var healthyUsableRun = string.Equals(stat.HealthState, "healthy", StringComparison.OrdinalIgnoreCase) &&
            stat.Status is "succeeded" or "empty" or "qualified" or "qualified_empty" &&
            stat.TraversalComplete == true;

        if (healthyUsableRun)
        {
            return false;
        }

        // These pattern checks are exact, case-sensitive matches, unlike the OrdinalIgnoreCase
        // checks on mode and health above.
        return stat.HealthState is "broken" or "inconclusive" or "unknown" ||
            stat.Status is "source_data_bad" or "site_changed" or "inconclusive" or "blocked" or "timeout" or "navigation_failed" or "script_bug" or "cancelled";
    }

    /// <summary>
    /// Each fragment uses the same IsNullOrWhiteSpace test as BindStatsQuery, so every placeholder
    /// added here gets a bound value there. From and To are inclusive bounds on observed_at.
    /// </summary>
    private List<string> BuildStatsConditions(ExtractorRunStatsQuery query)
    {
        var conditions = new List<string>();
        if (!string.IsNullOrWhiteSpace(query.ExtractorId))
        {
            conditions.Add("extractor_id = @extractorId");
        }

        if (!string.IsNullOrWhiteSpace(query.SourceKind))
        {
            conditions.Add("source_kind = @sourceKind");
        }

        if (!string.IsNullOrWhiteSpace(query.PipelineId))
        {
            conditions.Add("pipeline_id = @pipelineId");
        }

        if (!string.IsNullOrWhiteSpace(query.Mode))
        {
            conditions.Add("mode = @mode");
        }

        if (!string.IsNullOrWhiteSpace(query.Status))
        {
            conditions.Add("status = @status");
        }

        if (!string.IsNullOrWhiteSpace(query.HealthState))
        {
            conditions.Add("health_state = @healthState");
        }

        if (!string.IsNullOrWhiteSpace(query.InputSignature))
        {
            conditions.Add("input_signature = @inputSignature");
        }

        if (query.From.HasValue)
        {
            conditions.Add("observed_at >= @from");
        }

        if (query.To.HasValue)
        {
            conditions.Add("observed_at <= @to");
        }

        return conditions;
    }

    /// <summary>
    /// When query is null no parameters are bound, so callers must pass either an empty list or
    /// conditions built from that same query. COUNT(*) arrives as a 64-bit value and is narrowed
    /// with Convert.ToInt32.
    /// </summary>
    private int CountStats(IReadOnlyList<string> conditions, ExtractorRunStatsQuery? query = null)
    {
        var sql = "SELECT COUNT(*) FROM extractor_run_stats";
        if (conditions.Count > 0)
        {
            sql += " WHERE " + string.Join(" AND ", conditions);
        }

        using var cmd = _db.CreateCommand(sql);
        if (query is not null)
        {
            BindStatsQuery(cmd, query);
        }

        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Identifiers, pipeline and input signature are only trimmed. Source kind, mode, status and
    /// health state go through the normalizers, which fall back to "unknown".
    /// </summary>
    private static void BindStatsQuery(SqliteCommand cmd, ExtractorRunStatsQuery query)
    {
        if (!string.IsNullOrWhiteSpace(query.ExtractorId))
        {
            cmd.Parameters.AddWithValue("@extractorId", query.ExtractorId.Trim());
        }

        if (!string.IsNullOrWhiteSpace(query.SourceKind))
        {
            cmd.Parameters.AddWithValue("@sourceKind", NormalizeSourceKind(query.SourceKind, "unknown"));
        }

        if (!string.IsNullOrWhiteSpace(query.PipelineId))
        {
            cmd.Parameters.AddWithValue("@pipelineId", query.PipelineId.Trim());
        }

        if (!string.IsNullOrWhiteSpace(query.Mode))
        {
            cmd.Parameters.AddWithValue("@mode", Normalize(query.Mode, "unknown"));
        }

        if (!string.IsNullOrWhiteSpace(query.Status))
        {
            cmd.Parameters.AddWithValue("@status", Normalize(query.Status, "unknown"));
        }

        if (!string.IsNullOrWhiteSpace(query.HealthState))
        {
            cmd.Parameters.AddWithValue("@healthState", Normalize(query.HealthState, "unknown"));
        }

        if (!string.IsNullOrWhiteSpace(query.InputSignature))
        {
            cmd.Parameters.AddWithValue("@inputSignature", query.InputSignature.Trim());
        }

        if (query.From.HasValue)
        {
            cmd.Parameters.AddWithValue("@from", query.From.Value.ToString("o"));
        }

        if (query.To.HasValue)
        {
            cmd.Parameters.AddWithValue("@to", query.To.Value.ToString("o"));
        }
    }

    private IReadOnlyList<ExtractorRunGroupHistory> ListAnomalyHistories(ExtractorRunAnomalyQuery query, int historyTake)
    {
        var conditions = new List<string>();
        // The source kind filter comes from GetEffectiveAnomalySourceKind, not from
        // query.SourceKind directly, and the same value is bound below.
        var effectiveSourceKind = GetEffectiveAnomalySourceKind(query);
        if (!string.IsNullOrWhiteSpace(query.ExtractorId))
        {
            conditions.Add("extractor_id = @extractorId");
        }
        else if (query.ExtractorIds is { Count: > 0 })
        {
            var parameters = Enumerable.Range(0, query.ExtractorIds.Count)
                .Select(index => $"@extractorId{index}")
                .ToArray();
            conditions.Add($"extractor_id IN ({string.Join(", ", parameters)})");
        }

        if (!string.IsNullOrWhiteSpace(effectiveSourceKind))
        {
            conditions.Add("source_kind = @sourceKind");
        }

        if (!string.IsNullOrWhiteSpace(query.PipelineId))
        {
            conditions.Add("pipeline_id = @pipelineId");
        }

        if (!string.IsNullOrWhiteSpace(query.Mode))
        {
            conditions.Add("mode = @mode");
        }

        if (!string.IsNullOrWhiteSpace(query.InputSignature))
        {
            conditions.Add("input_signature = @inputSignature");
        }

        var whereClause = conditions.Count == 0
            ? string.Empty
            : " WHERE " + string.Join(" AND ", conditions);

        // Filters are applied inside the CTE, before ranking, so history_rank counts only matching
        // rows. ROW_NUMBER numbers each (extractor_id, input_signature) partition newest first.
        // Example: historyTake 3 on a group of five rows keeps ranks 1 to 3. Rows with a NULL
        // signature share one partition per extractor.
        var sql = @"WITH ranked_stats AS (
    SELECT *,
           ROW_NUMBER() OVER (
               PARTITION BY extractor_id, input_signature
               ORDER BY observed_at DESC, stat_id DESC
           ) AS history_rank
    FROM extractor_run_stats
    " + whereClause + @"
)
SELECT *
FROM ranked_stats
WHERE history_rank <= @historyTake
ORDER BY extractor_id ASC, input_signature ASC, observed_at DESC, stat_id DESC";

        using var cmd = _db.CreateCommand(sql);
        if (!string.IsNullOrWhiteSpace(query.ExtractorId))
        {
            cmd.Parameters.AddWithValue("@extractorId", query.ExtractorId.Trim());
        }
        else if (query.ExtractorIds is { Count: > 0 })
        {
            for (var index = 0; index < query.ExtractorIds.Count; index++)
            {
                // Bound in the same index order used to build the placeholders; each entry passes
                // through Require, labelled with its list position.
                cmd.Parameters.AddWithValue(
                    $"@extractorId{index}",
                    Require(query.ExtractorIds[index], $"extractorIds[{index}]"));
            }
        }

        if (!string.IsNullOrWhiteSpace(effectiveSourceKind))
        {
            cmd.Parameters.AddWithValue("@sourceKind", NormalizeSourceKind(effectiveSourceKind, "unknown"));
        }

        if (!string.IsNullOrWhiteSpace(query.PipelineId))
        {
            cmd.Parameters.AddWithValue("@pipelineId", query.PipelineId.Trim());
        }

        if (!string.IsNullOrWhiteSpace(query.Mode))
        {
            cmd.Parameters.AddWithValue("@mode", Normalize(query.Mode, "unknown"));
        }

        if (!string.IsNullOrWhiteSpace(query.InputSignature))
        {
            cmd.Parameters.AddWithValue("@inputSignature", query.InputSignature.Trim());
        }

        // Always bound, because the outer query uses @historyTake in every case.
        cmd.Parameters.AddWithValue("@historyTake", historyTake);

        // The SQL sorts rows by extractor, then signature, so each group is contiguous. A new
        // group starts whenever either key differs from the previous row. string.Equals treats two
        // null signatures as equal, which keeps them in one group.
        var histories = new List<ExtractorRunGroupHistory>();
        ExtractorRunGroup? currentGroup = null;
        List<ExtractorRunStat>? currentRecords = null;

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var extractorId = reader.GetString(reader.GetOrdinal("extractor_id"));
            var inputSignature = ReadString(reader, "input_signature");
            if (currentGroup is null ||
                !string.Equals(currentGroup.ExtractorId, extractorId, StringComparison.Ordinal) ||
                !string.Equals(currentGroup.InputSignature, inputSignature, StringComparison.Ordinal))
            {
                currentGroup = new ExtractorRunGroup(extractorId, inputSignature);
                currentRecords = new List<ExtractorRunStat>();
                histories.Add(new ExtractorRunGroupHistory(currentGroup, currentRecords));
            }

            // Safe to dereference: the first row always creates a group and its list.
            currentRecords!.Add(ReadStat(reader));
        }

        // Enrichment keeps the newest-first order that CreateAnomaly relies on. Each record that
        // passes CanBeSuperseded adds one extra query.
        return histories
            .Select(item => item with { Records = item.Records.Select(AddSupersededContext).ToArray() })
            .ToArray();
    }

    /// <summary>
    /// Works through a fixed order of outcomes: null for no records, then unknown, then
    /// not_comparable, then insufficient_history. After those come drop error, drop warning, spike
    /// warning, and normal as the fallback.
    /// </summary>
    private ExtractorRunAnomaly? CreateAnomaly(
        ExtractorRunGroup group,
        ExtractorRunAnomalyQuery query,
        IReadOnlyList<ExtractorRunStat> records,
        ExtractorHistoryPolicy policy)
    {
        // An empty group yields no anomaly at all, rather than an info entry.
        var latest = records.FirstOrDefault();
        if (latest is null)
        {
            return null;
        }

        // Without a count there is nothing to compare, so this reports info with zero baseline
        // runs.
        if (latest.ItemCount is null)
        {
            return new ExtractorRunAnomaly(
                group.ExtractorId,
                group.InputSignature,
                latest.Mode,
                "unknown",
                "info",
                "Latest run does not contain an item count.",
                latest,
                0,
                MedianItemCount: null,
                AverageItemCount: null,
                MinItemCount: null,
                MaxItemCount: null,
                ComparisonRatio: null,
                DeltaItemCount: null,
                Policy: policy);
        }

        // Only a strong latest run is scored, and the policy decides whether traversal must be
        // complete.
        if (!IsStrongComparableRun(latest, policy.RequireTraversalComplete))
        {
            return new ExtractorRunAnomaly(
                group.ExtractorId,
                group.InputSignature,
                latest.Mode,
                "not_comparable",
                "info",
                "Latest run is not a complete healthy coverage run, so no strong count anomaly is raised.",
                latest,
                0,
                MedianItemCount: null,
                AverageItemCount: null,
                MinItemCount: null,
                MaxItemCount: null,
                ComparisonRatio: null,
                DeltaItemCount: null,
                Policy: policy);
        }

        // The window is limited to 1 through MaxAnomalyHistory; for example, a BaselineWindow of 0
        // becomes 1. Skip(1) leaves out the latest run itself.
        var historyWindow = Math.Clamp(policy.BaselineWindow, 1, MaxAnomalyHistory);
        var allHistory = records.Skip(1).Take(historyWindow).ToArray();
        // The same IsBaselineCandidate test splits the window into ignored runs and baseline runs,
        // so every run lands in exactly one set.
        var ignoredRuns = allHistory
            .Where(item => !IsBaselineCandidate(item, latest, policy.RequireTraversalComplete))
            .Select(item => CreateIgnoredRun(item, latest, policy.RequireTraversalComplete))
            .ToArray();

        // Counts are sorted ascending before the median is taken.
        var history = allHistory
            .Where(item => IsBaselineCandidate(item, latest, policy.RequireTraversalComplete))
            .Select(item => item.ItemCount!.Value)
            .OrderBy(value => value)
            .ToArray();
        // A MinHealthyRuns below 1 is treated as 1. Example: a minimum of 3 with two baseline runs
        // reports insufficient_history, but still includes the median, average, min and max of
        // those two.
        if (history.Length < Math.Max(1, policy.MinHealthyRuns))
        {
            var message = $"Only {history.Length} baseline run(s) are available.";
            if (ignoredRuns.Length > 0)
            {
                message += $" {ignoredRuns.Length} recent run(s) were ignored as non-comparable.";
            }

            return new ExtractorRunAnomaly(
                group.ExtractorId,
                group.InputSignature,
                latest.Mode,
                "insufficient_history",
                "info",
                message,
                latest,
                history.Length,
                history.Length == 0 ? null : Median(history),
                history.Length == 0 ? null : history.Average(),
                history.Length == 0 ? null : history.Min(),
                history.Length == 0 ? null : history.Max(),
                ComparisonRatio: null,
                DeltaItemCount: null,
                Policy: policy,
                IgnoredRunCount: ignoredRuns.Length,
                IgnoredRuns: ignoredRuns);
        }

        var median = Median(history);
        var average = history.Average();
        var latestCount = latest.ItemCount!.Value;
        // A zero median gives a ratio of 1 when the latest count is also zero, and positive
        // infinity otherwise. Example: median 100 and latest 60 give a ratio of 0.6.
        var ratio = median == 0
            ? latestCount == 0 ? 1d : double.PositiveInfinity
            : latestCount / median;
        // The delta is taken against the median rounded away from zero. Example: median 10.5
        // rounds to 11, so a latest count of 8 gives a delta of -3.
        var delta = latestCount - (int)Math.Round(median, MidpointRounding.AwayFromZero);
        var absoluteDelta = Math.Abs(delta);
        // The percentages are nonzero only against a positive median, in the matching direction.
        // Example: a ratio of 0.6 gives a 40% drop. With a median of 0 and a latest count of 5,
        // spikePercent stays 0, so a spike fires only if SpikeWarningPercent is 0 or less.
        var dropPercent = median > 0 && latestCount < median ? (1d - ratio) * 100d : 0d;
        var spikePercent = median > 0 && latestCount > median ? (ratio - 1d) * 100d : 0d;

        // The error threshold is checked before the warning threshold, so a run that crosses both
        // is reported as an error. Both the item floor and the percent must be met, and a negative
        // floor counts as 0. Example: median 100, latest 60, a 30% threshold and a 20-item floor
        // give drop 40% and delta 40, which is an error.
        if (latestCount < median &&
            absoluteDelta >= Math.Max(0, policy.DropErrorMinItems) &&
            dropPercent >= policy.DropErrorPercent)
        {
            return new ExtractorRunAnomaly(
                group.ExtractorId,
                group.InputSignature,
                latest.Mode,
                "drop",
                "error",
                $"Latest item count {latestCount} is below baseline median {median:0.##}.",
                latest,
                history.Length,
                median,
                average,
                history.Min(),
                history.Max(),
                ratio,
                delta,
                policy,
                ignoredRuns.Length,
                ignoredRuns);
        }

        // Reached only when the error thresholds were not met; it applies the same two-part test
        // with the warning limits.
        if (latestCount < median &&
            absoluteDelta >= Math.Max(0, policy.DropWarningMinItems) &&
            dropPercent >= policy.DropWarningPercent)
        {
            return new ExtractorRunAnomaly(
                group.ExtractorId,
                group.InputSignature,
                latest.Mode,
                "drop",
                "warning",
                $"Latest item count {latestCount} is below baseline median {median:0.##}.",
                latest,
                history.Length,
                median,
                average,
                history.Min(),
                history.Max(),
                ratio,
                delta,
                policy,
                ignoredRuns.Length,
                ignoredRuns);
        }

        // Spikes only ever reach warning severity; there is no error tier above the median.
        if (latestCount > median &&
            absoluteDelta >= Math.Max(0, policy.SpikeWarningMinItems) &&
            spikePercent >= policy.SpikeWarningPercent)
        {
            return new ExtractorRunAnomaly(
                group.ExtractorId,
                group.InputSignature,
                latest.Mode,
                "spike",
                "warning",
                $"Latest item count {latestCount} is above baseline median {median:0.##}.",
                latest,
                history.Length,
                median,
                average,
                history.Min(),
                history.Max(),
                ratio,
                delta,
                policy,
                ignoredRuns.Length,
                ignoredRuns);
        }

        // Reached when no threshold is crossed, including small moves that meet the percent but
        // not the item floor.
        return new ExtractorRunAnomaly(
            group.ExtractorId,
            group.InputSignature,
            latest.Mode,
            "normal",
            "ok",
            $"Latest item count {latestCount} is within baseline range.",
            latest,
            history.Length,
            median,
            average,
            history.Min(),
            history.Max(),
            ratio,
            delta,
            policy,
            ignoredRuns.Length,
            ignoredRuns);
    }
}
